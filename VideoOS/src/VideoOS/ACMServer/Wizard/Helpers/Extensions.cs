using System.Text.RegularExpressions;

namespace VideoOS.ACMServer.Wizard.Helpers
{
    /// <summary>
    /// String helpers for display names.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Puts a space between the words of a camel-case name: "IrishCream" gives "Irish Cream".
        /// </summary>
        public static string SplitCamelCase(this string str)
        {
            return Regex.Replace(str ?? string.Empty, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        }
    }
}
