using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Utilities
{
    public static class MD5Calculator
    {
        public static string ComputeMd5Code(Object obj)
        {
            // A null object gives an empty string rather than a hash.
            if (obj != null)
            {
                var binFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                var mStream = new System.IO.MemoryStream();
                // BinaryFormatter throws on types not marked serializable, and its bytes carry
                // type names, so the hash changes if types are renamed or moved.
                binFormatter.Serialize(mStream, obj);
                byte[] hash;
                using (MD5 md5 = MD5.Create())
                {
                    hash = md5.ComputeHash(mStream.ToArray());
                }
                // Create a new Stringbuilder to collect the bytes and create a string.
                StringBuilder sBuilder = new StringBuilder();

                // Loop through each byte of the hashed data 
                // and format each one as a hexadecimal string.
                for (int i = 0; i < hash.Length; i++)
                {
                    // "x2" gives two lowercase hex digits per byte, so the 16-byte digest becomes
                    // 32 characters.
                    sBuilder.Append(hash[i].ToString("x2"));
                }

                // Return the hexadecimal string.
                return sBuilder.ToString();
            }
            return string.Empty;
        }
    }
}
