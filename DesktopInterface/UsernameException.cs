/*
 * Exception for failures to obtain a user name, with the three standard constructors; marked
 * serializable.
 */
using System;

namespace DesktopInterface
{
    [Serializable]
    public class UsernameException : Exception
    {
        public UsernameException() : base() { }

        public UsernameException(string message) : base(message) { }

        public UsernameException(string message, Exception inner) : base(message, inner) { }
    }
}
