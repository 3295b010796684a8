using System.Text;

namespace Selvefen
{
    static class Win
    {
        /// <summary>
        /// Quotes one argument so that CommandLineToArgvW, and so WindowsCommandLine.Split, reads it
        /// back unchanged. The result always carries its own quotes, so an empty value stays an
        /// argument.
        /// </summary>
        public static string Quote(string value)
        {
            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') { backslashes++; continue; }
                // Backslashes are literal unless a quote follows them. Before a quote each one is
                // doubled and one more escapes the quote, so a\"b becomes "a\\\"b".
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            // Trailing backslashes stand before the closing quote and are doubled, so C:\Out\
            // becomes "C:\Out\\".
            return quoted.Append('\\', backslashes * 2).Append('"').ToString();
        }
    }
}
