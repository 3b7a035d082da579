/*
 * Creates the local job store and the replication document store.
 */
using DocumentStore;

namespace JobStores
{
    public interface IDocumentStoreFactory
    {
        IDocumentStore CreateLocal();
        IDocumentStore CreateRemote();
    }
}
