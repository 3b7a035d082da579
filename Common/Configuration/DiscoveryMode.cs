/*
 * The two discovery modes; LocationConfiguration exposes the one set in Settings, which defaults
 * to Manual.
 */
namespace Configuration
{
    public enum DiscoveryMode
    {
        Manual,
        Automatic
    }
}
