// Stand-in for the MeltaTra client SDK, which can't be had: only the types and members that
// the plug-in framework and the example host use. It talks to the in-memory ServerPlugin
// stand-in, not to a real server.
using MeltaTra.Client;

namespace MeltaTra.Client.SDK
{
    public enum TPCMReturnCode
    {
        TPCM_RESULT_OK,
        TPCM_RESULT_ERROR
    }

    public enum TPCMPluginRequest
    {
        //Nothing pending
        TPCM_PLUGIN_REQ_NONE,
        TPCM_PLUGIN_REQ_START,
        TPCM_PLUGIN_REQ_STOP,
        TPCM_PLUGIN_REQ_EXIT
    }

    public enum TPCMPluginStatus
    {
        TPCM_PLUGIN_STATUS_IDLE,
        TPCM_PLUGIN_STATUS_RUNNING,
        TPCM_PLUGIN_STATUS_ERROR,
        TPCM_PLUGIN_STATUS_STOPPED
    }

    public enum TPCMAuthType
    {
        TPCM_AUTH_TYPE_NATIVE
    }

    public class Connection
    {
        public Connection(string strHost, int nPort, TPCMAuthType eAuthType, string strUser, string strPwd)
        {
            m_strHost = strHost;
            m_nPort = nPort;
            m_strUser = strUser;
            m_strPwd = strPwd;
        }

        /// <summary>
        /// Succeeds only for localhost, the server's port, a registered plugin_<id> user and the
        /// server's password.
        /// </summary>
        public bool Connect()
        {
            uint nPluginId = 0;
            bool bConnected = (m_strHost == "localhost") && (m_nPort == ServerPlugin.GetPortNo())
                && (m_strPwd == ServerPlugin.GetPluginPwd())
                && m_strUser.StartsWith("plugin_") && uint.TryParse(m_strUser.Substring(7), out nPluginId)
                && ServerPlugin.IsRegistered(nPluginId);
            if (bConnected)
            {
                m_nPluginId = nPluginId;
            }
            return bConnected;
        }

        //The server's plug-in data folder
        public string PluginPath
        {
            get { return ServerPlugin.PluginPath; }
        }

        /// <summary>
        /// Returns when a request is posted for this plug-in, or after about 5 s. The stand-in
        /// raises no repository events.
        /// </summary>
        public void WaitForSysEvent()
        {
            ServerPlugin.WaitForRequest(m_nPluginId, 5000);
        }

        private string m_strHost;
        private int m_nPort;
        private string m_strUser;
        private string m_strPwd;
        private uint m_nPluginId;
    }
}
