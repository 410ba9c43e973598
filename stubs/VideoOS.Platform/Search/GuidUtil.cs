// Stand-in for the host SDK (VideoOS.Platform): name-based Guids for search results.
using System;
using System.Security.Cryptography;
using System.Text;

namespace VideoOS.Platform.Util
{
    /// <summary>
    /// Makes the same Guid from the same namespace and parts, so a result keeps its id between searches.
    /// </summary>
    public static class GuidUtil
    {
        public static Guid Create(Guid namespaceId, string[] parts)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] name = Encoding.UTF8.GetBytes(string.Join("\n", parts ?? new string[0]));
                byte[] input = new byte[16 + name.Length];
                Array.Copy(namespaceId.ToByteArray(), input, 16);
                Array.Copy(name, 0, input, 16, name.Length);
                byte[] hash = sha1.ComputeHash(input);
                byte[] bytes = new byte[16];
                Array.Copy(hash, bytes, 16);
                bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
                bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
                return new Guid(bytes);
            }
        }
    }
}
