/*
 * Wraps HttpClient for simple HTTP fetches and posts, with each call creating and disposing its
 * own client. DownloadFile blocks until the body arrives and writes it to disk. The async helpers
 * return the response as a stream or as text. PostString and PostNamedValueCollection build the
 * request content and share Post. Download failures are logged at Debug when silent is set and at
 * Error otherwise, and are reported as false or null. Post lets exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Cache;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace Tools
{
    public class Download
    {
        private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);

        public static bool DownloadFile(string adress, string file, RequestCacheLevel CacheLevel = RequestCacheLevel.Default, bool silent = false)
        {
            // new Uri runs outside any try, so a malformed address throws to the caller instead of
            // returning false.
            return DownloadFile(new Uri(adress), file, CacheLevel, silent);
        }

        public static bool DownloadFile(Uri adress, string file, RequestCacheLevel CacheLevel = RequestCacheLevel.Default, bool silent = false)
        {
            bool success = false;

            using (var client = new HttpClient())
            {
                try
                {

                    var task = client.GetByteArrayAsync(adress);
                    task.Wait();
                    if (task.IsCanceled || task.IsFaulted)
                    {
                        return false;
                    }

                    byte[] data = task.Result;

                    // An empty body returns false and leaves any existing file untouched.
                    if (data.Length > 0)
                    {
                        string basepath = Path.GetDirectoryName(file);
                        // A bare file name has no directory part, so no directory is created and
                        // the file is written relative to the current directory.
                        if (!String.IsNullOrEmpty(basepath) && !Directory.Exists(basepath))
                        {
                            Directory.CreateDirectory(basepath);
                        }

                        // FileMode.Create truncates an existing file, so a successful download
                        // replaces it.
                        using (FileStream stream = new FileStream(file, FileMode.Create))
                        {
                            stream.Write(data, 0, data.Length);
                        }

                        success = true;
                    }
                }
                catch (Exception e)
                {
                    if (silent)
                        Log.Debug("Error on file download:", e);
                    else
                        Log.Error("Error on file download:", e);

                    return false;
                }
            }

            return success;
        }

        public async static Task<Stream> DownloadStreamAsync(Uri adress, RequestCacheLevel CacheLevel = RequestCacheLevel.Default, bool silent = false)
        {
            using (var httpClient = new HttpClient())
            {
                try
                {
                    // GetStreamAsync raises an exception for a non-success status, so that case
                    // also ends in the catch and returns null.
                    return (await httpClient.GetStreamAsync(adress));

                }
                catch (Exception e)
                {
                    if (silent)
                        Log.Debug("Error on file download:", e);
                    else
                        Log.Error("Error on file download:", e);

                    return null;
                }
            }
        }

        public async static Task<string> DownloadStringAsync(Uri adress, RequestCacheLevel CacheLevel = RequestCacheLevel.Default, bool silent = false)
        {
            using (var httpClient = new HttpClient())
            {
                try
                {
                    // As above, a non-success status throws inside GetStringAsync and the method
                    // returns null.
                    return (await httpClient.GetStringAsync(adress));

                }
                catch (Exception e)
                {
                    if (silent)
                        Log.Debug("Error on file download:", e);
                    else
                        Log.Error("Error on file download:", e);

                    return null;
                }
            }
        }

        public async static Task<string> DownloadString2Async(Uri adress, RequestCacheLevel CacheLevel = RequestCacheLevel.Default, bool silent = false, List<KeyValuePair<string, string>> header = null, Encoding encoding = null)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    if (header == null)
                    {
                        // In this async method the calling assembly would be the runtime's own, so the
                        // application is named.
                        var app = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                        var useragent = String.Format("{1}/{0}", app.GetName().Version.ToString(), app.GetName().Name);

                        client.DefaultRequestHeaders.Add("User-Agent", useragent);
                    }
                    else
                    {
                        foreach (var item in header)
                        {
                            client.DefaultRequestHeaders.Add(item.Key, item.Value);
                        }
                    }

                    // GetAsync does not check the status code, so the body of an error response is
                    // decoded and returned like any other.
                    var clientresponse = client.GetAsync(adress);
                    clientresponse.Wait();

                    var byteResult = await clientresponse.Result.Content.ReadAsByteArrayAsync();

                    // Encoding.Default depends on the runtime: the system ANSI code page on .NET
                    // Framework, UTF-8 on .NET Core.
                    return (encoding ?? Encoding.Default).GetString(byteResult);
                }
            }
            catch (Exception e)
            {
                if (silent)
                    Log.Debug("Error on file download:", e);
                else
                    Log.Error("Error on file download:", e);

                return null;
            }
        }

        public static string PostString(Uri uri, string content, List<KeyValuePair<string, string>> header = null, System.Text.Encoding encoding = null, string mime = null)
        {
            // The text is sent as UTF-8 with type text/plain unless encoding or mime is given.
            return Post(uri, new StringContent(content, encoding ?? System.Text.Encoding.UTF8, mime ?? "text/plain"), header, encoding, mime);
        }

        public static string PostNamedValueCollection(Uri uri, Dictionary<string, string> content, List<KeyValuePair<string, string>> header = null, System.Text.Encoding encoding = null, string mime = null)
        {
            // The dictionary entries are sent form-url-encoded.
            return Post(uri, new FormUrlEncodedContent(content), header, encoding, mime);

        }

        /// <summary>
        /// Sends content with POST and returns the response body as text, whatever the status code.
        /// There is no try, so failures surface from Wait as an AggregateException at the caller.
        /// </summary>
        private static string Post(Uri uri, HttpContent content, List<KeyValuePair<string, string>> header = null, System.Text.Encoding encoding = null, string mime = null)
        {
            using (var client = new HttpClient())
            {
                if (header == null)
                {
                    // With no header list, the User-Agent is Name/Version of the assembly that
                    // GetCallingAssembly returns.
                    var useragent = String.Format("{1}/{0}", Assembly.GetCallingAssembly().GetName().Version.ToString(), Assembly.GetCallingAssembly().GetName().Name);

                    client.DefaultRequestHeaders.Add("User-Agent", useragent);
                }
                else
                {
                    foreach (var item in header)
                    {
                        client.DefaultRequestHeaders.Add(item.Key, item.Value);
                    }
                }

                var clientresponse = client.PostAsync(uri, content);
                clientresponse.Wait();

                var stringResult = clientresponse.Result.Content.ReadAsStringAsync();
                stringResult.Wait();

                return stringResult.Result;
            }
        }
    }
}
