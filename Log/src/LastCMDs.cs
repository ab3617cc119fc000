using System.Collections.Generic;

namespace Log.Data
{
    /// <summary>
    /// The console's command history. UpLastCMDValue walks back from the newest entry and stops at
    /// the oldest; DownLastCMDValue walks forward and gives an empty line past the newest. Neither
    /// returns null. RsetKeys puts the position back behind the newest entry.
    /// </summary>
    public class LastCMDs
    {
        private readonly List<string> cmds = new List<string>();
        private int pos;

        public void Add(string cmd)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return;
            cmds.Add(cmd);
            pos = cmds.Count;
        }

        public void RsetKeys()
        {
            pos = cmds.Count;
        }

        public string UpLastCMDValue
        {
            get
            {
                if (cmds.Count == 0) return string.Empty;
                if (pos > 0) pos--;
                return cmds[pos];
            }
        }

        public string DownLastCMDValue
        {
            get
            {
                if (pos < cmds.Count) pos++;
                return pos < cmds.Count ? cmds[pos] : string.Empty;
            }
        }
    }
}
