/*
 * Holds the location list and current location id in memory and mirrors them to the file named by
 * Settings.LocationsFileName. Load replaces the in-memory state from that file and always rebuilds
 * the default entry from settings. Update replaces the list with the network entries it receives,
 * picks the current location and calls Save. Save writes the file and compares the current id with
 * the one last loaded or saved to decide whether to raise LocationChanged. Setting
 * CurrentLocationId or calling SetAsCurrentLocation therefore reaches listeners only after Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Contracts;
using Newtonsoft.Json;
using NLog;

namespace Configuration
{
    /// <summary>
    /// The known locations and the current one, kept in a JSON file. The default location (id Guid.Empty) always has
    /// the addresses of the settings. Save raises LocationChanged when the current location differs from the one before.
    /// </summary>
    public class LocationConfiguration : ILocationConfiguration
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly string defaultLocationId = Guid.Empty.ToString();
        private readonly Settings settings;
        /// <summary>
        /// Serialises file access in Load and Save together with the reads and writes of
        /// announcedLocationId.
        /// </summary>
        private readonly object fileLock = new object();
        /// <summary>
        /// The current id as of the last Load or Save; Save compares against it so each change is
        /// announced once.
        /// </summary>
        private string announcedLocationId;

        public LocationConfiguration(Settings settings)
        {
            this.settings = settings;
            // Loading here makes Locations non-null and the default entry present before Current
            // is first read.
            Load();
        }

        public event Action LocationChanged;

        /// <summary>
        /// An id with no matching entry falls back to the default location, which Load and Update
        /// always keep.
        /// </summary>
        public Location Current => Locations.TryGetValue(CurrentLocationId, out var location) ? location : Locations[defaultLocationId];

        public string CurrentLocationId { get; set; }

        public DiscoveryMode DiscoveryMode => settings.DiscoveryMode;

        public IDictionary<string, Location> Locations { get; private set; }

        public void Load()
        {
            lock (fileLock)
            {
                // With no file, an empty LocationsFile leaves only the default location and the
                // default id.
                var file = File.Exists(settings.LocationsFileName)
                    ? JsonConvert.DeserializeObject<LocationsFile>(File.ReadAllText(settings.LocationsFileName))
                    : new LocationsFile();
                // ToDictionary throws on duplicate ids in the file; a missing list counts as
                // empty.
                var locations = (file.Locations ?? new List<Location>()).ToDictionary(l => l.Id);
                // The default entry is always replaced from current settings, so one stored in the
                // file is ignored.
                locations[defaultLocationId] = new Location
                {
                    Id = defaultLocationId,
                    Name = "Default",
                    Spooling = settings.DefaultLocationSpooling,
                    Addresses = settings.DefaultLocationAddresses
                };
                Locations = locations;
                // A stored id that is null or no longer listed falls back to the default.
                CurrentLocationId = file.CurrentLocationId != null && locations.ContainsKey(file.CurrentLocationId) ? file.CurrentLocationId : defaultLocationId;
                // Resetting the baseline means a reload is never reported as a change by the next
                // Save.
                announcedLocationId = CurrentLocationId;
            }
        }

        public void Save()
        {
            bool changed;
            lock (fileLock)
            {
                // All locations are written, the rebuilt default included.
                var file = new LocationsFile { CurrentLocationId = CurrentLocationId, Locations = Locations.Values.ToList() };
                File.WriteAllText(settings.LocationsFileName, JsonConvert.SerializeObject(file, Formatting.Indented));
                // The comparison and the update of the baseline happen together under the lock, so
                // two concurrent saves cannot both announce the same change.
                changed = CurrentLocationId != announcedLocationId;
                announcedLocationId = CurrentLocationId;
            }
            // The event is raised after the lock is released, so handlers do not run while holding
            // fileLock.
            if (changed)
            {
                logger.Info($"Current location changed to [{CurrentLocationId}].");
                LocationChanged?.Invoke();
            }
        }

        public void SetAsCurrentLocation(Location location)
        {
            // Only sets the id; Save must follow to persist it and notify listeners.
            CurrentLocationId = location.Id;
        }

        public void Update(List<NetworkEntry> networkEntries)
        {
            // The list is rebuilt from scratch: only the default survives, and any location
            // missing from networkEntries is dropped.
            var locations = new Dictionary<string, Location> { [defaultLocationId] = Locations[defaultLocationId] };
            foreach (var entry in networkEntries)
            {
                locations[entry.Id] = new Location
                {
                    Id = entry.Id,
                    Name = entry.Name,
                    Spooling = entry.Type == NetworkEntryType.Client,
                    Addresses = entry.Addresses
                };
            }
            // Takes the first entry whose "current" property names a known location; for example,
            // entries A and B with B carrying current="A" select A.
            var current = networkEntries
                .Select(e => e.Properties != null && e.Properties.TryGetValue("current", out var id) ? id : null)
                .FirstOrDefault(id => id != null && locations.ContainsKey(id));
            Locations = locations;
            // The previous choice is kept unless the entries name a new current location or the
            // old one has vanished, in which case the default is used.
            if (current != null || !locations.ContainsKey(CurrentLocationId))
            {
                CurrentLocationId = current ?? defaultLocationId;
            }
            // Persists the new list and raises LocationChanged if the current id now differs.
            Save();
        }

        /// <summary>
        /// The shape of the JSON file: the current id plus the list of locations.
        /// </summary>
        private class LocationsFile
        {
            public string CurrentLocationId { get; set; }
            public List<Location> Locations { get; set; }
        }
    }
}
