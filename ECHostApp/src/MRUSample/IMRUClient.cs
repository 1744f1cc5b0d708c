/*
 * Declares the single method a client implements so that a file can be opened by its name.
 */
namespace MRUSample
{
    public interface IMRUClient
    {
        void OpenMRUFile(string fileName);
    }
}
