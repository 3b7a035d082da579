// Stand-in for the PCL/XPS interpreter's managed API (Parser, not public): kind of a parser parameter.
namespace Parser
{
    public enum ParserParamType
    {
        PARSER_PARAM_TYPE__DEVICE,
        PARSER_PARAM_TYPE__MOD
    }
}
