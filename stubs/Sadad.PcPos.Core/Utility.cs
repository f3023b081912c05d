// Replacement for an outside library (Sadad.PcPos.Core) that no registry serves: its log.
using System;
using System.IO;

namespace Sadad.PcPos.Core.Common
{
    public static class Utility
    {
        /// <summary>The log file, in the folder that the control creates.</summary>
        public static readonly string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sadad", "PcPos", "Log", "PcPosActiveLog.Dat");
        static readonly object Gate = new object();

        public static void LogPcPos(Exception ex)
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                File.AppendAllText(LogFile, DateTime.Now.ToString("s") + " " + ex + Environment.NewLine);
            }
        }
    }
}
