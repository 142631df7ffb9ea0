using System;

namespace MicroBuild.Signing
{
    internal static class StringExtensions
    {
        /// <summary>
        /// Ordinal, case-insensitive comparison; throws if the current string is null.
        /// </summary>
        public static bool EqualsIgnoreCase(this string current, string other)
        {
            return current.Equals(other, StringComparison.OrdinalIgnoreCase);
        }
    }
}
