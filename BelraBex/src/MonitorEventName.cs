/*
 * Holds one public static, assignable event-name string, DocMonitorEvent; instances carry no
 * state.
 */
namespace BelraBex
{
    public class MonitorEventName
    {

        public MonitorEventName()
        {

        }
        public static string DocMonitorEvent = "DocMonitorEvent";
    }
}
