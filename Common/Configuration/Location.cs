namespace Configuration
{
    /// <summary>
    /// A place the spooler can be in: its Controller addresses (Spooling) or the server spoolers' addresses (not Spooling).
    /// </summary>
    public class Location
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Spooling { get; set; }
        /// <summary>
        /// For the default location these come from settings, and for every other location from its
        /// network entry.
        /// </summary>
        public string[] Addresses { get; set; }
    }
}
