using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DocumentStore
{
    /// <summary>
    /// Named documents kept in folders; Save and Load work on typed items, while Create and Open
    /// work on raw streams.
    /// </summary>
    public interface IDocumentStore
    {
        bool Initialize();
        List<string> ListFolders(string folder);
        List<string> ListDocuments(string folder);
        Task Move(string from, string to);
        bool Contains(string document);
        Task Save<T>(string document, T item);
        /// <summary>
        /// A folder that still holds documents or folders stays in place.
        /// </summary>
        void DeleteFolderIfEmpty(string folder);

        /// <summary>
        /// Creates a document for writing; an existing document is replaced only when overwrite is true.
        /// </summary>
        Stream Create(string document, bool overwrite);
        Stream Open(string document);
        Task<object> Load(string document);
        Task<T> Load<T>(string document);
        Task<bool> Delete(string document);
        DocumentInfo GetDocumentInfo(string document);
    }
}
