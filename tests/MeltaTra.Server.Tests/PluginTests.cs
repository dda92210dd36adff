/*
 * Tests the logging helpers of Plugin through a minimal subclass. The test checks where each line
 * goes as the trace file is set, switched, turned off with an empty path and set again. It also
 * checks that only warnings and errors reach the server log.
 */
using System.IO;
using MeltaTra.Client.SDK;
using Xunit;

namespace MeltaTra.Server.Tests
{
    public class PluginTests
    {
        //A plug-in as an author would write one
        class TestPlugin : Plugin
        {
            public override bool OnStart(System.Xml.Linq.XElement config, Connection conn) { return true; }
            public override void OnStop() { }
        }

        [Fact]
        public void HelpersWriteToTraceFileAndServerLog()
        {
            string strDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(strDir);
            string strFirst = Path.Combine(strDir, "first.txt");
            string strSecond = Path.Combine(strDir, "second.txt");
            File.WriteAllText(strFirst, "earlier\n");

            // This mark limits the later server-log check to lines that this test wrote.
            int nLogStart = ServerLog.Length;
            TestPlugin oPlugin = new TestPlugin();
            // No trace file is set yet, and the checks below find this line neither in the first
            // file nor in the server log.
            oPlugin.LogInfo("before any file");
            oPlugin.SetTraceFile(strFirst);
            oPlugin.LogInfo("info one");
            oPlugin.LogWarning("warning one");
            // From here on, lines go to the second file only. The error below must not appear in
            // the first file.
            oPlugin.SetTraceFile(strSecond);
            oPlugin.LogError("error one");
            // An empty path turns tracing off, so the next line reaches neither file.
            oPlugin.SetTraceFile("");
            oPlugin.LogInfo("after tracing off");
            // Setting the first file again appends to it rather than overwriting, so info one and
            // warning one survive.
            oPlugin.SetTraceFile(strFirst);
            oPlugin.LogInfo("info two");
            oPlugin.Dispose();

            // Closed files can be read whole; appending kept the earlier text.
            string strFirstText = File.ReadAllText(strFirst);
            Assert.StartsWith("earlier\n", strFirstText);
            Assert.Contains("INFO: info one", strFirstText);
            Assert.Contains("WARNING: warning one", strFirstText);
            Assert.Contains("INFO: info two", strFirstText);
            Assert.DoesNotContain("error one", strFirstText);
            Assert.DoesNotContain("before any file", strFirstText);
            Assert.DoesNotContain("after tracing off", strFirstText);
            Assert.Contains("ERROR: error one", File.ReadAllText(strSecond));

            // Only warnings and errors reach the server's log.
            string strLog = ServerLog.Since(nLogStart);
            Assert.Contains("WARNING: warning one", strLog);
            Assert.Contains("ERROR: error one", strLog);
            // Info lines go only to the trace file, never to the server log.
            Assert.DoesNotContain("info one", strLog);
        }
    }
}
