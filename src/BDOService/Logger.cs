/*
 * Appends each message as one line, stamped with local time, to BDOService.log in the entry
 * assembly's folder.
 */
using System;
using System.IO;
using System.Reflection;

namespace BDOService
{
    public class Logger
    {
        public static void Log(string msg)
        {
            File.AppendAllText(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\BDOService.log", string.Format("[{0}] {1}{2}", DateTime.Now, msg, Environment.NewLine));
        }
    }
}
