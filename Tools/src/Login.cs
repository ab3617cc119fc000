/*
 * Loads login data from a text file, or from text passed in directly, decrypting each line with
 * AES.AESDecrypt. Line one is the password, line two the client id, and an optional line three the
 * target. Failures are logged and leave fields null, which NullFieldsInInstance reports.
 */
using System;
using System.Reflection;

namespace Tools
{
    public class Login
    {
        private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);

        private string password;
        private string klientID;
        private string target;

        public string Password
        {
            get
            {
                return password;
            }
        }
        public string KlientID
        {
            get
            {
                return klientID;
            }
        }
        public string Target
        {
            get
            {
                return target;
            }
        }

        public Login(string filename = null,bool isFileContent = false)
        {
            if (filename == null)
            {
                filename = PathTools.getExecutionPath() + @"\login.dat";
            }

            string[] lines;
            if (isFileContent)
            {
                // With isFileContent set, the parameter is the content itself. CRLF and CR end
                // lines, but a bare LF does not split.
                lines = filename.Replace("\r\n", "\r").Split(new char[] { '\r' });
            }
            else
            {
                try
                {
                    lines = System.IO.File.ReadAllLines(filename);
                }
                catch (System.IO.FileNotFoundException)
                {
                    lines = null;
                    Log.Error("Can't load {0}", filename);
                }
                catch (Exception e)
                {
                    lines = null;
                    Log.Error("Error: {0}", e);
                }
            }

            try
            {
                // Fewer than two lines leave every field null. A decryption failure keeps fields
                // already set, so a bad client id line still leaves the password filled.
                if (lines != null && lines.Length > 1)
                {
                    this.password = AES.AESDecrypt(lines[0]);
                    this.klientID = AES.AESDecrypt(lines[1]);
                    if (lines.Length > 2)
                    {
                        this.target = AES.AESDecrypt(lines[2]);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Error: {0}", e);
            }
        }

        public string getPassword()
        {
            return Password;
        }

        public string getKlientID()
        {
            return KlientID;
        }

        public string getTarget()
        {
            return Target;
        }

        /// <summary>
        /// True when any field is null, which includes content with only two lines, since the
        /// target then stays null.
        /// </summary>
        public bool NullFieldsInInstance()
        {
            return (this.getPassword() == null || this.getKlientID() == null || this.getTarget() == null);
        }
    }
}
