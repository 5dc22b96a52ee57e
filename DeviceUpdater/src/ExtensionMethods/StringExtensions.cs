namespace DeviceUpdater.ExtensionMethods
{
    public static class StringExtensions
    {
        /// <summary>
        /// Removes every quotation mark, as a reader's error message may quote its text; null stays null.
        /// </summary>
        public static string RemoveQuotationMarks(this string text)
        {
            return text?.Replace("\"", string.Empty);
        }
    }
}
