using System;
using System.Text;

namespace ValleRex
{
    class Common
    {
        /// <summary>
        /// This method is used to decode a base64 string
        /// </summary>
        /// <param name="base64">base64 string that need to be decoded</param>
        /// <returns>the converted string</returns>
        public static string Base64URLDecode(string base64)
        {
            // Maps _ and - back to / and +, then pads to a multiple of four: length 6 gets two
            // '='.
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64.Replace("_", "/").Replace("-", "+") + new string('=', (4 - base64.Length % 4) % 4)));
        }
    }
}
