/*
 * Decrypts hex-encoded text with AES-128 in CBC mode, using the key held in the class and a fixed
 * IV, and returns the plaintext with trailing NUL characters removed. StringToByteArray converts
 * both the stored key and the input text to bytes before the decryptor reads them.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Log;
using System.Reflection;
using System.IO;

namespace Tools
{
  /* AES with key in source */
  public class AES
    {
    static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType, null);

    private static string key = "d9c7b6f6e1fcc084457dabfd274fbcfb";
    /// <summary>
    /// Converts two hex digits per output byte, taken from each even index, so "0aFF" yields {0x0A,
    /// 0xFF}. A non-hex pair makes Convert.ToByte throw FormatException.
    /// </summary>
    public static byte[] StringToByteArray(string hex)
    {
      return Enumerable.Range(0, hex.Length)
          .Where(x => x % 2 == 0)
          .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
          .ToArray();
    }


    public static string AESDecrypt(string value)
    {
      try
      {
        AesCryptoServiceProvider cryptoProvider = new AesCryptoServiceProvider();
        cryptoProvider.KeySize = 128;
        cryptoProvider.Key = StringToByteArray(AES.key);
        cryptoProvider.Mode = CipherMode.CBC;
        // Zero padding leaves NUL bytes at the end of the last block, and the TrimEnd on the
        // return line strips them.
        cryptoProvider.Padding = PaddingMode.Zeros;
        cryptoProvider.BlockSize = 128;
        // The IV length comes from the block size: 128 / 8 = 16 bytes.
        cryptoProvider.IV = new byte[cryptoProvider.BlockSize / 8];

        string ptext = null;
        ICryptoTransform transform = cryptoProvider.CreateDecryptor();
        using (MemoryStream memory = new MemoryStream(StringToByteArray(value)))
        using (CryptoStream cs = new CryptoStream(memory, transform, CryptoStreamMode.Read))
        using (StreamReader sr = new StreamReader(cs))
        {
          ptext = sr.ReadToEnd();
        }
        return ptext.TrimEnd('\0');
      }
      catch (FormatException fe)
      {
        // Only FormatException from bad hex input is caught, and it yields null. Other exceptions
        // reach the caller.
        Log.Error("Decrypt failed: {0}", fe.Message);
        return null;
      }
    }
  }

}
