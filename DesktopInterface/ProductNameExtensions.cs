namespace DesktopInterface
{
    public static class ProductNameExtensions
    {
        const string productName = "FlexiSpooler";

        /// <summary>
        /// A null or empty brand leaves the text unchanged. The replacement is ordinal and
        /// case-sensitive.
        /// </summary>
        public static string ReplaceProductName(this string text, string brand)
        {
            return string.IsNullOrEmpty(brand) ? text : text.Replace(productName, brand);
        }
    }
}
