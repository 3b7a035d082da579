// Stand-in for the PCL/XPS interpreter's managed API (Parser, not public): result of a parser call; errors are below zero.
namespace Parser
{
    public enum ParserReturnCode
    {
        PARSER_RET_CODE__ERROR = -1,
        PARSER_RET_CODE__OK = 0
    }
}
