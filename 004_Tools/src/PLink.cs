using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Log;

namespace Tools
{
    public class PLink
    {
        private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);

        private string pwd;
        private string host;
        private bool batch = true;
        public PLink(string pwd, string host, bool useBatchMode = true)
        {
            this.pwd = pwd;
            this.host = host;
            this.batch = useBatchMode;
        }

        public string getInfo(string cmd)
        {
            Log.Debug("PLink GetInfo {0}", cmd);
            stringBuilder = new StringBuilder();
            try
            {
                Process p = new Process();
				ProcessStartInfo info = new ProcessStartInfo();

                info.CreateNoWindow = false;
                info.WorkingDirectory = PathTools.getExecutionPath().TrimEnd('\\');
                info.WindowStyle = ProcessWindowStyle.Normal;

                info.FileName = "plink.exe";
                info.UseShellExecute = false;
                if(batch) {
                    info.Arguments = string.Format("-ssh -batch -pw {0} {1} {2}", pwd, host, cmd);
                    info.RedirectStandardOutput = true;
                    info.RedirectStandardInput = true;
                    info.RedirectStandardError = true;
                } else {
                    info.UseShellExecute = true;
                    info.Arguments = string.Format("-ssh -pw {0} {1} {2}", pwd, host, cmd);
                }

                p.StartInfo = info;
                Log.Debug("Start {0} in Path {1} or environmentpath", info.FileName, info.WorkingDirectory);
                p.OutputDataReceived += new DataReceivedEventHandler(p_OutputDataReceived);
                p.Start();
                if(batch) {   
                    p.BeginOutputReadLine();
                }
                p.WaitForExit();
                Log.Debug("ExitCode: {0}", p.ExitCode);
                if(p.ExitCode!=0) {
                    return null;
                } else { 
                    return stringBuilder.ToString();
                }
            }
            catch(Exception ex)
            {
                // Log our error
                Log.Error("Error on PLink execution: {0}", ex);
            }
            return null;
        }

        private void p_OutputDataReceived(object sender, DataReceivedEventArgs e) { 
            if(e!=null && e.Data != null && stringBuilder !=null) {
                stringBuilder.Append(e.Data);
                stringBuilder.Append("\r\n");
            }
        }

        private StringBuilder stringBuilder;
    }
}
