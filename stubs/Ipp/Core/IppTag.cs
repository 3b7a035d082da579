// Stand-in for the IPP client library (not public): group delimiter and value tags of the IPP encoding (RFC 8010).
namespace Ipp.Core
{
    public enum IppTag : byte
    {
        OperationAttributes = 0x01,
        JobAttributes = 0x02,
        EndOfAttributes = 0x03,
        PrinterAttributes = 0x04,
        Integer = 0x21,
        Boolean = 0x22,
        Enum = 0x23,
        Name = 0x42,
        Keyword = 0x44,
        Uri = 0x45,
        Charset = 0x47,
        NaturalLanguage = 0x48,
        MimeMediaType = 0x49
    }
}
