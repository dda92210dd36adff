// Stand-in for the MeltaTra server's plug-in interface, which can't be had. It keeps in memory
// what the server would: the registered plug-ins with their ids, each one's status and a queue
// of pending requests. Its log goes to the console.
using System;
using System.Collections.Generic;
using System.Threading;
using MeltaTra.Client.SDK;

namespace MeltaTra.Client
{
    public static class ServerPlugin
    {
        //The server's plug-in data folder, set by the host
        public static string PluginPath { get; set; }

        public static TPCMReturnCode AddPlugin(string strAssembly, string strType, string strInstance, out uint nPluginId)
        {
            lock (s_oLock)
            {
                s_listPlugins.Add(new TPluginEntry());
                nPluginId = (uint)s_listPlugins.Count;
                Log(string.Format("Registered plugin {0}: {1} {2} {3}", nPluginId, strAssembly, strType, strInstance));
            }
            return TPCMReturnCode.TPCM_RESULT_OK;
        }

        /// <summary>
        /// Takes the oldest pending request, or TPCM_PLUGIN_REQ_NONE when nothing is pending.
        /// </summary>
        public static TPCMReturnCode GetPluginRequest(uint nPluginId, out TPCMPluginRequest oRequest)
        {
            oRequest = TPCMPluginRequest.TPCM_PLUGIN_REQ_NONE;
            lock (s_oLock)
            {
                TPluginEntry oEntry = Find(nPluginId);
                if (oEntry == null)
                {
                    return TPCMReturnCode.TPCM_RESULT_ERROR;
                }
                if (oEntry.oRequests.Count > 0)
                {
                    oRequest = oEntry.oRequests.Dequeue();
                }
            }
            return TPCMReturnCode.TPCM_RESULT_OK;
        }

        public static TPCMReturnCode SetPluginRequest(uint nPluginId, TPCMPluginRequest oRequest)
        {
            lock (s_oLock)
            {
                TPluginEntry oEntry = Find(nPluginId);
                if (oEntry == null)
                {
                    return TPCMReturnCode.TPCM_RESULT_ERROR;
                }
                oEntry.oRequests.Enqueue(oRequest);
                Log(string.Format("Plugin {0} request {1}", nPluginId, oRequest));
                //Wake any connection waiting for a request
                Monitor.PulseAll(s_oLock);
            }
            return TPCMReturnCode.TPCM_RESULT_OK;
        }

        public static TPCMReturnCode SetPluginStatus(uint nPluginId, TPCMPluginStatus oStatus)
        {
            lock (s_oLock)
            {
                TPluginEntry oEntry = Find(nPluginId);
                if (oEntry == null)
                {
                    return TPCMReturnCode.TPCM_RESULT_ERROR;
                }
                Log(string.Format("Plugin {0} status {1} -> {2}", nPluginId, oEntry.oStatus, oStatus));
                oEntry.oStatus = oStatus;
            }
            return TPCMReturnCode.TPCM_RESULT_OK;
        }

        public static string GetPluginPwd()
        {
            return s_strPwd;
        }

        public static uint GetPortNo()
        {
            return 4011;
        }

        public static void LogWarning(string strMessage)
        {
            Log("WARNING: " + strMessage);
        }

        public static void LogError(string strMessage)
        {
            Log("ERROR: " + strMessage);
        }

        internal static bool IsRegistered(uint nPluginId)
        {
            lock (s_oLock)
            {
                return Find(nPluginId) != null;
            }
        }

        //Waits up to nTimeout ms for a pending request for this plug-in
        internal static void WaitForRequest(uint nPluginId, int nTimeout)
        {
            DateTime oEnd = DateTime.UtcNow.AddMilliseconds(nTimeout);
            lock (s_oLock)
            {
                TPluginEntry oEntry = Find(nPluginId);
                while ((oEntry != null) && (oEntry.oRequests.Count == 0) && (DateTime.UtcNow < oEnd))
                {
                    Monitor.Wait(s_oLock, oEnd - DateTime.UtcNow);
                }
            }
        }

        private static TPluginEntry Find(uint nPluginId)
        {
            return ((nPluginId > 0) && (nPluginId <= s_listPlugins.Count)) ? s_listPlugins[(int)nPluginId - 1] : null;
        }

        private static void Log(string strMessage)
        {
            Console.WriteLine("[server] {0}", strMessage);
        }

        private class TPluginEntry
        {
            public TPCMPluginStatus oStatus = TPCMPluginStatus.TPCM_PLUGIN_STATUS_IDLE;
            public Queue<TPCMPluginRequest> oRequests = new Queue<TPCMPluginRequest>();
        }

        private static readonly object s_oLock = new object();
        private static readonly List<TPluginEntry> s_listPlugins = new List<TPluginEntry>();
        private static readonly string s_strPwd = System.Guid.NewGuid().ToString("N");
    }
}
