/*
 * Converts a Guid to a 22-character Base64 string and back. The 16 bytes encode to 24 characters
 * ending in "==", which are dropped, and + and / become - and _.
 */
using System;


namespace BRAREREN.MatchPoint.Common
{
    public static class GuidUtil
    {
        public static string ToShortString(Guid guid)
        {
            string encoded = Convert.ToBase64String(guid.ToByteArray());
            encoded = encoded
                .Replace("+", "-")
                .Replace("/", "_");
            return encoded.Substring(0, encoded.Length - 2);
        }

        public static Guid FromShortString(string str)
        {
            str = str
                .Replace("_", "/")
                .Replace("-", "+");
            byte[] buffer = Convert.FromBase64String(str + "==");
            return new Guid(buffer);
        }
    }
}
