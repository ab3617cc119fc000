/*
 * Runs a command on a remote host over ssh through plink.exe and returns what it prints on
 * standard output. getInfo writes the password to a temporary file passed with -pwfile and starts
 * plink in the executable's folder. In batch mode output is redirected, so p_OutputDataReceived
 * appends each line plus CRLF to the stringBuilder field, and stderr lines go to the info log. The
 * result is null on a non-zero exit code or on any exception, and the temporary file is deleted on
 * every path. The buffer is an instance field replaced at the start of each call.
 */
using System;
using System.Diagnostics;
using System.IO;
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
            // The password reaches plink in a file of this user's, not on its command line, which
            // every local user can read.
            string pwfile = Path.GetTempFileName();
            try
            {
                File.WriteAllText(pwfile, pwd);
                using Process p = new Process();
				ProcessStartInfo info = new ProcessStartInfo();

                info.CreateNoWindow = false;
                info.WorkingDirectory = PathTools.getExecutionPath().TrimEnd('\\');
                info.WindowStyle = ProcessWindowStyle.Normal;

                info.FileName = "plink.exe";
                info.UseShellExecute = false;
                if(batch) {
                    // Host and cmd follow the options unquoted, so plink treats everything after
                    // the host as the remote command.
                    info.Arguments = string.Format("-ssh -batch -pwfile \"{0}\" {1} {2}", pwfile, host, cmd);
                    info.RedirectStandardOutput = true;
                    info.RedirectStandardInput = true;
                    info.RedirectStandardError = true;
                } else {
                    // Nothing is redirected here and the handlers never fire, so an exit code of 0
                    // returns an empty string.
                    info.UseShellExecute = true;
                    info.Arguments = string.Format("-ssh -pwfile \"{0}\" {1} {2}", pwfile, host, cmd);
                }

                p.StartInfo = info;
                Log.Debug("Start {0} in Path {1} or environmentpath", info.FileName, info.WorkingDirectory);
                p.OutputDataReceived += new DataReceivedEventHandler(p_OutputDataReceived);
                p.ErrorDataReceived += new DataReceivedEventHandler(p_ErrorDataReceived);
                p.Start();
                if(batch) {   
                    p.BeginOutputReadLine();
                    // stderr is drained too, or a child that fills its pipe blocks for ever.
                    p.BeginErrorReadLine();
                }
                // The parameterless WaitForExit also waits for the asynchronous reads to reach end
                // of stream, so stringBuilder is complete when it is read below.
                p.WaitForExit();
                Log.Debug("ExitCode: {0}", p.ExitCode);
                if(p.ExitCode!=0) {
                    // A failing remote command and an exception both end in null; the caller
                    // cannot tell them apart, only the log can.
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
            finally
            {
                File.Delete(pwfile);
            }
            return null;
        }

        private void p_OutputDataReceived(object sender, DataReceivedEventArgs e) { 
            if(e!=null && e.Data != null && stringBuilder !=null) {
                stringBuilder.Append(e.Data);
                stringBuilder.Append("\r\n");
            }
        }

        private void p_ErrorDataReceived(object sender, DataReceivedEventArgs e) {
            if(e!=null && e.Data != null) {
                Log.Info("{0}", e.Data);
            }
        }

        private StringBuilder stringBuilder;
    }
}
