/*
 * Runs two external programs and waits for each to exit. StartCPL24ScriptInventory launches the
 * inventory executable through the shell with the "runas" verb, which requests elevation, and
 * returns its exit code. StartCPL24ScriptInventoryVIAPsExec starts PsExec from PS\PSTools to run a
 * given file on a named remote computer, forwarding its output and error lines to the log.
 * Exceptions are logged, not thrown.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Tools
{
    public class Exec
    {
        private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);
        
        public static readonly string CPL24ScriptInventory = "CPL24ScriptInventory.exe";

        public static int StartCPL24ScriptInventory()
        {
            Log.Debug("StartCPL24ScriptInventory");
            try
            {
                using Process myProcess = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.CreateNoWindow = false;
                // The trailing backslash is trimmed from the working directory. With shell
                // execution the bare file name is then looked up there or on the PATH.
                startInfo.WorkingDirectory = PathTools.getExecutionPath().TrimEnd('\\');
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.FileName = CPL24ScriptInventory;
                // Shell execution is required for the "runas" verb, and it also means the output
                // cannot be redirected.
                startInfo.UseShellExecute = true;
                startInfo.Verb = "runas";
                myProcess.StartInfo = startInfo;
                Log.Debug("Start {0} in Path {1} or environmentpath", startInfo.FileName, startInfo.WorkingDirectory);
                myProcess.Start();
                myProcess.WaitForExit();
                Log.Debug("ExitCode: {0}", myProcess.ExitCode);


                return myProcess.ExitCode;
            }
            catch (Exception e)
            {
                Log.Error("Error on CPL24ScriptInventory execution: {0}", e);
            }


            // -20000 is returned only when starting the process or waiting for it threw.
            return -20000;
        }

        public static void StartCPL24ScriptInventoryVIAPsExec(string filename, string computername)
        {
            Log.Debug("StartCPL24ScriptInventoryVIAPsExec: {0}, {1}", computername, filename);
            try
            {
                // The computer name may hold only letters, digits, dot, underscore and hyphen. The
                // file name may not contain a double quote because it is placed inside a quoted
                // argument. If either check fails, nothing is started.
                if (computername == null || !Regex.IsMatch(computername, @"^[A-Za-z0-9._-]+$") || (filename != null && filename.IndexOf('"') >= 0))
                {
                    Log.Error("Invalid computer name or file name: {0}, {1}", computername, filename);
                    return;
                }

                using Process myProcess = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.CreateNoWindow = true;
                // The working directory and PsExec itself both sit under PS\PSTools of the
                // execution path, so the "..\..\" prefix in the arguments points the file name
                // back to the execution path.
                startInfo.WorkingDirectory = PathTools.getExecutionPath("\\PS\\PSTools\\").TrimEnd('\\');
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.FileName = PathTools.getExecutionPath("\\PS\\PSTools\\PsExec.exe");

                // Optional scanparams from the configuration are appended after the target
                // computer.
                string scanparams = AppConfig.getStringValue("scanparams");
                if (!String.IsNullOrWhiteSpace(scanparams))
                {
                    startInfo.Arguments = String.Format("/accepteula -d -s -c -v \"..\\..\\{0}\" \\\\{1} {2}", filename, computername, scanparams);
                }
                else
                {
                    startInfo.Arguments = String.Format("/accepteula -d -s -c -v \"..\\..\\{0}\" \\\\{1}", filename, computername);
                }


                // Redirecting output requires UseShellExecute to be false. BeginOutputReadLine and
                // BeginErrorReadLine must follow Start, and each line then arrives in the handlers
                // below.
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardError = true;
                startInfo.RedirectStandardOutput = true;


                myProcess.StartInfo = startInfo;

                myProcess.OutputDataReceived += p_OutputDataReceived;
                myProcess.ErrorDataReceived += p_ErrorDataReceived;

                Log.Debug("Start {0} in Path {1} with args: {2}", startInfo.FileName, startInfo.WorkingDirectory, startInfo.Arguments);
                myProcess.Start();
                myProcess.BeginOutputReadLine();
                myProcess.BeginErrorReadLine();

                myProcess.WaitForExit();
                Log.Debug("ExitCode: {0}", myProcess.ExitCode);
            }
            catch (Exception e)
            {
                Log.Error("Error on CPL24ScriptInventory execution: {0}", e);
            }
        }

        /// <summary>
        /// Lines that PsExec writes to standard error are logged at Info, one level above standard
        /// output at Debug.
        /// </summary>
        private static void p_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e != null && e.Data != null)
            {
                Log.Info("{0}", e.Data);
            }
        }

        private static void p_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e != null && e.Data != null)
            {
                Log.Debug("{0}", e.Data);
            }
        }
    }
}
