/*
 * Finds certificates, hashes and signs text, and encrypts or decrypts streams with a hybrid RSA
 * and AES scheme. Certificates are looked up by thumbprint in the My store, first for the current
 * user and then for the local machine, or taken from the assembly's signer when the thumbprint is
 * "self". Encrypt writes two 4-byte lengths, the RSA-wrapped AES-256 key, the IV and then CBC
 * ciphertext; Decrypt reads that same layout back with the RSA private key. Sign and Verify both
 * work on the SHA-256 digest of the text.
 */
using Log;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Tools
{
    public class Crypto
    {
      static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType, null);
    /* find Cert*/
    public static X509Certificate2Collection FindCerts(string thumbprint, StoreLocation storeLocation = StoreLocation.CurrentUser )
    {
      X509FindType findType = X509FindType.FindByThumbprint;
      X509Store store = new X509Store(StoreName.My, storeLocation);
      store.Open(OpenFlags.OpenExistingOnly);
      var storeCertificates = store.Certificates;
      var retCertCol = storeCertificates.Find(findType, thumbprint, true);
      if (retCertCol.Count > 0)
      {
        store.Close();
        return retCertCol;
      }
      store.Close();
      if (storeLocation == StoreLocation.CurrentUser)
      {
        return FindCerts(thumbprint, StoreLocation.LocalMachine);  
      }
      return null;
    }

    /// <summary>
    /// Takes the private key of the first certificate only and returns null for an empty
    /// collection. The cast throws if that key is not an RSACryptoServiceProvider.
    /// </summary>
    public static RSACryptoServiceProvider GetFirstCSP(X509Certificate2Collection cc)
    {
      RSACryptoServiceProvider xmlKey = null;
      var certEnum = cc.GetEnumerator();
      while (certEnum.MoveNext())
      {
        xmlKey = (RSACryptoServiceProvider)certEnum.Current.PrivateKey;
        break;
      }
      return xmlKey;
    }

    /// <summary>
    /// Writes each byte as two uppercase hex digits, for example 0x0A as "0A", so a SHA-256 result
    /// gives 64 characters and an MD5 result gives 32.
    /// </summary>
    public static string DoHash(String textToHash)
    {
      var byteArray = DoHashAsByteArray(textToHash);
      string resultString = "";
      foreach (var aByte in byteArray)
      {
        resultString += String.Format("{0:X2}", aByte);
      }

      return resultString;

    }

    public static string DoMd5Hash(String textToHash)
    {
      var byteArray = DoMD5HashAsByteArray(textToHash);
      string resultString = "";
      foreach (var aByte in byteArray)
      {
        resultString += String.Format("{0:X2}", aByte);
      }

      return resultString;

    }

    /// <summary>
    /// The text is hashed as UTF-8 bytes, so the same string always gives the same digest whatever
    /// the platform's default encoding.
    /// </summary>
    public static byte[] DoHashAsByteArray(String textToHash)
    {
      SHA256 sHA256 = SHA256.Create();
      var byteArray = Encoding.UTF8.GetBytes(textToHash);
      return sHA256.ComputeHash(new MemoryStream(byteArray));
    }

    public static byte[] DoMD5HashAsByteArray(String textToHash)
    {
      MD5 md5 = MD5.Create();
      var byteArray = Encoding.UTF8.GetBytes(textToHash);
      return md5.ComputeHash(new MemoryStream(byteArray));
    }


    /* sign string body with privateKey from ex509cert
    * privateKey der Cert muss einen privateKey enthalten, dazu muss der certificate ein .PFX oder .P12)ohne pwd aufweisen
    */
    public static byte[] Sign(String xmldata, String thumbprint)
    {
            // Returns null, after logging, when no certificate with this thumbprint is found in
            // either store.
            var cc = FindCerts(thumbprint, StoreLocation.CurrentUser);
            
            if (cc == null)
            {
                Log.Error("Cert with thumbprint {0} not found.", thumbprint);
                return null;
            }

            RSACryptoServiceProvider csp = GetFirstCSP(cc);

      return Sign(xmldata, csp);
    }

    /// <summary>
    /// The data passed to SignData is the 32-byte SHA-256 digest. SignData hashes it again with
    /// SHA-1 and signs with PKCS#1, so Verify must rebuild the same digest.
    /// </summary>
    public static byte[] Sign(String xmldata, RSACryptoServiceProvider csp)
    {
      if (csp == null)
        return null;

      var hashbyteArray = DoHashAsByteArray(xmldata);

      return csp.SignData(hashbyteArray, CryptoConfig.MapNameToOID("SHA1"));
    }

    /* VERIFYING */
    public static bool Verify(String xmldata, byte[] signature, RSACryptoServiceProvider csp)
    {
      // Recomputes the same SHA-256 digest as Sign, so a signature made from the same text checks
      // out against the matching public key.
      var hashbyteArray = DoHashAsByteArray(xmldata);
      return csp.VerifyData(hashbyteArray, CryptoConfig.MapNameToOID("SHA1"), signature);
    }

    public static void Encrypt(Stream inputStream, Stream outstream, string certThumbprint)
    {
      // "self" selects the certificate that signed the running assembly, and any other value is a
      // thumbprint. Only the certificate's public key is used for encryption.
      var receivedCert = GetCertFromThumbprint(certThumbprint);

      Encrypt(inputStream, outstream, (RSACryptoServiceProvider)receivedCert.PublicKey.Key);

    }

    /// <summary>
    /// When several certificates match, the loop keeps the last one enumerated. When none match, it
    /// logs a fatal message and calls Exit.exit(-5).
    /// </summary>
    public static X509Certificate2 GetCertFromThumbprint(string certThumbprint)
    {
      X509Certificate2 receivedCert = null;

      if (certThumbprint.Equals("self", StringComparison.InvariantCultureIgnoreCase))
      {
        receivedCert = Crypto.GetX509Certificate2FromSignedAssembly();
      }

      else
      {
        var coll = Crypto.FindCerts(certThumbprint);

        if (coll == null)
        {
          Log.Fatal("No cert found by thumbprint {0}", certThumbprint);
          Exit.exit(-5);
        }

        var enumerator = coll.GetEnumerator();
        while (enumerator.MoveNext())
        {
          receivedCert = enumerator.Current;
        }
      }
      return receivedCert;
    }

    /// <summary>
    /// A new AesCryptoServiceProvider supplies a fresh random key and IV on each call. The key is
    /// wrapped with RSA PKCS#1 key exchange. Example: a 2048-bit RSA key gives a 256-byte wrapped
    /// key and a 16-byte IV, so the ciphertext starts at byte 8 + 256 + 16 = 280.
    /// </summary>
    public static void Encrypt(Stream inputStream, Stream outstream, RSACryptoServiceProvider rsaPublicKey)
    {
      using (var cryptoProvider = new AesCryptoServiceProvider())
      {
        cryptoProvider.KeySize = 256;
        cryptoProvider.BlockSize = 128;
        cryptoProvider.Mode = CipherMode.CBC;
        using (var transform = cryptoProvider.CreateEncryptor())
        {
          var keyFormatter = new RSAPKCS1KeyExchangeFormatter(rsaPublicKey);
          var keyEncrypted = keyFormatter.CreateKeyExchange(cryptoProvider.Key, cryptoProvider.GetType());

          byte[] LenK = new byte[4];
          byte[] LenIV = new byte[4];
          int lenK = keyEncrypted.Length;
          // BitConverter writes the lengths in the machine's byte order, and Decrypt reads them
          // back the same way.
          LenK = BitConverter.GetBytes(lenK);
          int lenIV = cryptoProvider.IV.Length;
          LenIV = BitConverter.GetBytes(lenIV);

          // Write the following to the output stream.
          // - length of the key information (4 bytes)
          // - length of the IV information  (4 bytes)
          //   - encrypted key K
          //   - the IV
          // - the encrypted cipher content
          outstream.Write(LenK, 0, 4);
          outstream.Write(LenIV, 0, 4);
          outstream.Write(keyEncrypted, 0, lenK);
          outstream.Write(cryptoProvider.IV, 0, lenIV);

          // Now write the cipher text using
          // a CryptoStream for encrypting.
          using (var cs = new CryptoStream(outstream, transform, CryptoStreamMode.Write))
          {
            // By encrypting a chunk at
            // a time, you can save memory
            // and accommodate large files.
            int count = 0;
            int offset = 0;
            int blockSizeBytes = cryptoProvider.BlockSize / 8;
            byte[] data = new byte[blockSizeBytes];
            int bytesRead = 0;
            do
            {
              // Reads up to 16 bytes per pass and stops when Read returns 0. The final pass writes
              // zero bytes, which the CryptoStream ignores.
              count = inputStream.Read(data, 0, blockSizeBytes);
              offset += count;
              cs.Write(data, 0, count);
              bytesRead += blockSizeBytes;
            }
            while (count > 0);
            inputStream.Close();
            // FlushFinalBlock writes the padded last block. Closing the CryptoStream also closes
            // outstream, and the input stream is closed just before.
            cs.FlushFinalBlock();
            cs.Close();
          }
        }
      }
    }

    public static void Decrypt(Stream inputStream, Stream outputStream, string certThumbprint)
    {
      var receivedCert = GetCertFromThumbprint(certThumbprint);
      Decrypt(inputStream, outputStream, (RSACryptoServiceProvider)receivedCert.PrivateKey);
    }

    /// <summary>
    /// The input must support Seek and Length, because the header fields are read at fixed offsets:
    /// key length at 0, IV length at 4, wrapped key at 8, IV at 8 + lenK.
    /// </summary>
    public static void Decrypt(Stream inputStream, Stream outputStream, RSACryptoServiceProvider rsaPrivateKey)
    {
      using (var cryptoProvider = new AesCryptoServiceProvider())
      {
        // These are the defaults, but they are set explicitly.
        cryptoProvider.KeySize = 256;
        cryptoProvider.BlockSize = 128;
        cryptoProvider.Mode = CipherMode.CBC;

        // These are used when decrypting the cipher text.
        byte[] LenK = new byte[4];
        byte[] LenIV = new byte[4];

        inputStream.Seek(0, SeekOrigin.Begin);
        inputStream.Read(LenK, 0, 3);
        inputStream.Seek(4, SeekOrigin.Begin);
        inputStream.Read(LenIV, 0, 3);
        int lenK = BitConverter.ToInt32(LenK, 0);
        int lenIV = BitConverter.ToInt32(LenIV, 0);

        // Calculate the start of the encrypted content.
        int startC = lenK + lenIV + 8;
        var streamLength = inputStream.Length;

        // Now that we know the lengths, read the encrypted
        // key and the IV from the input stream.
        byte[] KeyEncrypted = new byte[lenK];  // Array sized by contents.
        byte[] IV = new byte[lenIV];

        inputStream.Seek(8, SeekOrigin.Begin);
        inputStream.Read(KeyEncrypted, 0, lenK);
        inputStream.Seek(8 + lenK, SeekOrigin.Begin);
        inputStream.Read(IV, 0, lenIV);

        // Decrypt the key.
        var KeyDecrypted = rsaPrivateKey.Decrypt(KeyEncrypted, false);

        // Decrypt this cipher message

        using (var transform = cryptoProvider.CreateDecryptor(KeyDecrypted, IV))
        {

          // Read the encrypted cipher bytes from the content stream
          // and write the decrypted cipher content
          // into the content (output) stream.
          int cnt = 0;
          int offset = 0;
          int blockSizeBytes = cryptoProvider.BlockSize / 8;
          byte[] data = new byte[blockSizeBytes];

          // From startC to the end of the stream, 16-byte chunks pass through the decryptor.
          // FlushFinalBlock removes the padding, and both the CryptoStream and the output stream
          // are closed when it is done.
          inputStream.Seek(startC, SeekOrigin.Begin);
          // To perform the decryption, a crypto stream is
          // wrapped around the output (content) stream.
          using (var cs = new CryptoStream(outputStream, transform, CryptoStreamMode.Write))
          {

            do
            {
              cnt = inputStream.Read(data, 0, blockSizeBytes);
              offset += cnt;
              cs.Write(data, 0, cnt);
            }
            while (cnt > 0);
            cs.FlushFinalBlock();
            cs.Close();
          }
          outputStream.Close();
        }
      }
    }

    /// <summary>
    /// Uses the entry assembly unless one is given, and uses the calling assembly when there is no
    /// entry assembly. It returns the signer certificate of the last module that has one, or null
    /// when no module is signed.
    /// </summary>
    public static X509Certificate2 GetX509Certificate2FromSignedAssembly(Assembly assembly = null)
    {
      try
      {
        if (assembly == null)
          assembly = Assembly.GetEntryAssembly();
      }
      catch (Exception ex)
      {
        Log.Error("No entryassembly", ex);
      }

      if (assembly == null)
        assembly = Assembly.GetCallingAssembly();

      X509Certificate2 certificate = null;
      foreach (Module module in assembly.GetModules())
      {
        Log.Debug(module.ToString());
        X509Certificate origCert = module.GetSignerCertificate();
        if (origCert != null)
        {
          certificate = new X509Certificate2(origCert);
        }
      }
      return certificate;
    }
  }
}
