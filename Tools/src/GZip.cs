/*
 * Compresses data to GZip format and decompresses it, working on byte arrays. Strings are encoded
 * as UTF-8 before zipping and decoded as UTF-8 after unzipping.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Tools
{
    public class GZip
    {
        public static void CopyTo(Stream src, Stream dest)
        {
            byte[] bytes = new byte[4096];

            int cnt;

            // Read returning 0 marks the end of the source; only the count actually read is
            // written, so a short last block is copied exactly.
            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }

        public static byte[] Zip(string stringData)
        {
            return Zip(Encoding.UTF8.GetBytes(stringData));
        }

        public static byte[] Zip(byte[] bytedata)
        {

            using (var msi = new MemoryStream(bytedata))
                using (var mso = new MemoryStream())
            {
                // The GZipStream must be disposed before ToArray so its final block and footer are
                // written. MemoryStream.ToArray still works after the GZip stream has closed it.
                using (var gs = new GZipStream(mso, CompressionMode.Compress))
                {
                    CopyTo(msi, gs);
                }

                return mso.ToArray();
            }
        }

        public static string Unzip(byte[] bytes)
        {
            using (var msi = new MemoryStream(bytes))
                using (var mso = new MemoryStream())
            {
                using (var gs = new GZipStream(msi, CompressionMode.Decompress))
                {
                    CopyTo(gs, mso);
                }

                return Encoding.UTF8.GetString(mso.ToArray());
            }
        }

        /// <summary>
        /// Reads the whole file and returns its GZip-compressed bytes; a missing file throws to the
        /// caller.
        /// </summary>
        public static byte[] GetZippedBytesFromFile(string pFilePath)
        {
            byte[] result = null;
            using (MemoryStream ms = new MemoryStream())
            {
                using (FileStream fs = new FileStream(pFilePath, FileMode.Open, FileAccess.Read))
                {
                    using (GZipStream Compress = new GZipStream(ms, CompressionMode.Compress))
                    { 
                        fs.CopyTo(Compress);
                        
                    }
                    result =  ms.ToArray();
                    
                }
            }
            return result;
        }

    }
}
