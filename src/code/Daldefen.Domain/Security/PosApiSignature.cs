using System;
using System.Security.Cryptography;
using System.Text;

namespace Daldefen.Domain.Security
{
    public static class PosApiSignature
    {
        /// <summary>
        /// Create Signature: the POS Key signed with the POS Secret (HMAC-SHA256, Base64)
        /// </summary>
        /// <param name="posKey"></param>
        /// <param name="posSecret"></param>
        /// <returns></returns>
        public static string CreateSignature(string posKey, string posSecret)
        {
            // The secret keys the HMAC and the POS key is hashed. Swapping them changes the
            // result. The output is always 44 Base64 characters.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(posSecret)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(posKey)));
            }
        }
    }
}
