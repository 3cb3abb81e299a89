/*
 * Masks URLs, emails, secrets, Windows paths, UUIDs, provider ids and PID or port numbers in a
 * message with bracketed placeholders. ToChinese then maps the masked text onto one of a fixed set
 * of Chinese messages by keyword. Sanitize always runs first, so neither the matching nor any
 * returned text sees the raw values.
 */
using System.Text.RegularExpressions;

namespace CodexLauncher
{
    internal static class PublicMessageSanitizer
    {
        private static readonly Regex Url = new Regex(@"\bhttps?://[^\s\]\[<>\""']+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Email = new Regex(@"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches sk- keys with at least six following characters, Bearer tokens with optional "="
        /// padding, and api key, access token or refresh token assignments using ":" or "=". The
        /// key name and the value are replaced together.
        /// </summary>
        private static readonly Regex Secret = new Regex(@"\b(?:sk-[A-Za-z0-9._-]{6,}|Bearer\s+[A-Za-z0-9._~+/-]+=*|(?:api[_ -]?key|access[_ -]?token|refresh[_ -]?token)\s*[:=]\s*[^\s,;]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// The lookbehind stops a drive letter that is glued to a word from matching. A match runs
        /// to the end of the line or to &lt; &gt; |, so any text after a path on the same line is
        /// masked as well.
        /// </summary>
        private static readonly Regex WindowsPath = new Regex(@"(?<![A-Za-z0-9])(?:[A-Za-z]:[\\/]|\\\\)[^\r\n<>|]*", RegexOptions.CultureInvariant);
        /// <summary>
        /// Only UUIDs with a version digit from 1 to 5 and a variant digit of 8, 9, a or b match.
        /// </summary>
        private static readonly Regex Uuid = new Regex(@"\b[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex ProviderId = new Regex(@"\bcurrentProviderCodex\s*=\s*[^\s,;]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex ProcessDetail = new Regex(@"\b(?:PID|port|端口)\s*[:=]?\s*\d+\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        internal static string Sanitize(string value)
        {
            string sanitized = value ?? string.Empty;
            sanitized = Url.Replace(sanitized, "[已隐藏地址]");
            sanitized = Email.Replace(sanitized, "[已隐藏账号]");
            sanitized = Secret.Replace(sanitized, "[已隐藏凭据]");
            sanitized = WindowsPath.Replace(sanitized, "[已隐藏路径]");
            sanitized = Uuid.Replace(sanitized, "[已隐藏标识]");
            sanitized = ProviderId.Replace(sanitized, "[已隐藏供应商]");
            sanitized = ProcessDetail.Replace(sanitized, "[已隐藏进程信息]");
            return sanitized;
        }

        internal static string ToChinese(string value)
        {
            // The first matching pattern wins, so the order of checks sets priority. For example,
            // "unauthorized after timeout" maps to the session-expired message even though it also
            // mentions a timeout.
            string sanitized = Sanitize(value).Trim();
            if (sanitized.Length == 0) return "操作失败，请稍后重试。";
            if (Regex.IsMatch(sanitized, @"username.*password|password.*incorrect|invalid credentials|login failed", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return "用户名或密码错误。";
            if (Regex.IsMatch(sanitized, @"invalid params|invalid parameters|bad request", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return "请求参数无效，请检查填写内容。";
            if (Regex.IsMatch(sanitized, @"password login.*disabled|password authentication.*disabled", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return "当前服务已关闭密码登录。";
            if (Regex.IsMatch(sanitized, @"too many requests|rate limit|request.*frequent", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return "操作过于频繁，请稍后再试。";
            if (Regex.IsMatch(sanitized, @"unauthorized|not logged in|auth.*expired|token.*expired|session.*expired|session.*revoked", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return "登录会话已过期，请重新登录。";
            if (Regex.IsMatch(sanitized, @"user.*banned|user.*disabled|account.*disabled", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return "账号已被禁用，请联系管理员。";
            if (Regex.IsMatch(sanitized, @"timed out|timeout|operation was canceled|task was canceled", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return "请求超时，请检查网络后重试。";
            if (Regex.IsMatch(sanitized, @"sending the request|connection.*refused|actively refused|name.*resolved|name or service not known|network.*unreachable|ssl|certificate", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return "无法连接服务器，请检查网络和服务地址。";
            if (Regex.IsMatch(sanitized, @"internal server error|database error|service unavailable|bad gateway|gateway timeout", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return "服务器暂时异常，请稍后重试。";
            if (Regex.IsMatch(sanitized, @"not found", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return "请求的接口不存在，请检查服务版本。";
            // Fallback: text containing any ideograph from U+3400 to U+9FFF, or with no run of
            // three Latin letters, is shown as sanitized, and anything else gets the generic
            // failure message. For example, "错误 42" is returned as is, while "Something broke"
            // becomes the generic message.
            bool hasCjk = Regex.IsMatch(sanitized, @"[\u3400-\u9fff]", RegexOptions.CultureInvariant);
            bool hasLatinWord = Regex.IsMatch(sanitized, @"[A-Za-z]{3,}", RegexOptions.CultureInvariant);
            if (hasCjk || !hasLatinWord) return sanitized;
            return "操作失败，请稍后重试。";
        }
    }
}
