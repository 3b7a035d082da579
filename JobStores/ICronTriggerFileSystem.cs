/*
 * File operations CronTrigger uses to persist its last run time.
 */
namespace JobStores
{
    public interface ICronTriggerFileSystem
    {
        bool Exists(string path);
        string ReadAllText(string path);
        void WriteAllText(string path, string contents);
    }
}
