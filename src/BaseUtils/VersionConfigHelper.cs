/*
 * Encrypts and decrypts the whole version config file in memory with AES under a fixed key and IV,
 * so every read and write of that file must go through here.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EftUpdateAgent.BaseUtils
{
    /// <summary>
    /// config\VersionConfig.xml 的 AES 加密读写
    /// </summary>
    public static class VersionConfigHelper
    {
        /// <summary>
        /// The 32 ASCII key bytes select AES-256, and the 16-byte IV matches the AES block size.
        /// Aes.Create defaults to CBC mode with PKCS7 padding.
        /// </summary>
        private static byte[] _key = Encoding.ASCII.GetBytes("EftUpdateAgent.VersionConfig.Key");
        private static byte[] _iv = Encoding.ASCII.GetBytes("VersionConfig.IV");

        /// <summary>
        /// 读取并解密文件
        /// </summary>
        public static Stream GetContentsAES(string file)
        {
            byte[] data = File.ReadAllBytes(file);
            using (Aes aes = Aes.Create())
            {
                // A file written with another key, IV or padding throws CryptographicException.
                return new MemoryStream(aes.CreateDecryptor(_key, _iv).TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// 加密并保存内容（ms 可已关闭）
        /// </summary>
        public static void SaveContentsAES(string file, MemoryStream ms)
        {
            byte[] data = ms.ToArray();
            using (Aes aes = Aes.Create())
            {
                File.WriteAllBytes(file, aes.CreateEncryptor(_key, _iv).TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
