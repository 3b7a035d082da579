/*
 * Location handling: the known locations, the current one, and the event raised when a save
 * changes the current one.
 */
using System;
using System.Collections.Generic;
using Contracts;

namespace Configuration
{
    public interface ILocationConfiguration
    {
        event Action LocationChanged;

        Location Current { get; }
        string CurrentLocationId { get; set; }
        DiscoveryMode DiscoveryMode { get; }
        IDictionary<string, Location> Locations { get; }

        void Load();
        void Save();
        void SetAsCurrentLocation(Location location);
        void Update(List<NetworkEntry> networkEntries);
    }
}
