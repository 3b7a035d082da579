// Stand-in for the IPP client library (not public): thrown when an IPP message can't be read.
using System;

namespace Ipp.Converter.Exceptions
{
    public class IppConverterException : Exception
    {
        public IppConverterException(string message)
            : base(message)
        {
        }
    }
}
