/*
 * Page description languages a job can be written in.
 */
namespace Contracts
{
    public enum JobLanguage
    {
        PostScript,
        PCLXL,
        PDF,
        XPS
    }
}
