/*
 * Names three user name formats: Username, Nt4Host and PrincipalName.
 */
namespace Configuration
{
    public enum UserNameFormat
    {
        Username,
        Nt4Host,
        PrincipalName
    }
}
