using System;

namespace DesktopInterface.Utils
{
    [Serializable]
    public class ExternalProcessException : Exception
    {
        public ExternalProcessException(string message) : base(message) { }

        public ExternalProcessException(string message, Exception inner) : base(message, inner) { }
    }
}
