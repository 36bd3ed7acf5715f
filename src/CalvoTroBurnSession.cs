/*
 * Handles the same "complie" JSON-RPC call as the other burn sessions but performs no compilation.
 * It runs upload.bat in the application's arduino folder and classifies that script's output text.
 * The result is reported to the client as a compileMsg request.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Reflection;
using log4net;

namespace zenmetia
{
    class CalvoTroBurnSession : Session
    {

        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int MinimumSignalStrength = -70;
        private const int SignalStrengthMargin = 5;
        private const int OutOfRangeTimeout = 2000;

        internal CalvoTroBurnSession(IWebSocketConnection webSocket) : base(webSocket, 4096, 1048576)
        {

        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {

            }
        }

        /// <summary>
        /// Only "complie" is dispatched, and any other name throws MethodNotFound. The completion
        /// gets null, because Complie returns null on every path.
        /// </summary>
        protected override async Task DidReceiveCall(string method, JObject parameters, Func<JToken /* result */, JsonRpcException /* error */, Task> completion)
        {
            switch (method)
            {
                case "complie":
                    await completion(await Complie(parameters), null);
                    break;
                default:
                    throw JsonRpcException.MethodNotFound(method);
            }
        }

        /// <summary>
        /// The parameters are ignored, so any payload triggers the same upload. The outcome depends
        /// only on substrings of the script output, checked in order: missing device, then exec
        /// error, otherwise success.
        /// </summary>
        private  async Task<JToken> Complie(JObject parameters)
        {
            
            string batRunData = runBatFile();

            JObject uploadSuccessResult = new JObject();
            uploadSuccessResult.Add(new JProperty("compileMsg", "Upload Successfully!"));

            // The match is case-sensitive, so "bootloaderSerialNotFound" is not matched by
            // "serialNotFound" and needs its own test.
            if (batRunData.Contains("serialNotFound") || batRunData.Contains("bootloaderSerialNotFound"))
            {
                JObject onFailed = new JObject();
                onFailed.Add(new JProperty("compileMsg", "No circlebit found, please plugin the hardware!"));
                onFailed.Add(new JProperty("compileStatus", false));
                SendRemoteRequest("compileMsg", onFailed);
            }
            else if (batRunData.Contains("exec error:"))
            {
                // Reached when runBatFile caught an exception, because it then returns text
                // starting with "exec error:". The client sees that full text after "Upload
                // Failed:".
                JObject runFailed = new JObject();
                runFailed.Add(new JProperty("compileMsg", "Upload Failed:" + batRunData));
                runFailed.Add(new JProperty("compileStatus", false));
                SendRemoteRequest("compileMsg", runFailed);
            }
            else
            {
                SendRemoteRequest("compileMsg", uploadSuccessResult);
            }
            
            return null;
        }

        /// <summary>
        /// Returns the complete standard output of "cmd.exe /k upload.bat", or "exec error:" plus
        /// the exception text if starting or reading the process fails.
        /// </summary>
        private string runBatFile()
        {
            Process process = null;
            try
            {
                string strOutput = string.Empty;
                using (process = new Process())
                {
                    process.StartInfo.WorkingDirectory = System.Windows.Forms.Application.StartupPath + "\\arduino";
                    process.StartInfo.FileName = "cmd.exe";//cmd.exe的路径
                    process.StartInfo.Arguments = "/k upload.bat";
                    process.StartInfo.CreateNoWindow = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.UseShellExecute = false;
                    // Overrides the earlier false, so no console window is created.
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    process.Start();
                    // Starting the asynchronous read keeps standard error drained while standard
                    // output is read synchronously. With no handler attached, the error lines are
                    // discarded.
                    process.BeginErrorReadLine();
                    //截取输出流
                    StreamReader reader = process.StandardOutput;//截取输出流
                    strOutput = reader.ReadToEnd();
                    // Reached only after ReadToEnd has returned, which means the child has closed
                    // its standard output.
                    process.WaitForExit();
                    logger.Info(strOutput);
                    process.Close();
                    return strOutput;
                }

            }
            catch (Exception ex)
            {
                return "exec error:" + ex.ToString();
            }
        }


    }
}
