using System.Threading;
using System.IO;

namespace Tools
{
    public class NetworkShare
    {
        /// <summary>
        /// Check if given file path is accessible
        /// </summary>
        /// <param name="path"></param>
        public static int pathExists(string path, int timeout = 5*1000)
        {
            // Returns 1 if found, 0 if not, -1 if the check outlasts timeout milliseconds.
            int exists = 1;
            // The check runs on a separate thread so a hung share cannot block the caller past the
            // timeout.
            Thread t = new Thread(() => {exists = File.Exists(path) ? 1 : 0;});
            t.Start();
            if(!t.Join(timeout)) {
                exists = -1;
                t.Abort();
            }
            return exists;
        }

        /// <summary>
        /// Check if given Directory is accessible
        /// </summary>
        /// <param name="path"></param>
        public static int pathExists(DirectoryInfo path, int timeout = 5*1000)
        {
            // Same 1/0/-1 result as the file overload.
            int exists = 1;
            Thread t = new Thread(() => {exists = path.Exists ? 1 : 0;});
            t.Start();
            if(!t.Join(timeout)) {
                exists = -1;
                t.Abort();
            }
            return exists;
        }
    }
}
