/*
 * Stores key/value pairs encrypted for the current Windows user. Protect serializes a KeyValuePair
 * array with BinaryFormatter and encrypts the bytes through DPAPI, using the instance's entropy.
 * Unprotect decrypts the bytes and deserializes them into a Dictionary. The file overloads only
 * read or write the bytes around the byte-array overloads. Data can be read back only by the same
 * user account with the same entropy bytes that wrote it. Every failure is logged and returned as
 * null, or the write is skipped; the caller never gets an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;

namespace Tools
{
    public class DataProtection<K, V>
    {
        /// <summary>
        /// Extra entropy mixed into DPAPI. It must be identical for Protect and Unprotect, or
        /// decryption fails and Unprotect returns null.
        /// </summary>
        private readonly byte[] entropy;
        private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);

        private static byte[] DEFAULT_ENTROPY = new byte[]
        {
            1, 2, 3, 4, 5, 6, 7, 8, 9, 10
        };

        public DataProtection()
        {
            this.entropy = DEFAULT_ENTROPY;
        }

        public DataProtection(byte[] Entropy)
        {
            this.entropy = Entropy;
        }

        public void Protect(string filename, params KeyValuePair<K, V>[] kvp)
        {
            try
            {
                var protecteddata = Protect(kvp);

                // If the inner Protect failed, it returned null. WriteAllBytes then throws, the
                // catch below logs it, and no file is written.
                File.WriteAllBytes(
                    filename,
                    protecteddata);
            }
            catch (Exception e)
            {
                Log.Error("Failed to write protected file", e);
            }
        }

        public byte[] Protect(params KeyValuePair<K, V>[] kvp)
        {
            try
            {
                IFormatter formatter = new BinaryFormatter();
                using (MemoryStream stream = new MemoryStream())
                {
                    formatter.Serialize(stream, kvp);

                    return ProtectedData.Protect(
                    stream.ToArray(),
                    this.entropy,
                    DataProtectionScope.CurrentUser
                );
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to protect data", e);
                return null;
            }
        }

        public Dictionary<K, V> Unprotect(string filename)
        {
            try
            {
                return Unprotect(File.ReadAllBytes(
                    filename));
            }
            catch (FileNotFoundException)
            {
                // A missing file is logged as a warning rather than an error; other read failures
                // fall to the general catch.
                Log.Warn("File {0} not found.", filename);
                return null;
            } 
            catch (Exception e)
            {
                Log.Error("Failed to unprotect file", e);
                return null;
            }
        }

        public Dictionary<K, V> Unprotect(byte[] data)
        {
            try
            {
                byte[] decryptedData = ProtectedData.Unprotect(
                    data,
                    this.entropy,
                    DataProtectionScope.CurrentUser);

                return Deserialize(decryptedData);
            }
            catch (Exception e)
            {
                Log.Error("Failed to unprotect data", e);
                return null;
            }
        }

        private Dictionary<K, V> Deserialize(byte[] unprotecteddata)
        {
            try
            {
                IFormatter formatter = new BinaryFormatter();
                Stream stream = new MemoryStream(unprotecteddata);

                // The cast assumes the payload was written by Protect with the same K and V; any
                // other type throws and yields null.
                KeyValuePair<K, V>[] kvp = (KeyValuePair<K, V>[])formatter.Deserialize(stream);

                Dictionary<K, V> result = new Dictionary<K, V>();

                foreach (KeyValuePair<K, V> item in kvp)
                {
                    // Pairs with a null key are dropped, since Dictionary rejects null keys. A
                    // duplicate key makes Add throw, so the whole result becomes null rather than
                    // a partial dictionary.
                    if (item.Key != null)
                    {
                        result.Add(item.Key, item.Value);
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                Log.Error("Failed to deserialize", e);
                return null;
            }
        }

    }
}
