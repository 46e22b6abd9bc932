using System;
using System.Security.Cryptography;
using System.Text;

namespace Common
{
    public class RSAData
    {
        /// <summary>
        /// Encrypts the UTF-8 bytes of text with a public key in .NET's XML form
        /// (&lt;RSAKeyValue&gt;&lt;Modulus&gt;…) using OAEP padding, and returns base64.
        /// </summary>
        public static string RSAEncrypt_DotNetKey(string xmlPublicKey, string text)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(xmlPublicKey);
                return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text), true));
            }
        }
    }
}
