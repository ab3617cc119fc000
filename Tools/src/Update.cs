/*
 * Periodically downloads the files named in an update list in the application directory. Each
 * non-comment line reads savepath|updatepath, and every [@name] token in either part is replaced
 * by that file's contents with line breaks removed. Download.DownloadFile then fetches updatepath
 * into savepath under the application directory. Start arms the timer only when the list file
 * exists; the first tick comes after 500 ms, and later ticks use the constructor's interval in
 * seconds (one week by default). The static inUse flag skips a tick while a run is in progress,
 * and WaitForFinish stops the timer and polls that flag.
 */
using System;
using System.IO;
using System.Net.Cache;
using System.Text.RegularExpressions;
using System.Timers;
using System.Threading;
using System.Reflection;
using Log;
using Tools;

namespace Tools
{
    public class Update : IDisposable
    {
        private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);
        private static volatile bool inUse = false;
		public static void UpdateFromUpdateDat(string filename) {
			try {
				string[] updateContent = File.ReadAllLines(PathTools.getExecutionPath() + "\\" + filename);
				foreach(string Line in updateContent) 
				{
					if(!string.IsNullOrEmpty(Line) && !String.IsNullOrWhiteSpace(Line) && !Line.StartsWith("#") && Line.Contains("|")) 
					{
						var updateInfo = Line.Split('|');
						// A line with more than one '|' splits into more parts and is skipped; for
						// example, "a|b|c" is ignored.
						if(updateInfo.Length == 2) 
						{
							string savepath = updateInfo[0];
							string updatepath = updateInfo[1];
							MatchEvaluator fileLookup = FileLookUp;
							// Errors are caught per line, so one failed download is logged and the
							// remaining lines still run.
							try {
								// Matches "[@" up to the nearest "]"; for example,
								// "dir/[@ver.txt]/app.zip" with ver.txt holding "2\r\n" becomes
								// "dir/2/app.zip".
								savepath = Regex.Replace(savepath, @"[[][@].+?[]]", fileLookup, RegexOptions.IgnoreCase);
								updatepath = Regex.Replace(updatepath, @"[[][@].+?[]]", fileLookup, RegexOptions.IgnoreCase);
								Log.Info("Download {0} from {1}", savepath, updatepath);
								Download.DownloadFile(updatepath, PathTools.getExecutionPath(savepath), RequestCacheLevel.Default, false);


							} catch (Exception ex) {
								Log.Error("Error: {0}", ex);
							}

						}
					}

				}
			}   catch(Exception ex)
			{
				Log.Error("Error {0}", ex);
			}
		}		
		
		private System.Timers.Timer updatetimer = new System.Timers.Timer();
        double serviceInterval;
        string filename;
		public Update(double interval = 3600 * 24 * 7, string updateFile = "Update.dat")
		{
            this.filename = updateFile;
            // Seconds become milliseconds: the default 604800 s gives 604800000 ms.
            this.serviceInterval = interval * 1000;
            updatetimer.Interval = 500;
			updatetimer.Elapsed += Update_Timer_Elapsed;
			updatetimer.AutoReset = true;
		}

		void Update_Timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// inUse is static, so a run in any Update instance makes every other instance skip its
			// tick.
			if(!inUse) 
			{
				try {
				// The short first interval is replaced by the real one on the first tick, so later
				// runs follow serviceInterval.
				updatetimer.Interval = serviceInterval;
				inUse = true;
				Log.Debug("Run Update job");
				UpdateFromUpdateDat(filename);
				} finally {
					inUse = false;
				}
			} else {
				Log.Debug("inUse");
			}
		}
		
		public void Start()
		{
			// A missing list file leaves the timer off, and the Enabled check keeps a second Start
			// from doing anything.
			if(File.Exists(PathTools.getExecutionPath(filename)) && !updatetimer.Enabled)
			{
				Log.Debug("Start Update Timer");
				updatetimer.Start();
			}
		}
		
		public void Stop()
		{
			Log.Debug("Stop Update timer");
			if(updatetimer.Enabled)
			{
				updatetimer.Stop();
			}
		}

        public bool WaitForFinish(int timeout = -1) {
            Stop();
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            while(inUse && (timeout < 0 || DateTime.Now < end)) {
                System.Threading.Thread.Sleep(10);
            }
            // True means a run was still in progress when the timeout ran out.
            return inUse;
        }

        protected virtual void Dispose(bool disposing) {
            updatetimer.Dispose();
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Finds the specified file and replaces the placeholder with its contents
        private static string FileLookUp(Match match)
        {

            if (match.Success)
            {
				// "[@" and "]" are stripped to get a file name under the application directory; a
				// read error throws, and UpdateFromUpdateDat catches it for that line.
				return File.ReadAllText(PathTools.getExecutionPath(match.Value.Replace("[@","").Replace("]",""))).Replace("\n","").Replace("\r","");
            }

            return null;
        }
	}
}
