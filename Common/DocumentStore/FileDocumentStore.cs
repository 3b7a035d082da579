/*
 * Keeps documents as files under one root folder, with document names resolved relative to it.
 * Items are saved as raw bytes or through the injected serializer and loaded back as byte arrays,
 * which Load<T> deserializes. Streams use the configured buffer size and asynchronous I/O, and
 * their sharing modes let a reader open a document while it is being written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NLog;

namespace DocumentStore
{
    /// <summary>
    /// Stores documents as files in one folder (a local path or a mounted share).
    /// </summary>
    public class FileDocumentStore : IDocumentStore
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly string rootPath;
        private readonly int bufferSize;
        private readonly IDataSerializer serializer;

        public FileDocumentStore(string rootPath, int bufferSize, IDataSerializer serializer)
        {
            // Resolved once to an absolute path, so later changes of the working directory don't
            // move the store.
            this.rootPath = Path.GetFullPath(rootPath);
            this.bufferSize = bufferSize;
            this.serializer = serializer;
        }

        // The share is expected to be mounted with these credentials by the system; they are only logged.
        public FileDocumentStore(string rootPath, int bufferSize, string userName, string password, IDataSerializer serializer)
            : this(rootPath, bufferSize, serializer)
        {
            // The password is not logged.
            logger.Info($"Document store [{rootPath}] uses the credentials of user [{userName}] given to the mounted share.");
        }

        private string FullPath(string name) => Path.Combine(rootPath, name);

        public bool Initialize()
        {
            try
            {
                // Does nothing when the folder already exists; failure is reported through the
                // return value, not an exception.
                Directory.CreateDirectory(rootPath);
                return true;
            }
            catch (Exception e)
            {
                logger.Error(e, $"Document store folder [{rootPath}] can't be created.");
                return false;
            }
        }

        /// <summary>
        /// Returns bare names, not full paths; a missing folder makes Directory.GetDirectories
        /// throw.
        /// </summary>
        public List<string> ListFolders(string folder) =>
            Directory.GetDirectories(FullPath(folder)).Select(Path.GetFileName).ToList();

        public List<string> ListDocuments(string folder) =>
            Directory.GetFiles(FullPath(folder)).Select(Path.GetFileName).ToList();

        public Task Move(string from, string to)
        {
            var destination = FullPath(to);
            // File.Move won't replace an existing file, so the destination is deleted first.
            if (File.Exists(destination))
            {
                File.Delete(destination);
            }

            File.Move(FullPath(from), destination);
            return Task.CompletedTask;
        }

        public bool Contains(string document) => File.Exists(FullPath(document));

        public async Task Save<T>(string document, T item)
        {
            // A byte array is written as is; any other item goes through the serializer.
            var data = item as byte[] ?? serializer.Serialize(item);
            // Overwrite mode truncates an existing document before writing.
            using (var stream = Create(document, true))
            {
                await stream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
            }
        }

        public void DeleteFolderIfEmpty(string folder)
        {
            var path = FullPath(folder);
            if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path);
            }
        }

        /// <summary>
        /// Without overwrite, FileMode.CreateNew throws if the document exists; FileShare.Read lets
        /// Open read it while it is written.
        /// </summary>
        public Stream Create(string document, bool overwrite) =>
            new FileStream(FullPath(document), overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.Read, bufferSize, true);

        /// <summary>
        /// Sharing ReadWrite and Delete lets other handles write, move or delete the file while it
        /// is read.
        /// </summary>
        public Stream Open(string document) =>
            new FileStream(FullPath(document), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, bufferSize, true);

        /// <summary>
        /// Returns the whole document as a byte array typed as object; Load&lt;T&gt; casts it back.
        /// </summary>
        public async Task<object> Load(string document)
        {
            using (var stream = Open(document))
            using (var memory = new MemoryStream())
            {
                await stream.CopyToAsync(memory, bufferSize).ConfigureAwait(false);
                return memory.ToArray();
            }
        }

        public async Task<T> Load<T>(string document) => serializer.Deserialize<T>((byte[])await Load(document).ConfigureAwait(false));

        public Task<bool> Delete(string document)
        {
            try
            {
                // File.Delete does not throw for a missing file, so deleting one that is already
                // gone still returns true.
                File.Delete(FullPath(document));
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                logger.Warn(e, $"Document [{document}] can't be deleted.");
                return Task.FromResult(false);
            }
        }

        public DocumentInfo GetDocumentInfo(string document)
        {
            var info = new FileInfo(FullPath(document));
            // FileInfo.Length throws FileNotFoundException when the document does not exist.
            return new DocumentInfo { LastModified = info.LastWriteTimeUtc, Size = info.Length };
        }
    }
}
