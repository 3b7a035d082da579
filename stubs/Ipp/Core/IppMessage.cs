// Stand-in for the IPP client library (not public): an IPP request (operation id) or response (status code) message;
// Serialize leaves the stream open for the document data.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Ipp.Converter;

namespace Ipp.Core
{
    public class IppMessage
    {
        public string Version { get; set; } = "1.1";

        public OperationId? OperationId { get; set; }

        public IppStatusCode? StatusCode { get; set; }

        public int RequestId { get; set; }

        public List<IppAttribute> OperationAttributes { get; } = new List<IppAttribute>();

        public List<IppAttribute> JobAttributes { get; } = new List<IppAttribute>();

        public List<IppAttribute> PrinterAttributes { get; } = new List<IppAttribute>();

        public static Task<IppMessage> Parse(Stream stream)
        {
            return IppConverter.Read(stream);
        }

        public Task Serialize(Stream stream)
        {
            return IppConverter.Write(this, stream);
        }
    }
}
