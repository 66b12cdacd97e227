// Stand-in for the maker's SMCommonUtils: only the members ValteVik calls.
using System;
using System.Text;

namespace SMCommonUtils
{
    // Dates as milliseconds since 1970-01-01 UTC; unspecified times count as local.
    public static class Converter
    {
        public static long DateTimeToInt64(DateTime value) => (long)(value.ToUniversalTime() - DateTime.UnixEpoch).TotalMilliseconds;

        public static DateTime Int64ToDateTime(long value) => DateTime.UnixEpoch.AddMilliseconds(value).ToLocalTime();

        public static long GetNowInt64() => DateTimeToInt64(DateTime.UtcNow);
    }

    public static class StringServices
    {
        // Drops every part from an open tag to the next close tag, both included.
        public static string BetweenTagRemove(string text, string open = "<", string close = ">")
        {
            var result = new StringBuilder();
            var pos = 0;
            while (pos < text.Length)
            {
                var start = text.IndexOf(open, pos, StringComparison.Ordinal);
                var end = start < 0 ? -1 : text.IndexOf(close, start + open.Length, StringComparison.Ordinal);
                if (end < 0)
                {
                    result.Append(text, pos, text.Length - pos);
                    break;
                }
                result.Append(text, pos, start - pos);
                pos = end + close.Length;
            }
            return result.ToString();
        }
    }
}
