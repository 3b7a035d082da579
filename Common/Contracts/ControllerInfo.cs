/*
 * Immutable holder of a Controller's id, stored as given.
 */
namespace Contracts
{
    public class ControllerInfo
    {
        public ControllerInfo(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }
}
