/*
 * Implements ICronTriggerFileSystem by passing each call straight to the matching System.IO.File
 * method.
 */
using System.IO;

namespace JobStores
{
    public class DefaultCronTriggerFileSystem : ICronTriggerFileSystem
    {
        public bool Exists(string path) => File.Exists(path);

        public string ReadAllText(string path) => File.ReadAllText(path);

        public void WriteAllText(string path, string contents) => File.WriteAllText(path, contents);
    }
}
