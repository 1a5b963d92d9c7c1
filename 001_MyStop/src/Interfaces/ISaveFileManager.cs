/*
 * Declares one call that writes string content to a named file.
 */
namespace MyStop.Interfaces
{
    public interface ISaveFileManager
    {
        void SaveText(string fileName, string content);
    }
}
