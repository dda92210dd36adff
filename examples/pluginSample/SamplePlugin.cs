/*
 * Reads the Greeting element from the settings root given to OnStart and writes it to the trace.
 * When Greeting is missing, it logs an error and returns false to refuse the start. OnStop only
 * writes a trace line.
 */
using System.Xml.Linq;
using MeltaTra.Client.SDK;
using MeltaTra.Server;

namespace MeltaTra.Examples
{
    /// <summary>
    /// Example plug-in: reads its own setting, Greeting, from the settings root on start.
    /// </summary>
    [EventHandlerDescription("Sample plug-in that writes its Greeting setting to its trace file")]
    public class SamplePlugin : Plugin
    {
        public override bool OnStart(XElement config, Connection conn)
        {
            XElement oGreeting = config.Element("Greeting");
            if (oGreeting == null)
            {
                LogError("SamplePlugin: the 'Greeting' setting is missing.");
                return false;
            }
            LogInfo("Started: " + oGreeting.Value);
            return true;
        }

        public override void OnStop()
        {
            LogInfo("Stopped");
        }
    }
}
