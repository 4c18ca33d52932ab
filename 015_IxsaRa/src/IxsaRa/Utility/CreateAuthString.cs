/*
 * Builds an HTTP Basic authorization header value: "user:password" is encoded as ISO-8859-1 bytes,
 * Base64-encoded and prefixed with "Basic ".
 */
using System;
using System.Text;

namespace IxsaRa.Utility
{
    public static class CreateAuthString
    {
        public static string CreateString(string userName, string password)
        {
            string merged = userName + ":" + password;
            merged = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(merged));
            merged = "Basic " + merged;
            return merged;
        }
    }
}
