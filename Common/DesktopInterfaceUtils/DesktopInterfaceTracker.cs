/*
 * Keeps the NT4 account names of connected Desktop Interfaces in insertion order, with
 * case-insensitive add, remove and lookup. Every access locks the list itself, so callers on
 * different threads see consistent contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DesktopInterfaceUtils
{
    public class DesktopInterfaceTracker : IDesktopInterfaceTracker
    {
        private readonly List<string> nt4AccountNames = new List<string>();

        public void Add(string nt4AccountName)
        {
            lock (nt4AccountNames)
            {
                // A name differing only in case is ignored, so the first spelling added is kept.
                if (!nt4AccountNames.Contains(nt4AccountName, StringComparer.OrdinalIgnoreCase))
                {
                    nt4AccountNames.Add(nt4AccountName);
                }
            }
        }

        public void Remove(string nt4AccountName)
        {
            lock (nt4AccountNames)
            {
                nt4AccountNames.RemoveAll(name => string.Equals(name, nt4AccountName, StringComparison.OrdinalIgnoreCase));
            }
        }

        public IEnumerable<string> GetAll()
        {
            lock (nt4AccountNames)
            {
                // Returns a copy so callers can enumerate it after the lock is released.
                return nt4AccountNames.ToList();
            }
        }

        public string FirstUsername()
        {
            lock (nt4AccountNames)
            {
                // The earliest added name still present, or null when none is.
                return nt4AccountNames.FirstOrDefault();
            }
        }

        public string GetDesktopInterfaceNt4AccountName(string username)
        {
            if (string.IsNullOrEmpty(username))
            {
                return null;
            }

            var user = username.Contains("@") ? username.Substring(0, username.IndexOf('@')) : username;
            lock (nt4AccountNames)
            {
                return nt4AccountNames.FirstOrDefault(name => string.Equals(name, username, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name.Substring(name.IndexOf('\\') + 1), user, StringComparison.OrdinalIgnoreCase));
            }
        }

        public bool IsDesktopInterfaceConnected(string username) => GetDesktopInterfaceNt4AccountName(username) != null;

        /// <summary>
        /// Same result as IsDesktopInterfaceConnected.
        /// </summary>
        public bool Contains(string username) => IsDesktopInterfaceConnected(username);
    }
}
