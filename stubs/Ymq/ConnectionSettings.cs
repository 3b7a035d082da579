// Stand-in for the maker's Ymq message-queue library (not public): settings of a peer. The pipe group is not used.
using System;
using System.Text;

namespace Ymq
{
    public class ConnectionSettings
    {
        public ConnectionSettings(string localPeerName, string pipeGroup, SecuritySettings security, TimeSpan connectionAttemptTimeout, TimeSpan goodbyeTimeout = default)
        {
            LocalPeerName = Encoding.UTF8.GetBytes(localPeerName);
            Security = security;
            ConnectionAttemptTimeout = connectionAttemptTimeout;
            GoodbyeTimeout = goodbyeTimeout;
        }

        public byte[] LocalPeerName { get; }

        public SecuritySettings Security { get; }

        public TimeSpan ConnectionAttemptTimeout { get; }

        public TimeSpan GoodbyeTimeout { get; }

        internal bool UsesTls => Security != null && Security.Encryption != Encryption.Off;
    }
}
