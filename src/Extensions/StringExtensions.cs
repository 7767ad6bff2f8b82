/*
 * Splits a string into consecutive fixed-length pieces, with the last piece holding the remainder.
 */
using System;
using System.Collections.Generic;

namespace com.evmetra.mongopro.Extensions
{
    static class StringExtensions
    {
        public static IEnumerable<string> SplitInParts(this string s, int partLength)
        {
            if (s == null)
                throw new ArgumentNullException(s);
            if (partLength <= 0)
                throw new ArgumentException("Part length has to be positive.");

            // This is a lazy iterator: "abcde" with 2 yields "ab", "cd", "e". The argument checks
            // run only on first enumeration.
            for (int i = 0; i < s.Length; i += partLength)
                yield return s.Substring(i, Math.Min(partLength, s.Length - i));
        }
    }
}
