// Stand-in for the IPP client library (not public): building requests and reading attributes.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ipp.Converter.Exceptions;
using Ipp.Core;

namespace Ipp.Client.Operations
{
    public static class IppOperation
    {
        private static int lastRequestId;

        public static int ParseIntegerAttribute(IEnumerable<IppAttribute> attributes, string name)
        {
            var attribute = attributes.FirstOrDefault(a => a.Name == name);
            if (attribute == null || !(attribute.Values[0] is int value))
            {
                throw new IppConverterException($"Integer attribute [{name}] is missing in the IPP message.");
            }

            return value;
        }

        internal static IppMessage CreateRequest(OperationId operationId, string printerUri, string ippVersion)
        {
            var message = new IppMessage
            {
                Version = ippVersion,
                OperationId = operationId,
                RequestId = Interlocked.Increment(ref lastRequestId)
            };
            message.OperationAttributes.Add(new IppAttribute(IppTag.Charset, "attributes-charset", "utf-8"));
            message.OperationAttributes.Add(new IppAttribute(IppTag.NaturalLanguage, "attributes-natural-language", "en"));
            message.OperationAttributes.Add(new IppAttribute(IppTag.Uri, "printer-uri", printerUri));
            return message;
        }
    }
}
