/*
 * Mutable printer device record: id, name, host name and direct queue. ToString lists all four
 * fields.
 */
namespace Contracts
{
    public class Device
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string HostName { get; set; }

        public string DirectQueue { get; set; }

        public override string ToString()
        {
            return $"Id [{Id}], name [{Name}], host [{HostName}], direct queue [{DirectQueue}]";
        }
    }
}
