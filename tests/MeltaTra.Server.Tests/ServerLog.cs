using System;
using System.IO;

namespace MeltaTra.Server.Tests
{
    /// <summary>
    /// Captures the console, where the stand-in server writes its log, for all tests at once.
    /// </summary>
    static class ServerLog
    {
        static ServerLog()
        {
            s_oWriter = new StringWriter();
            // The synchronized writer locks itself for each write, so reads lock it too.
            s_oSyncWriter = TextWriter.Synchronized(s_oWriter);
            Console.SetOut(s_oSyncWriter);
        }

        //The log written since nStart, a Length read before
        public static string Since(int nStart)
        {
            lock (s_oSyncWriter)
            {
                return s_oWriter.ToString().Substring(nStart);
            }
        }

        //Reading the length first also starts the capture
        public static int Length
        {
            get
            {
                lock (s_oSyncWriter)
                {
                    return s_oWriter.GetStringBuilder().Length;
                }
            }
        }

        private static readonly StringWriter s_oWriter;
        private static readonly TextWriter s_oSyncWriter;
    }
}
