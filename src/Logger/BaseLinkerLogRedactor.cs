/*
 * Redact removes credentials and personal data from log text and then caps its length. It runs
 * four regex passes in fixed order over the same string. Values under secret keys become
 * [REDACTED]. Values under personal-data keys are partly hidden by Mask. Each pass matches either
 * key=value or key: value pairs, or the text inside an XML element, and keeps the key and
 * separator. Truncate runs last, on the already scrubbed text.
 */
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Misc.BaseLinker.Logger
{
    public static class BaseLinkerLogRedactor
    {
        /// <summary>
        /// Redact uses this as the cap, so the result is at most this long plus the truncation
        /// suffix.
        /// </summary>
        public const int MaxLoggedLength = 100000;

        private const string SECRET_PATTERN = @"bl_pass|x-bltoken|api_?token|token|password|serialnumber|authorization";
        private const string PII_PATTERN = @"[a-z_]*email|[a-z_]*phone|[a-z_]*_fullname|[a-z_]*_company|[a-z_]*_address|[a-z_]*_city|[a-z_]*_postcode|invoice_nip|[a-z_]*login|user_comments[a-z_]*|admin_comments";

        /// <summary>
        /// Keys are not anchored to word starts, so "access_token=abc" matches at "token". The
        /// value ends at whitespace, &amp;, comma or semicolon, so "password=abc&amp;x=1" becomes
        /// "password=[REDACTED]&amp;x=1".
        /// </summary>
        private static readonly Regex SecretKeyValueRegex = new Regex($"(?<key>{SECRET_PATTERN})(?<sep>\\s*[:=]\\s*)(?<value>[^\\s&,;]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The lookahead requires a closing tag after the text. So "&lt;token&gt;abc&lt;/token&gt;"
        /// becomes "&lt;token&gt;[REDACTED]&lt;/token&gt;", and the closing tag is left untouched.
        /// </summary>
        private static readonly Regex SecretXmlTagRegex = new Regex($"(?<open><(?<key>{SECRET_PATTERN})[^>]*>)(?<value>[^<]*)(?=</)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex PiiKeyValueRegex = new Regex($"(?<key>{PII_PATTERN})(?<sep>\\s*[:=]\\s*)(?<value>[^\\s&,;]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex PiiXmlTagRegex = new Regex($"(?<open><(?<key>{PII_PATTERN})[^>]*>)(?<value>[^<]*)(?=</)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static string Redact(string text)
        {
            // Null or blank input comes back unchanged and is not truncated.
            if (string.IsNullOrWhiteSpace(text))
                return text;

            var redacted = SecretKeyValueRegex.Replace(text, match => $"{match.Groups["key"].Value}{match.Groups["sep"].Value}[REDACTED]");
            redacted = SecretXmlTagRegex.Replace(redacted, match => $"{match.Groups["open"].Value}[REDACTED]");
            redacted = PiiKeyValueRegex.Replace(redacted, match => $"{match.Groups["key"].Value}{match.Groups["sep"].Value}{Mask(match.Groups["value"].Value)}");
            redacted = PiiXmlTagRegex.Replace(redacted, match => $"{match.Groups["open"].Value}{Mask(match.Groups["value"].Value)}");

            return Truncate(redacted, MaxLoggedLength);
        }

        public static string Mask(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            if (value.Length == 1)
                return "x";

            // Only the first character survives, and at most 16 stars follow it, so long values do
            // not reveal their length. A 21-character value gives its first character plus 16
            // stars.
            return value.Substring(0, 1) + new string('*', System.Math.Min(value.Length - 1, 16));
        }

        public static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
                return value;

            // For example, a 100005-character string with a limit of 100000 keeps 100000
            // characters and gains "...[TRUNCATED 5 chars]".
            return value.Substring(0, maxLength) + $"...[TRUNCATED {value.Length - maxLength} chars]";
        }
    }
}
