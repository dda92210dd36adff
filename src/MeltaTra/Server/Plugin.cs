/*
 * PluginManager.Init loads every plugin*.dll in a folder and picks out classes that carry
 * EventHandlerDescription and implement IEventHandlerPlugin. For each such class and each matching
 * numbered XML config file, it creates an instance and runs it on its own thread. Each thread
 * registers the instance with the server through ServerPlugin. It then loops: it watches the
 * config file's write time to reload settings, and polls the server for start, stop and exit
 * requests. Starting opens a local Connection, prepares a per-instance data folder and an optional
 * trace file, then calls OnStart. Plugin is a base class for plugin authors that adds logging
 * helpers writing to the server log and to that trace file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeltaTra.Client.SDK;
using MeltaTra.Client;
using System.Reflection;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Threading;
using System.Runtime.InteropServices;

namespace MeltaTra.Server
{
    /// <summary>
    /// Subclasses supply OnStart and OnStop; the base class owns the trace writer and releases it
    /// through the dispose pattern below.
    /// </summary>
    public abstract class Plugin : IEventHandlerPlugin, IDisposable
    {
        protected Plugin()
        {
            m_bDisposed = false;
        }

        //Start of IDisposable implementation
        ~Plugin()
        {
            // The finalizer passes false, so the StreamWriter, which may already have been
            // finalized itself, is not touched; only the flag is set.
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer has nothing left to do, so it is suppressed.
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool bDisposing)
        {
            // The flag makes repeated Dispose calls do nothing after the first.
            if (!m_bDisposed) 
            {
                if (bDisposing)
                {
                    if (oTraceFile != null)
                    {
                        oTraceFile.Dispose();
                    }
                }
                m_bDisposed = true;
            }
        }
        //End of IDisposable implementation

        //Start of IEventHandlerPlugin implementation
        public abstract bool OnStart(System.Xml.Linq.XElement config, Connection conn);
        public abstract void OnStop();
        /// <summary>
        /// PluginManager sets this to the instance's own data folder before calling OnStart.
        /// </summary>
        public string DataDirectory { get; set; }
        //End of IEventHandlerPlugin implementation

        public void LogInfo(string message)
        {
            // Info messages go only to the trace file, so they are dropped when no trace file has
            // been set.
            Trace("INFO: " + message);
        }

        public void LogWarning(string message)
        {
            // Warnings and errors go to the server log as well as to the trace file.
            ServerPlugin.LogWarning(message);
            Trace("WARNING: " + message);
        }

        public void LogError(string message)
        {
            ServerPlugin.LogError(message);
            Trace("ERROR: " + message);
        }

        public void Trace(string strMessage)
        {
            if (oTraceFile != null)
            {
                // Each line is prefixed with the local time, and the flush after every write keeps
                // the file current even if Dispose never runs.
                oTraceFile.WriteLine("{0} : {1}", DateTime.Now, strMessage);
                oTraceFile.Flush();
            }
        }

        public void SetTraceFile(string strTraceFilePath)
        {
            // Any open writer is closed first, so calling this with an empty path simply turns
            // tracing off.
            if (oTraceFile != null)
            {
                //Flush
                oTraceFile.Dispose();
                oTraceFile = null;
            }
            if (strTraceFilePath.Length > 0)
            {
                // Opened in append mode, so each restart adds to an existing log instead of
                // truncating it; the file is created if missing.
                oTraceFile = new StreamWriter(strTraceFilePath, true);
            }
        }

        private bool m_bDisposed;
        private StreamWriter oTraceFile;
    }

    //Used to describe an event handler plugin.
    [AttributeUsage(AttributeTargets.Class)]
    public class EventHandlerDescription : System.Attribute
    {
        /// <summary>
        /// Init treats a class as a plugin only if it carries this attribute, directly or
        /// inherited, alongside the IEventHandlerPlugin interface.
        /// </summary>
        public EventHandlerDescription (string description)
        {
            m_description = description;
        }

        public string Description
        {
            get { return m_description; }
            set { m_description = value; }
        }

        private string m_description;
    };

    /// <summary>
    /// The public parameterless constructor lets COM clients create the manager and call Init.
    /// </summary>
    [ComVisible(true)]
    public class PluginManager
    {
        public PluginManager()
        {
        }

        /// <summary>
        /// Problems with single assemblies, types or instances are only logged as warnings, so this
        /// returns true whenever the scan completes. It returns as soon as the plugin threads are
        /// started, not when they are running.
        /// </summary>
        public bool Init(string strPath)
        {
            DirectoryInfo oDir = new DirectoryInfo(strPath);
            FileInfo[] rgFileInfos = oDir.GetFiles("plugin*.dll");
            if (rgFileInfos != null)
            {
                //Try load the assemblies
                foreach (FileInfo oFileInfo in rgFileInfos)
                {
                    try
                    {
                        Assembly oAssembly = Assembly.LoadFile(oFileInfo.FullName);
                        // The list is static, so assemblies loaded by earlier Init calls on any
                        // instance are scanned again below.
                        s_listAssemblies.Add(oAssembly);
                    }
                    catch (Exception e)
                    {
                        ServerPlugin.LogWarning(string.Format("Exception when loading assembly {0} : {1}", oFileInfo.FullName, e.Message));
                    }
                }
            }

            List<Type> oTypes = new List<Type>();

            //Get all the types from these assemblies
            foreach (Assembly oAssembly in s_listAssemblies)
            {
                // A type that needs a missing assembly makes GetTypes throw; the assembly is skipped.
                try
                {
                    // GetTypes also yields the abstract Plugin base class itself, but it has no
                    // EventHandlerDescription, so the filter below drops it.
                    oTypes.AddRange(oAssembly.GetTypes());
                }
                catch (Exception e)
                {
                    ServerPlugin.LogWarning(string.Format("Exception when loading types from assembly {0} : {1}", oAssembly.Location, e.Message));
                }
            }

            //Now find the types that are Event Handler Plugins
            List<Type> oPluginTypes = oTypes.FindAll(delegate(Type t)
            {
                // An attribute from a missing assembly throws here; the type is skipped.
                try
                {
                    List<Type> listInterfaces = new List<Type>(t.GetInterfaces());
                    object[] attribs = t.GetCustomAttributes(typeof(EventHandlerDescription), true);
                    // Both conditions are needed; a class derived from Plugin meets the interface
                    // part through its base class.
                    return ((attribs != null) && (attribs.Length > 0) && (listInterfaces.Contains(typeof(IEventHandlerPlugin))));
                }
                catch (Exception e)
                {
                    ServerPlugin.LogWarning(string.Format("Exception when reading type {0} : {1}", t.FullName, e.Message));
                    return false;
                }
            });

            // Instance numbers 1 to 99 are all probed and gaps are allowed. For example, strPath
            // C:\p, assembly name pluginX and i = 3 give C:\p\pluginX_3.xml. The name comes from
            // the assembly, not from the type.
            foreach (Type oType in oPluginTypes)
            {
                //There are up to 99 instances of each
                for (int i = 1; i <= 99; i++)
                {
                    //Does there exist a configuration file for this?
                    string strConfigPath = string.Format(@"{0}\{1}_{2}.xml", strPath, oType.Assembly.GetName().Name, i);
                    if (File.Exists(strConfigPath))
                    {
                        try
                        {
                            TPluginConfig tConfig = new TPluginConfig();
                            // Every existing config file gets its own new object, created through
                            // the type's public parameterless constructor.
                            tConfig.oPlugin = Activator.CreateInstance(oType) as IEventHandlerPlugin;
                            tConfig.oType = oType;
                            tConfig.strConfigPath = strConfigPath;
                            tConfig.nInstance = i;

                            // New threads are foreground by default, so they keep the process
                            // alive until each instance receives an exit request.
                            Thread oThread = new Thread(PluginThreadRunner);
                            oThread.Start(tConfig);
                        }
                        catch (Exception e)
                        {
                            // A failure for one config file is logged and the loop moves on to the
                            // next instance number.
                            ServerPlugin.LogWarning(string.Format("Exception when creating plugin {0} from config {1}: {2}", oType.Name, strConfigPath, e.Message));
                        }
                    }
                }
            }

            //Return success.
            return true;
        }

        /// <summary>
        /// Runs on a dedicated thread for one plugin instance. bPluginStarted drives a two-state
        /// loop: idle, which sleeps and waits for a start request, or running, which handles stop
        /// and exit and then waits on the connection.
        /// </summary>
        private void PluginThreadRunner(object param)
        {
            TPluginConfig tConfig = (TPluginConfig)param;
            try
            {
                // An XML error here, or in ReadConfig, ends the thread through the outer catch
                // before the instance is registered.
                XDocument oDoc = XDocument.Load(tConfig.strConfigPath);

                // The write time is kept so later edits to the config file can be spotted by
                // comparison.
                DateTime oLastWriteTime = File.GetLastWriteTime(tConfig.strConfigPath);

                TPCMReturnCode oReturnCode;

                //Read the configuration
                ReadConfig(oDoc, ref tConfig);

                //Register the plugin with the server
                uint nPluginId;

                // The instance is registered under its assembly name, type name and instance
                // number as text. If the result is not OK, the loop is skipped and the stopped
                // status below is reported.
                oReturnCode = ServerPlugin.AddPlugin(tConfig.oType.Assembly.GetName().Name, tConfig.oType.Name, tConfig.nInstance.ToString(), out nPluginId);

                if (oReturnCode == TPCMReturnCode.TPCM_RESULT_OK)
                {
                    //Start the plugin and wait for requests
                    TPCMPluginRequest oRequest;
                    bool bPluginStarted = false;
                    Connection oConn = null;
                    //Look at the last change time for the config file
                    for (bool bContinue = true; bContinue; )
                    {
                        // The write time is checked once per pass: about every 5 s while idle, or
                        // after each request and WaitForSysEvent cycle while running.
                        DateTime oNewLastWriteTime = File.GetLastWriteTime(tConfig.strConfigPath);
                        if (oNewLastWriteTime.CompareTo(oLastWriteTime) > 0)
                        {
                            oDoc = XDocument.Load(tConfig.strConfigPath);
                            oLastWriteTime = oNewLastWriteTime;
                            ReadConfig(oDoc, ref tConfig);

                            // An edited config stops a running instance and leaves it idle. It
                            // restarts only on a new start request, which then uses the reloaded
                            // oDoc and flags.
                            if (bPluginStarted)
                            {
                                tConfig.oPlugin.OnStop();
                                bPluginStarted = false;
                                ServerPlugin.SetPluginStatus(nPluginId, TPCMPluginStatus.TPCM_PLUGIN_STATUS_IDLE);
                            }
                        }

                        if (bPluginStarted)
                        {
                            //Wait for a request
                            try
                            {
                                oReturnCode = ServerPlugin.GetPluginRequest(nPluginId, out oRequest);
                                // If the server reports no request, nothing is switched on and
                                // execution falls through to the wait below.
                                if (oReturnCode == TPCMReturnCode.TPCM_RESULT_OK)
                                {
                                    switch (oRequest)
                                    {
                                        case TPCMPluginRequest.TPCM_PLUGIN_REQ_STOP:
                                            {
                                                tConfig.oPlugin.OnStop();
                                                bPluginStarted = false;
                                                ServerPlugin.SetPluginStatus(nPluginId, TPCMPluginStatus.TPCM_PLUGIN_STATUS_IDLE);
                                                break;
                                            }
                                        case TPCMPluginRequest.TPCM_PLUGIN_REQ_EXIT:
                                            {
                                                // Exit from the running state calls OnStop before
                                                // ending the loop, so the plugin always gets its
                                                // stop call.
                                                tConfig.oPlugin.OnStop();
                                                bPluginStarted = false;
                                                ServerPlugin.SetPluginStatus(nPluginId, TPCMPluginStatus.TPCM_PLUGIN_STATUS_IDLE);
                                                bContinue = false;
                                                break;
                                            }
                                    }
                                    // While still running, the thread blocks here until the
                                    // connection reports a system event. Requests and config edits
                                    // are therefore seen only after it returns.
                                    if (bPluginStarted && (oConn != null))
                                    {
                                        oConn.WaitForSysEvent();
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // An exception does not stop a running plugin. It is logged with
                                // its stack trace, and the 5 s pause keeps a repeating failure
                                // from spinning the loop.
                                ServerPlugin.LogWarning(string.Format("Exception when running plugin {0}: {1}: Stack: {2}", tConfig.oType.Name, e.Message, e.StackTrace));

                                //Wait 5s before continuing
                                System.Threading.Thread.Sleep(5000);
                            }
                        }
                        else
                        {
                            try
                            {
                                //Wait 5s
                                System.Threading.Thread.Sleep(5000);

                                //See if there is a request to start
                                oReturnCode = ServerPlugin.GetPluginRequest(nPluginId, out oRequest);
                                if (oReturnCode == TPCMReturnCode.TPCM_RESULT_OK)
                                {
                                    switch (oRequest)
                                    {
                                        case TPCMPluginRequest.TPCM_PLUGIN_REQ_START:
                                            {
                                                // A start request for a disabled config is ignored
                                                // with no message and no status change.
                                                if (tConfig.bEnabled)
                                                {
                                                    // The connection goes to the local host on the
                                                    // server's port, using the registered id as user
                                                    // name (id 7 gives plugin_7) and the password that
                                                    // the server supplies.
                                                    string strPwd = ServerPlugin.GetPluginPwd().ToString();

                                                    //Create the connection.
                                                    oConn = new Connection("localhost", (int)ServerPlugin.GetPortNo(), TPCMAuthType.TPCM_AUTH_TYPE_NATIVE, string.Format("plugin_{0}", nPluginId), strPwd);
                                                    if (oConn.Connect())
                                                    {
                                                        try
                                                        {
                                                            //Where do we store any data
                                                            DirectoryInfo oDataDir = new DirectoryInfo(Path.Combine(oConn.PluginPath, String.Format("{0}_{1}", tConfig.oType.Name, tConfig.nInstance)));
                                                            if (!oDataDir.Exists)
                                                            {
                                                                oDataDir.Create();
                                                            }
                                                            tConfig.oPlugin.DataDirectory = oDataDir.ToString();

                                                            if (tConfig.bEnableLog)
                                                            {
                                                                // When EnableLog is false, SetTraceFile is not
                                                                // called at all.
                                                                tConfig.oPlugin.SetTraceFile(Path.Combine(oDataDir.ToString(), "log.txt"));
                                                            }

                                                            // OnStart receives the root of the whole config
                                                            // document, so any plugin-specific elements next to
                                                            // Enabled and EnableLog are read by the plugin
                                                            // itself.
                                                            if (tConfig.oPlugin.OnStart(oDoc.Root, oConn))
                                                            {
                                                                //Report success
                                                                ServerPlugin.SetPluginStatus(nPluginId, TPCMPluginStatus.TPCM_PLUGIN_STATUS_RUNNING);

                                                                //Report have started
                                                                bPluginStarted = true;
                                                            }
                                                            else
                                                            {
                                                                ServerPlugin.LogWarning(string.Format("OnStart failed for plugin {0}", tConfig.oType.Name));
                                                                ServerPlugin.SetPluginStatus(nPluginId, TPCMPluginStatus.TPCM_PLUGIN_STATUS_ERROR);
                                                                // On a failed start the status is set to error and a
                                                                // stop request is posted for this id, while the
                                                                // thread itself stays idle.
                                                                ServerPlugin.SetPluginRequest(nPluginId, TPCMPluginRequest.TPCM_PLUGIN_REQ_STOP);
                                                            }
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            ServerPlugin.LogWarning(string.Format("OnStart threw an exception for plugin {0}: {1}", tConfig.oType.Name, e.Message));
                                                            ServerPlugin.SetPluginStatus(nPluginId, TPCMPluginStatus.TPCM_PLUGIN_STATUS_ERROR);
                                                            ServerPlugin.SetPluginRequest(nPluginId, TPCMPluginRequest.TPCM_PLUGIN_REQ_STOP);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // A failed connection only logs; the instance stays
                                                        // idle until another start request arrives.
                                                        ServerPlugin.LogWarning(string.Format("Failed to connect for plugin {0}", tConfig.oType.Name));
                                                    }
                                                }
                                                break;
                                            }
                                        case TPCMPluginRequest.TPCM_PLUGIN_REQ_EXIT:
                                            {
                                                // Exit while idle ends the loop without OnStop,
                                                // because the plugin is not running.
                                                bContinue = false;
                                                break;
                                            }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Errors while idle are logged and the loop carries on with the
                                // next 5 s wait.
                                ServerPlugin.LogWarning(string.Format("Exception in Plugin {0}: {1}", tConfig.oType.Name, e.Message));
                            }
                        }
                    }
                }

                //The plugin has stopped
                ServerPlugin.SetPluginStatus(nPluginId, TPCMPluginStatus.TPCM_PLUGIN_STATUS_STOPPED);
            }
            catch (Exception e)
            {
                ServerPlugin.LogWarning(string.Format("Exception in Plugin {0}: {1}", tConfig.oType.Name, e.Message));
            }
        }

        /// <summary>
        /// Both flags are reset to false first, so a missing element or a bad value leaves that
        /// feature off. bool.TryParse accepts only true or false, ignoring case and surrounding
        /// white space.
        /// </summary>
        private void ReadConfig(XDocument oDoc, ref TPluginConfig tConfig)
        {
            tConfig.bEnabled = false;
            XElement oEnabled = oDoc.Root.Element(@"Enabled");
            if (oEnabled != null)
            {
                if (!bool.TryParse(oEnabled.Value, out tConfig.bEnabled))
                {
                    ServerPlugin.LogWarning( string.Format("Plugin {0} will not be enabled. 'Enabled' should be 'true' or 'false' in '{1}'.", tConfig.oType.Name, tConfig.strConfigPath));
                }
            }
            else
            {
                ServerPlugin.LogWarning(string.Format("Plugin {0} will not be enabled. The 'Enabled' element is not set in the config file '{1}'.", tConfig.oType.Name, tConfig.strConfigPath));
            }

            tConfig.bEnableLog = false;
            XElement oEnableLog = oDoc.Root.Element(@"EnableLog");
            if (oEnableLog != null)
            {
                if (!bool.TryParse(oEnableLog.Value, out tConfig.bEnableLog))
                {
                    ServerPlugin.LogWarning(string.Format("Plugin {0} log will not be enabled. 'EnableLog' should be 'true' or 'false' in '{1}'", tConfig.oType.Name, tConfig.strConfigPath));
                }
            }
            else
            {
                ServerPlugin.LogWarning(string.Format("Plugin {0} log will not be enabled. The 'EnableLog' element is not set in the config file '{1}'", tConfig.oType.Name, tConfig.strConfigPath));
            }
        }

        /// <summary>
        /// Static, so it is shared by every PluginManager in the process.
        /// </summary>
        static List<Assembly> s_listAssemblies = new List<Assembly>();
    }

    //A interface implemented by Event Handler Plugin
    public interface IEventHandlerPlugin
    {
        /// <summary>
        /// SetTraceFile and DataDirectory are part of the interface so the manager can set up
        /// logging and storage without knowing the concrete plugin class.
        /// </summary>
        bool OnStart(System.Xml.Linq.XElement config, Connection conn);
        void OnStop();
        void SetTraceFile(string strTraceFilePath);
        string DataDirectory { get; set; }
    }

    /// <summary>
    /// As a struct, it is boxed when passed to the thread, so each thread gets its own copy.
    /// ReadConfig takes it by ref so that its updates reach that copy.
    /// </summary>
    internal struct TPluginConfig
    {
        public IEventHandlerPlugin oPlugin;
        public Type oType;
        public string strConfigPath;
        public int nInstance;
        public bool bEnableLog;
        public bool bEnabled;
    }
}
