// Stand-in for the IPP client library (not public): an IPP request or response message.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Ipp.Converter;

namespace Ipp.Core
{
    public class IppMessage
    {
        public string Version { get; set; } = "1.1";

        /// <summary>Operation of a request; when null the status code is written instead.</summary>
        public OperationId? OperationId { get; set; }

        /// <summary>Status of a response.</summary>
        public IppStatusCode? StatusCode { get; set; }

        public int RequestId { get; set; }

        public List<IppAttribute> OperationAttributes { get; } = new List<IppAttribute>();

        public List<IppAttribute> JobAttributes { get; } = new List<IppAttribute>();

        public List<IppAttribute> PrinterAttributes { get; } = new List<IppAttribute>();

        /// <summary>Reads a message up to its end-of-attributes tag; throws IppConverterException when it is malformed.</summary>
        public static Task<IppMessage> Parse(Stream stream)
        {
            return IppConverter.Read(stream);
        }

        /// <summary>Writes the header and the attribute groups; the stream stays open for document data.</summary>
        public Task Serialize(Stream stream)
        {
            return IppConverter.Write(this, stream);
        }
    }
}
