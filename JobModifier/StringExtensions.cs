/// <summary>
/// Trims any run of trailing slashes and backslashes, so "a/b\/" becomes "a/b".
/// </summary>
public static class StringExtension
{
    public static string RemoveTrailingSlashes(this string value)
    {
        return value.TrimEnd('\\', '/');
    }
}
