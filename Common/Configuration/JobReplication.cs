/*
 * Job replication choices; None is the default in Settings.
 */
namespace Configuration
{
    public enum JobReplication
    {
        None,
        All
    }
}
