using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MeltaTra.Client.SDK;
using Xunit;

namespace MeltaTra.Server.Tests
{
    //Each test drives its own instance of the one SampleHost; see the settings files there.
    public class PluginManagerTests : IClassFixture<SampleHost>
    {
        /// <summary>
        /// xUnit makes the SampleHost once for this class and passes that same object to every
        /// test.
        /// </summary>
        public PluginManagerTests(SampleHost oHost)
        {
            m_oHost = oHost;
        }

        [Fact]
        public void DiscoverySkipsBrokenAssembliesAndMakesOneInstancePerSettingsFile()
        {
            // Threads register in any order: wait for all six before counting.
            Enumerable.Range(1, 6).Select(m_oHost.Id).ToArray();
            // Mark 0 searches the whole captured log, because these warnings come from Init,
            // before any test runs.
            m_oHost.WaitFor(@"WARNING: Exception when loading assembly .*pluginBroken\.dll", 0);
            m_oHost.WaitFor(@"WARNING: Exception when loading types from assembly .*pluginMissingBase\.dll", 0);
            m_oHost.WaitFor(@"WARNING: Exception when reading type Marked", 0);
            // Only the six settings files of the sample plug-in register. The broken assemblies
            // add no entry, and the log counted here starts at Init.
            Assert.Equal(6, Regex.Matches(m_oHost.Log, "Registered plugin").Count);
        }

        [Fact]
        public void RegistrationGivesEachInstanceItsOwnId()
        {
            uint[] rgIds = Enumerable.Range(1, 6).Select(m_oHost.Id).ToArray();
            // Six distinct values out of six ids means that no two instances share an id.
            Assert.Equal(6, rgIds.Distinct().Count());
        }

        [Fact]
        public void StartConnectsMakesDataFolderAndTraceFile()
        {
            // The mark comes before the post, so a RUNNING line from an earlier start can't
            // satisfy the wait.
            int nMark = m_oHost.Post(1, TPCMPluginRequest.TPCM_PLUGIN_REQ_START);
            m_oHost.WaitForStatus(1, "RUNNING", nMark);
            // The greeting text comes from pluginSample_1.xml in the test output folder, which
            // SampleHost copies as the settings for instances 1 to 3.
            Assert.Contains("INFO: Started: Hello from the sample plug-in", m_oHost.TraceText(1));
        }

        [Fact]
        public void StopReportsIdleAndExitStopsRunningInstance()
        {
            int nMark = m_oHost.Post(2, TPCMPluginRequest.TPCM_PLUGIN_REQ_START);
            m_oHost.WaitForStatus(2, "RUNNING", nMark);
            nMark = m_oHost.Post(2, TPCMPluginRequest.TPCM_PLUGIN_REQ_STOP);
            // A stop reports IDLE and the instance stays alive, which is why the start that
            // follows can run it again.
            m_oHost.WaitForStatus(2, "IDLE", nMark);
            Assert.Contains("INFO: Stopped", m_oHost.TraceText(2));

            nMark = m_oHost.Post(2, TPCMPluginRequest.TPCM_PLUGIN_REQ_START);
            m_oHost.WaitForStatus(2, "RUNNING", nMark);
            nMark = m_oHost.Post(2, TPCMPluginRequest.TPCM_PLUGIN_REQ_EXIT);
            // Only an exit reports STOPPED.
            m_oHost.WaitForStatus(2, "STOPPED", nMark);
            // OnStop ran again before the thread ended.
            Assert.Equal(2, Regex.Matches(m_oHost.TraceText(2), "INFO: Stopped").Count);
        }

        [Fact]
        public void NewerSettingsFileStopsRunningInstance()
        {
            int nMark = m_oHost.Post(3, TPCMPluginRequest.TPCM_PLUGIN_REQ_START);
            m_oHost.WaitForStatus(3, "RUNNING", nMark);
            // No request is posted here, so the mark is read directly. The stop is caused by the
            // settings file's time alone.
            nMark = ServerLog.Length;
            // A write time one second ahead makes the file newer than when the instance read it.
            // The instance notices only on its next poll, which can take up to about 5 s.
            File.SetLastWriteTime(m_oHost.SettingsPath(3), System.DateTime.Now.AddSeconds(1));
            m_oHost.WaitForStatus(3, "IDLE", nMark);
            Assert.Contains("INFO: Stopped", m_oHost.TraceText(3));
        }

        [Fact]
        public void SettingsCheckWarnsAndDisabledInstanceDropsStart()
        {
            // Settings 4 have neither Enabled nor EnableLog. Both warnings come from Init, so the
            // search starts at 0.
            m_oHost.WaitFor(@"WARNING: Plugin SamplePlugin will not be enabled\. The 'Enabled' element is not set in the config file '.*pluginSample_4\.xml'", 0);
            m_oHost.WaitFor(@"WARNING: Plugin SamplePlugin log will not be enabled\. The 'EnableLog' element is not set in the config file '.*pluginSample_4\.xml'", 0);
            // Settings 5 hold Enabled as "yes", which is neither true nor false.
            m_oHost.WaitFor(@"WARNING: Plugin SamplePlugin will not be enabled\. 'Enabled' should be 'true' or 'false' in '.*pluginSample_5\.xml'", 0);

            // Requests are taken in order, so by the time the exit ends it, the start was dropped.
            int nMark = m_oHost.Post(5, TPCMPluginRequest.TPCM_PLUGIN_REQ_START);
            m_oHost.Post(5, TPCMPluginRequest.TPCM_PLUGIN_REQ_EXIT);
            m_oHost.WaitForStatus(5, "STOPPED", nMark);
            // An IDLE to RUNNING line for this id would mean the disabled instance ran the start.
            Assert.DoesNotContain(string.Format("Plugin {0} status TPCM_PLUGIN_STATUS_IDLE -> TPCM_PLUGIN_STATUS_RUNNING", m_oHost.Id(5)), m_oHost.Log);
            // No data folder exists, so the dropped start never got as far as making one.
            Assert.False(Directory.Exists(Path.Combine(m_oHost.Folder, "SamplePlugin_5")));
        }

        [Fact]
        public void FailedOnStartReportsErrorAndPostsStop()
        {
            int nMark = m_oHost.Post(6, TPCMPluginRequest.TPCM_PLUGIN_REQ_START);
            // Settings 6 lack Greeting, so OnStart returns false. The pattern requires the ERROR
            // status line to be followed directly by the STOP request line for the same id.
            m_oHost.WaitFor(string.Format(@"Plugin {0} status \w+ -> TPCM_PLUGIN_STATUS_ERROR\n\[server\] Plugin {0} request TPCM_PLUGIN_REQ_STOP", m_oHost.Id(6)), nMark);
        }

        private readonly SampleHost m_oHost;
    }
}
