namespace Contracts
{
    public enum JobLanguage
    {
        PostScript,
        PS = PostScript,
        PCLXL,
        PDF,
        XPS
    }
}
