using System;
using System.IO;
using System.Threading;
using MeltaTra.Client;
using MeltaTra.Client.SDK;
using MeltaTra.Server;

namespace MeltaTra.Examples
{
    /// <summary>
    /// Example host: does what the MeltaTra server does, on the stand-in server. It loads the
    /// plug-ins of a folder, then posts the requests typed on standard input.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: PluginHost.exe <plug-in folder>");
                return;
            }
            string strFolder = Path.GetFullPath(args[0]);
            ServerPlugin.PluginPath = strFolder;
            new PluginManager().Init(strFolder);

            // The instances run on foreground threads, so the program ends when every instance
            // has ended; reading requests does not hold it open.
            Thread oReader = new Thread(ReadRequests);
            oReader.IsBackground = true;
            oReader.Start();
        }

        static void ReadRequests()
        {
            for (string strLine = Console.ReadLine(); strLine != null; strLine = Console.ReadLine())
            {
                string[] rgWords = strLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                uint nPluginId;
                TPCMPluginRequest oRequest;
                if ((rgWords.Length == 2) && uint.TryParse(rgWords[1], out nPluginId)
                    && Enum.TryParse("TPCM_PLUGIN_REQ_" + rgWords[0].ToUpperInvariant(), out oRequest)
                    && (oRequest != TPCMPluginRequest.TPCM_PLUGIN_REQ_NONE))
                {
                    if (ServerPlugin.SetPluginRequest(nPluginId, oRequest) != TPCMReturnCode.TPCM_RESULT_OK)
                    {
                        Console.WriteLine("No plug-in has id {0}", nPluginId);
                    }
                }
                else
                {
                    Console.WriteLine("Requests: start N, stop N or exit N, where N is a plug-in id");
                }
            }
        }
    }
}
