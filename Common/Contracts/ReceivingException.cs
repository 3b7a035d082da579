/*
 * Exception type for receiving failures that carries its message through the base Exception.
 */
using System;

namespace Contracts
{
    public class ReceivingException : Exception
    {
        public ReceivingException(string resourceKey, string message)
            : base(message)
        {
        }
    }
}
