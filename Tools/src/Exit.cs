/*
 * Ends the process immediately through Environment.Exit with the given code, 0 by default.
 */
using System;

namespace Tools
{
    public class Exit
    {
        public static void exit(int exitCode = 0)
        {
            Environment.Exit(exitCode);
        }
    }
}
