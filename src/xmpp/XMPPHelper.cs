/*
 * Encodes text as UTF-8 bytes, then Base64, the inverse of Utility.Base64DecodeUTF8.
 */
using System;
using System.Text;

namespace dradaria.agent.framework.xmpp
{
    public static class XMPPHelper
    {
        public static string base64Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
    }
}
