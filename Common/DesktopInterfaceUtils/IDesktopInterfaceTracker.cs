using System.Collections.Generic;

namespace DesktopInterfaceUtils
{
    /// <summary>
    /// The Desktop Interfaces connected to the spooler, each known by its NT4 account name (DOMAIN\user).
    /// A user name matches an account name when it equals it, its user part, or the user part of a UPN (user@domain).
    /// </summary>
    public interface IDesktopInterfaceTracker
    {
        void Add(string nt4AccountName);

        void Remove(string nt4AccountName);

        IEnumerable<string> GetAll();

        /// <summary>
        /// The earliest added account still present, or null when there are none.
        /// </summary>
        string FirstUsername();

        /// <summary>
        /// Null for a null, empty or unmatched user name.
        /// </summary>
        string GetDesktopInterfaceNt4AccountName(string username);

        bool IsDesktopInterfaceConnected(string username);

        bool Contains(string username);
    }
}
