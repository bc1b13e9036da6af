// Stand-in for SharePoint's URL, HTML and script encoders and redirect flags. Not the real product.
using System;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    [Flags]
    public enum SPRedirectFlags
    {
        Default = 0,
        CheckUrl = 1,
        UseSource = 4
    }

    public static class SPHttpUtility
    {
        public static string HtmlEncode(string keyOrValueToEncode)
        {
            return HttpUtility.HtmlEncode(keyOrValueToEncode);
        }

        /// <summary>Encodes a query string key or value.</summary>
        public static string UrlKeyValueEncode(string keyOrValueToEncode)
        {
            return Uri.EscapeDataString(keyOrValueToEncode ?? string.Empty);
        }

        /// <summary>The text of simple HTML (tags removed, entities decoded), cut to the length unless it is -1.</summary>
        public static string ConvertSimpleHtmlToText(string htmlToConvert, int maxLength)
        {
            string text = HttpUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(htmlToConvert ?? string.Empty, "<[^>]*>", string.Empty));
            return maxLength >= 0 && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }

        public static string UrlKeyValueDecode(string keyOrValueToDecode)
        {
            return Uri.UnescapeDataString(keyOrValueToDecode ?? string.Empty);
        }

        /// <summary>Encodes a text for a string literal of a script.</summary>
        public static string EcmaScriptStringLiteralEncode(string scriptLiteralToEncode)
        {
            return HttpUtility.JavaScriptStringEncode(scriptLiteralToEncode);
        }
    }

    /// <summary>A monitored scope of the developer dashboard: not monitored here.</summary>
    public sealed class SPMonitoredScope : IDisposable
    {
        public SPMonitoredScope(string name)
        {
        }

        public void Dispose()
        {
        }
    }

    public static class SPUrlUtility
    {
        /// <summary>A file name SharePoint accepts: not empty, none of ~"#%&amp;*:&lt;&gt;?/\{|}, no leading or trailing dot.</summary>
        public static bool IsLegalFileName(string name)
        {
            return !string.IsNullOrEmpty(name) && name.IndexOfAny("~\"#%&*:<>?/\\{|}".ToCharArray()) < 0 && !name.StartsWith(".") && !name.EndsWith(".");
        }
    }
}
