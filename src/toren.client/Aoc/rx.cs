/*
 * Wraps Regex so that strings can be matched and replaced with operators. The == operator stores
 * its Match so that D1 can later read group 1. The / operator stores a replacement on the rx
 * itself and returns that same rx, which + then applies to every match.
 */
using System;
using System.Text.RegularExpressions;

namespace Aoc
{
    // s == (rx)"pattern" matches and keeps the match for D1; s += (rx)"pattern" / "replacement" replaces.
    public class rx
    {
        /// <summary>
        /// Each thread keeps its own last match, so D1 reflects only matches made on the calling
        /// thread.
        /// </summary>
        [ThreadStatic]
        private static Match last;
        private readonly Regex regex;
        private string replacement;
        public rx(string pattern, RegexOptions options)
        {
            this.regex = new Regex(pattern, options);
        }
        public static string D1
        {
            get
            {
                // Gives null before any match on this thread, and an empty string when the last
                // match failed or group 1 did not take part.
                return last == null ? null : last.Groups[1].Value;
            }
        }
        public static explicit operator rx(string pattern)
        {
            return new rx(pattern, RegexOptions.None);
        }
        /// <summary>
        /// Compiles the rx_i pattern with IgnoreCase instead of the default options.
        /// </summary>
        public static explicit operator rx(rx_i pattern)
        {
            return new rx(pattern.Pattern, RegexOptions.IgnoreCase);
        }
        public static bool operator ==(string s, rx r)
        {
            last = r.regex.Match(s);
            return last.Success;
        }
        public static bool operator !=(string s, rx r)
        {
            return !(s == r);
        }
        /// <summary>
        /// This changes r itself, so a cached rx keeps the replacement it was given last.
        /// </summary>
        public static rx operator /(rx r, string replacement)
        {
            r.replacement = replacement;
            return r;
        }
        public static string operator +(string s, rx r)
        {
            return r.regex.Replace(s, r.replacement);
        }
    }
    // A pattern matched ignoring case: (rx)(rx_i)"pattern".
    public class rx_i
    {
        public readonly string Pattern;
        public rx_i(string pattern)
        {
            this.Pattern = pattern;
        }
        public static explicit operator rx_i(string pattern)
        {
            return new rx_i(pattern);
        }
    }
}
