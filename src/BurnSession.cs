/*
 * Compiles Arduino sketch source received over a WebSocket JSON-RPC call and uploads the result to
 * attached hardware. Complie posts the source as JSON to the service at the CompileUrl app setting
 * and decodes the returned base64 hex image. writeFile stores that image as upload.hex under the
 * application's arduino folder, and runBatFile then runs upload.bat there. Each stage reports to
 * the client through SendRemoteRequest under the name compileMsg, and a failure at any stage stops
 * the later ones.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Reflection;
using log4net;

namespace zenmetia
{
    class BurnSession : Session
    {

        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// One static HttpClient is shared by every BurnSession and reused for each compile
        /// request, rather than created per call.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        private const int MinimumSignalStrength = -70;
        private const int SignalStrengthMargin = 5;
        private const int OutOfRangeTimeout = 2000;

        internal BurnSession(IWebSocketConnection webSocket) : base(webSocket, 4096, 1048576)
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
        /// Only the method name "complie" is dispatched; any other name throws MethodNotFound. The
        /// completion always receives null as its result, because Complie returns null on every
        /// path, so the client learns the outcome only from the compileMsg requests sent along the
        /// way.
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
        /// Runs three stages in order: remote compile, writing the hex file, and running the upload
        /// script. A failed stage sends a compileMsg with compileStatus false and returns at once,
        /// so the upload script runs only after both the compile and the file write have succeeded.
        /// Exceptions from the HTTP call or from parsing the response are not caught here.
        /// </summary>
        private  async Task<JToken> Complie(JObject parameters)
        {
            logger.Info("Complie begin");

            byte[] buffer = EncodingHelpers.DecodeBuffer(parameters);
            // The "N" format gives 32 hex digits with no hyphens, so both the folder and the
            // sketch file are named with the same token, as in abc…/abc….ino.
            string projectName = Guid.NewGuid().ToString("N");
            var json = new
            {
                fqbn = "arduino:avr:leonardo",
                files = new[] {  
                   new {  
                      // If the parameters have no "message" key, the indexer yields null and this
                      // line throws before any request is sent.
                      content = parameters["message"].ToString(),
                      name = projectName + "/" + projectName +".ino"
                    }
                },
                flags = new
                {
                    Debug = false,
                    Verbose = false
                },
                library = new string[0]
            };


            HttpContent httpContent = new StringContent(JsonConvert.SerializeObject(json), Encoding.UTF8, "application/json");
            httpContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            // ConfigureAwait(false) lets the code after this await run on a thread-pool thread
            // rather than the caller's context.
            HttpResponseMessage response = await httpClient.PostAsync(System.Configuration.ConfigurationManager.AppSettings["CompileUrl"], httpContent).ConfigureAwait(false);
            var result = await response.Content.ReadAsStringAsync();

            JObject compileResult = new JObject();
            // On any status other than 200 OK, the response body goes only to the log. The client
            // gets the fixed text "Compile Failed." and no compiler log.
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                logger.Error(string.Format("Complie Failed, HttpStatusCode:{0}, result:{1}", response.StatusCode, result));
                compileResult.Add(new JProperty("compileMsg", "Compile Failed."));
                compileResult.Add(new JProperty("compileStatus", false));
                SendRemoteRequest("compileMsg", compileResult);
                return null;
            }

            JObject data = JObject.Parse(result);

            byte[] hexFile = null;
            string log = string.Empty;

            if(data["hex"] != null)
            {
                // A "hex" value that is not valid base64 makes FromBase64String throw a
                // FormatException, which leaves this method.
                hexFile = Convert.FromBase64String(data["hex"].ToString());
            }
            if (data["log"] != null)
            {
                log = data["log"].ToString();
            }


            // Trace: a 200 response {"log":"error: x"} with no "hex" key leaves hexFile null, so
            // the client sees "error: x". The same response with an empty log sends "Compile
            // Failed." instead.
            if (hexFile == null)
            {
                logger.Info("Complie failed");
                compileResult.Add(new JProperty("compileMsg", string.IsNullOrEmpty(log)? "Compile Failed.": log));
                compileResult.Add(new JProperty("compileStatus", false));
                SendRemoteRequest("compileMsg", compileResult);
                return null;

            }
            else
            {
                logger.Info("Complie successful");
                // The success message carries no compileStatus field, unlike every failure
                // message.
                compileResult.Add(new JProperty("compileMsg", "Compile Successful:\n" + log));
                SendRemoteRequest("compileMsg", compileResult);
            }

            bool isWriteCorrect = writeFile(hexFile);
            if (!isWriteCorrect)
            {
                JObject writeFileresult = new JObject();
                writeFileresult.Add(new JProperty("compileMsg", "hex file write failed"));
                writeFileresult.Add(new JProperty("compileStatus", false));
                SendRemoteRequest("compileMsg", writeFileresult);
                return null;

            }

            string batRunData = runBatFile();

            JObject uploadSuccessResult = new JObject();
            uploadSuccessResult.Add(new JProperty("compileMsg", "Upload Successfully!"));

            // The match is case-sensitive, so "bootloaderSerialNotFound" (capital S) does not
            // contain "serialNotFound", and each name needs its own check. This check runs before
            // the exec-error test, so a missing device wins when both strings appear.
            if (batRunData.Contains("serialNotFound") || batRunData.Contains("bootloaderSerialNotFound"))
            {
                JObject onFailed = new JObject();
                onFailed.Add(new JProperty("compileMsg", "No circlebit found, please plugin the hardware!"));
                onFailed.Add(new JProperty("compileStatus", false));
                SendRemoteRequest("compileMsg", onFailed);
            }
            else if (batRunData.Contains("exec error:"))
            {
                // runBatFile prefixes "exec error:" to the text of any exception, so a script that
                // could not be launched lands here with that exception text.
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
        private bool writeFile(byte[] hexValue)
        {
            try
            {
                // The path sits in the arduino folder that runBatFile uses as its working
                // directory. An existing file is deleted before a fresh one is created.
                string hexFilePath = System.Windows.Forms.Application.StartupPath + "\\arduino\\upload.hex";
                if (File.Exists(hexFilePath))
                    File.Delete(hexFilePath);

                FileStream fs = new FileStream(hexFilePath, FileMode.Create);
                fs.Write(hexValue, 0, hexValue.Length);

                fs.Flush();
                fs.Close();
            }
            catch (Exception)
            {
                // Any exception, for example a missing arduino folder, is reported only as false.
                // The exception itself is not logged.
                return false;
            }

            return true;
        }
        /// <summary>
        /// Runs cmd.exe with "/k upload.bat" in the arduino folder under the startup path. It
        /// returns the script's whole standard output, or "exec error:" followed by the exception
        /// text if starting or reading the process throws.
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
                    // This later assignment of true is the one in effect when the process starts.
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    process.Start();
                    // Asynchronous reading keeps standard error drained while standard output is
                    // read synchronously below, so a full error pipe cannot stall the child. No
                    // handler is attached, so the error lines are dropped.
                    process.BeginErrorReadLine();
                    //截取输出流
                    StreamReader reader = process.StandardOutput;
                    // ReadToEnd blocks until the child closes its standard output. WaitForExit
                    // then waits for the process itself to end.
                    strOutput = reader.ReadToEnd();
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

        private async Task<JToken> Read(JObject parameters)
        {
            return new JObject();
        }

        private string Request(string url, string data)
        {
            string result = string.Empty;
            try
            {
                byte[] bytes = System.Text.UTF8Encoding.UTF8.GetBytes(data);

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;

                request.Proxy = null;//default using proxy to visit url, will proxy exception so none proxy 
                request.KeepAlive = false; //close form visit

                using (Stream outputStream = request.GetRequestStream())
                {
                    outputStream.Write(bytes, 0, bytes.Length);
                }

                using (WebResponse response = request.GetResponse())
                {
                    StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("utf-8"));
                    result = reader.ReadToEnd();
                    reader.Close();
                    reader.Dispose();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }
    }
}
