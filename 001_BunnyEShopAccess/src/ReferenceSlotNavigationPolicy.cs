/*
 * Keeps only the items whose current name is not blank after TextSanitizer cleaning. IsEmptyName
 * decides what counts as blank, and Filter applies it through a caller-supplied name reader while
 * keeping the input order.
 */
using System;
using System.Collections.Generic;
namespace BunnyEShopAccess
{
    internal static class ReferenceSlotNavigationPolicy
    {
        internal static bool IsEmptyName(string raw)
        {
            // A null name counts as not empty, so Filter keeps items whose name cannot be read.
            if (raw == null)
                return false;
            var text = TextSanitizer.Clean(raw);
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // Whitespace, ASCII '?' and fullwidth '？' all count as blank, so " ？? " and an
                // empty cleaned string are empty, while "A?" is not.
                if (!char.IsWhiteSpace(c) && c != '?' && c != '？')
                    return false;
            }
            return true;
        }
        internal static List<T> Filter<T>(IEnumerable<T> items, Func<T, string> readCurrentName)
        {
            var result = new List<T>();
            foreach (var item in items)
                if (!IsEmptyName(readCurrentName(item)))
                    result.Add(item);
            return result;
        }
    }
}
