using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using MeltaTra.Client;
using MeltaTra.Client.SDK;
using Microsoft.CSharp;
using Xunit;

namespace MeltaTra.Server.Tests
{
    /// <summary>
    /// Does the server's part once for all manager tests: a plug-in folder with the sample plug-in,
    /// a file that is no assembly, two plug-ins that need a missing assembly and one settings file
    /// for each test, loaded by one Init. The manager's assembly list is static, so a second Init
    /// would make every instance twice.
    /// </summary>
    public class SampleHost : IDisposable
    {
        public SampleHost()
        {
            Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Folder);
            string strBin = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(strBin, "pluginSample.dll"), Path.Combine(Folder, "pluginSample.dll"));
            File.WriteAllText(Path.Combine(Folder, "pluginBroken.dll"), "not an assembly");
            // Two plug-in assemblies that load but need an assembly that Init can't find: a type
            // derives from it, or carries its attribute.
            string strDependency = Path.Combine(Folder, "dependency", "Dependency.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(strDependency));
            Compile(strDependency, "namespace Dependency { public class Base {} public class MarkAttribute : System.Attribute {} }");
            Compile(Path.Combine(Folder, "pluginMissingBase.dll"), "public class Derived : Dependency.Base {}", strDependency);
            Compile(Path.Combine(Folder, "pluginMissingAttribute.dll"), "[Dependency.Mark] public class Marked {}", strDependency);
            string strGood = File.ReadAllText(Path.Combine(strBin, "pluginSample_1.xml"));
            string[] rgSettings =
            {
                strGood,    //1: start
                strGood,    //2: stop and exit
                strGood,    //3: reload
                "<Settings><Greeting>Hi</Greeting></Settings>",
                "<Settings><Enabled>yes</Enabled><EnableLog>true</EnableLog><Greeting>Hi</Greeting></Settings>",
                "<Settings><Enabled>true</Enabled><EnableLog>true</EnableLog></Settings>"
            };
            for (int i = 0; i < rgSettings.Length; i++)
            {
                File.WriteAllText(SettingsPath(i + 1), rgSettings[i]);
            }
            m_nInstances = rgSettings.Length;

            ServerPlugin.PluginPath = Folder;
            m_nLogStart = ServerLog.Length;
            new PluginManager().Init(Folder);
        }

        public string Folder { get; private set; }

        public string SettingsPath(int nInstance)
        {
            return Path.Combine(Folder, string.Format("pluginSample_{0}.xml", nInstance));
        }

        public string TraceText(int nInstance)
        {
            return File.ReadAllText(Path.Combine(Folder, "SamplePlugin_" + nInstance, "log.txt"));
        }

        //The server log since Init
        public string Log
        {
            get { return ServerLog.Since(m_nLogStart); }
        }

        //The plug-in id that instance n registered under
        public uint Id(int nInstance)
        {
            Match oMatch = WaitFor(string.Format(@"Registered plugin (\d+): pluginSample SamplePlugin {0}$", nInstance), m_nLogStart);
            return uint.Parse(oMatch.Groups[1].Value);
        }

        //Posts a request; returns the log position before it
        public int Post(int nInstance, TPCMPluginRequest oRequest)
        {
            int nMark = ServerLog.Length;
            ServerPlugin.SetPluginRequest(Id(nInstance), oRequest);
            return nMark;
        }

        //Waits for a change to TPCM_PLUGIN_STATUS_<strTo> after nMark
        public void WaitForStatus(int nInstance, string strTo, int nMark)
        {
            WaitFor(string.Format(@"Plugin {0} status \w+ -> TPCM_PLUGIN_STATUS_{1}$", Id(nInstance), strTo), nMark);
        }

        //Waits for a line of the server log written after nMark; the instances poll every 5 s
        public Match WaitFor(string strPattern, int nMark)
        {
            Regex oRegex = new Regex(strPattern, RegexOptions.Multiline);
            for (DateTime oEnd = DateTime.Now.AddSeconds(30); DateTime.Now < oEnd; Thread.Sleep(100))
            {
                Match oMatch = oRegex.Match(ServerLog.Since(nMark));
                if (oMatch.Success)
                {
                    return oMatch;
                }
            }
            throw new Xunit.Sdk.XunitException("Not in the server log: " + strPattern + "\n" + ServerLog.Since(nMark));
        }

        private static void Compile(string strOutput, string strSource, params string[] rgReferences)
        {
            CompilerResults oResults = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(rgReferences, strOutput), strSource);
            Assert.Empty(oResults.Errors);
        }

        //Every instance needs an exit request, or its thread keeps the test run alive.
        public void Dispose()
        {
            for (int i = 1; i <= m_nInstances; i++)
            {
                Post(i, TPCMPluginRequest.TPCM_PLUGIN_REQ_EXIT);
            }
        }

        private readonly int m_nLogStart;
        private readonly int m_nInstances;
    }
}
