/*
 * Describes a client or pool server on the network by id, name, addresses and free-form
 * properties.
 */
using System.Collections.Generic;

namespace Contracts
{
    public class NetworkEntry
    {
        /// <summary>
        /// The array and dictionary are stored by reference, so changes made to them after
        /// construction show through the getters.
        /// </summary>
        public NetworkEntry(string id, string name, string[] addresses, NetworkEntryType type, Dictionary<string, string> properties)
        {
            Id = id;
            Name = name;
            Addresses = addresses;
            Type = type;
            Properties = properties;
        }

        public string Id { get; }

        public string Name { get; }

        public string[] Addresses { get; }

        public NetworkEntryType Type { get; }

        public Dictionary<string, string> Properties { get; }
    }

    public enum NetworkEntryType
    {
        Client,
        PoolServer
    }
}
