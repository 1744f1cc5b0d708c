/*
 * Declares ConnectorPool, a class with no members.
 */
namespace BelraBex
{
    public class ConnectorPool
    {
    }
}
