using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Text;

namespace FileScanLib
{
    public class FileScanLib : IDisposable
    {
        private const int BufferSize = 1024 * 64; // 64kB
        
        private Object thisLock = new Object();
        private StreamWriter sw;
        private StreamWriter er;
        private string fn;
        private bool consoleActive;

        
        private const string tab = "\t";
        private string ignore_windir = Environment.ExpandEnvironmentVariables("%WINDIR%");
        private const string ignore_recylebin = @"$Recycle.Bin";
        private const string ignore_svi = @"System Volume Information";
        private const string ignore_temp = @"Temp";

        public FileScanLib(string outputfile, bool ConsoleOutputActive = true)
        {
            consoleActive = ConsoleOutputActive;
            fn = outputfile;
        }
        
        public void Scan(bool append = false, params char[] drives)
        {
            sw = new StreamWriter(fn, append, Encoding.UTF8, BufferSize);
            // The error log sits next to the output file, named output + ".err.txt".
            er = new StreamWriter(fn + ".err.txt", append, Encoding.UTF8, BufferSize);

            // check how fast the update is
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            // process all drives
            Parallel.ForEach(drives, (drive) =>
            {
                string path = drive + ":\\";
                ApplyAllFiles(path, ProcessFile);
            });


            // Parallel.ForEach returns only after every drive is finished, so this is the total
            // run time.
            stopWatch.Stop();
            TimeSpan ts = stopWatch.Elapsed;
            // The last field holds hundredths of a second, so 1,234 ms gives "00:00:01.23". Days
            // are not shown, so a run of 25 hours prints as "01".
            string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);

            // do some clean-up
            sw.Flush();
            sw.Close();
            sw.Dispose();

            if(consoleActive)
                Console.WriteLine("Finished. Elapsed time: " + elapsedTime);

            er.WriteLine("# RunTime " + elapsedTime);
            er.Flush();
            er.Close();
            er.Dispose();

        }

        private void ProcessFile(string path)
        {

            FileInfo fi = new FileInfo(path);

            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(path);
            
            string line = trim(fi.Name) + tab;
            line += fi.Length + tab;
            line += trim(fvi.FileVersion) + tab;
            line += trim(fvi.CompanyName) + tab;
            line += trim(fvi.ProductName) + tab;
            line += trim(fvi.ProductVersion) + tab;
            line += trim(fvi.Language) + tab;
            line += trim(fvi.FileDescription) + tab;
            line += trim(Path.GetDirectoryName(fi.FullName))+ @"\";

            // Eight tab separators make nine fields. trim() removes tabs from every text field, so
            // any other count means the line would break the column layout. Such lines go to the
            // error log instead.
            if (line.Split(new char[] { '\t' }).Count() != 9)
            {
                // Files are processed in parallel across drives and within folders, so every write
                // to the shared writers happens under thisLock.
                lock (thisLock)
                {
                    er.WriteLine(@"WRONG_FIELD_COUNT in path ""{0}""", path);
                    er.WriteLine("Resulting line would have been: {0}", line);
                }
            }
            else
            {
                lock (thisLock)
                    sw.WriteLine(line);
            }
        }

        private string trim(string p)
        {
            if (p == null)
                return "";

            // Tabs and line breaks become spaces so each file stays on one line with its columns
            // in place.
            char[] remove = new char[] { '\n', '\r', '\t' };

            foreach (var item in remove)
            {
                p = p.Replace(item, ' ');
            }

            return p;
        }

        private void ApplyAllFiles(string folder, Action<string> fileAction)
        {
            try
            {
                // Linked directories are skipped before they are enumerated, so a junction cannot
                // lead the walk back into a folder it has already visited.
                FileAttributes attr = File.GetAttributes(folder);
                // handle symbolic links
                if (((attr & FileAttributes.Directory) == FileAttributes.Directory)
                    && ((attr & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint))
                {
                    lock (thisLock)
                        er.WriteLine(folder + " ReparsePoint skipped");
                    return;
                }

                // process every single .exe file
                // A file that cannot be read is logged and skipped, so the folder's other files and
                // its subfolders are still scanned.
                Parallel.ForEach(Directory.GetFiles(folder, "*.exe"), (@file) =>
                {
                    try
                    {
                        fileAction(@file);
                    }
                    catch (Exception)
                    {
                        lock (thisLock)
                            er.WriteLine(@file);
                    }
                });

                // get and process sub-folders
                string[] folders = Directory.GetDirectories(folder);
                foreach (var inner in folders)
                {
                    // This inner try lets one unreadable subfolder be logged and skipped without
                    // stopping its siblings. The outer catch logs only the folder whose own
                    // listing failed.
                    try
                    {
                        // The EndsWith checks match any folder path ending in these names, for
                        // example "C:\MyTemp". The WINDIR check skips everything beneath the
                        // Windows folder.
                        if (
                            // ignore special folders
                            inner.EndsWith(ignore_recylebin, StringComparison.CurrentCultureIgnoreCase) ||
                            inner.EndsWith(ignore_svi, StringComparison.CurrentCultureIgnoreCase) ||
                            inner.EndsWith(ignore_temp, StringComparison.CurrentCultureIgnoreCase) ||
                            inner.StartsWith(ignore_windir, StringComparison.CurrentCultureIgnoreCase)
                            )
                        {
                            lock (thisLock)
                                er.WriteLine(@"Ignored path: ""{0}""", inner);

                            continue;
                        }

                        ApplyAllFiles(inner, fileAction);
                    }
                    catch (Exception ex)
                    {
                        if (consoleActive)
                        {
                            Console.WriteLine(ex);
                        }

                        lock (thisLock)
                            er.WriteLine(inner);
                    }
                }
            }
            catch (Exception ex)
            {
                if (consoleActive)
                {
                    Console.WriteLine(ex);
                }

                lock (thisLock)
                    er.WriteLine(folder);
            }
        }

        #region IDisposable Support
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (sw != null)
                    sw.Close();
                if (er != null)
                    er.Close();
            }
        }
        #endregion
        #region IDisposable Support
        // Dieser Code wird hinzugefügt, um das Dispose-Muster richtig zu implementieren.
        public void Dispose()
        {
            // Ändern Sie diesen Code nicht. Fügen Sie Bereinigungscode in Dispose(bool disposing) weiter oben ein.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
