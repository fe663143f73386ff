/*
 * Maps null, empty or whitespace-only strings to null and returns any other string unchanged.
 */
using System.Runtime.CompilerServices;

namespace brimeVel.Client.Core.Database
{
    internal static class StringExtensions
    {
        public static string NullIfWhiteSpace(this string s) => string.IsNullOrWhiteSpace(s) ? null : s;
    }
}
