/*
 * Compiles Arduino source through a remote HTTP compile service and flashes the result to a board.
 * The complie call posts the source and decodes the returned base64 hex image. It then writes that
 * image to a fixed file under the application's arduino folder and runs a batch script there to
 * upload it. Progress and failures are reported as compileMsg notifications, and each path that
 * completes returns null as the call's result.
 */
using System;
using System.Net.Http;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;

using Fleck;
using log4net;
using System.Security.Principal;
using System.Reflection;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using System.Management;
using System.Windows.Forms;
using System.Net.Http.Headers;

namespace zenmetia
{
	internal class FutureBitBurnSession: Session
	{
		private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private const int MinimumSignalStrength = -70;
		private const int SignalStrengthMargin = 5;
		private const int OutOfRangeTimeout = 2000;
		private static readonly HttpClient httpClient = new HttpClient();

		internal FutureBitBurnSession(IWebSocketConnection webSocket)
			: base(webSocket,4096,1048576) {
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}
		
		protected override async Task DidReceiveCall(string method, JObject parameters, Func<JToken, JsonRpcException, Task> completion)
		{
			switch(method)
			{	
				// The method name is matched exactly as spelled here, so clients must send
				// "complie".
				case "complie":
					await completion(await Complie(parameters), null);
					break;
				default:
					throw JsonRpcException.MethodNotFound(method);
			}
		}

		private async Task<JToken> Complie(JObject  parameters)
		{
			logger.Info("Complie begin");
			var buffer = EncodingHelpers.DecodeBuffer(parameters);
			// A fresh GUID in "N" form (32 hex digits, no hyphens) names both the sketch folder
			// and its .ino file, so each request gets its own project path.
			string projectName = Guid.NewGuid().ToString("N");
			var requestObj = new
			{
				language = "arduino:avr:uno",
				sourceFiles = new[]
				{
					new
					{
						content = parameters["message"].ToString(),
						name = projectName + "/" + projectName + ".ino"
					}
				},
				config = new
				{
					asyncCompile = false,
					convertIno = false
				},
				excludeFiles = new string[0]
			};
			HttpContent httpContent = new StringContent(JsonConvert.SerializeObject(requestObj), Encoding.UTF8, "application/json");
			httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
			// The endpoint comes from the FutureBitCompileUrl app setting. ConfigureAwait(false)
			// lets the rest of this method continue on a thread-pool thread.
			HttpResponseMessage response = await httpClient.PostAsync(System.Configuration.ConfigurationManager.AppSettings["FutureBitCompileUrl"], httpContent).ConfigureAwait(false);
			
			var result = await response.Content.ReadAsStringAsync();
			var sendparameter = new JObject();
			// A non-200 status ends the call after one generic failure notice; the response body
			// goes only to the log.
			if (response.StatusCode != System.Net.HttpStatusCode.OK)
			{
                logger.Error(string.Format("Complie Failed, HttpStatusCode:{0}, result:{1}", response.StatusCode, result));
                sendparameter.Add(new JProperty("compileMsg", "Compile Failed." ));
				sendparameter.Add(new JProperty("compileStatus", false));
				SendRemoteRequest("compileMsg", sendparameter, null);
				return null;
			}
			var jsonResult = JObject.Parse(result);
			byte[] hexFile = null;
			string log = string.Empty;
			// A response counts as a success only if it carries a hex field. The log, when
			// present, becomes the failure text or follows the success banner.
			if (jsonResult["hex"] != null)
			{
				hexFile = Convert.FromBase64String(jsonResult["hex"].ToString());
			}
			if (jsonResult["log"] != null)
			{
				log = jsonResult["log"].ToString();
			}

			if(hexFile == null)
			{
				logger.Info("Complie failed");
				sendparameter.Add(new JProperty("compileMsg", string.IsNullOrEmpty(log) ? "Compile Failed." : log));
				sendparameter.Add(new JProperty("compileStatus", false));
				SendRemoteRequest("compileMsg", sendparameter, null);
				return null;
			}
			logger.Info("Complie successful");
			
			// This success notice has no compileStatus, and the upload steps that follow may still
			// send a failure afterwards.
			sendparameter.Add(new JProperty("compileMsg", "Compile Successful:\n" + log));
			SendRemoteRequest("compileMsg", sendparameter, null);
			bool isWriteCorrect = writeFile(hexFile);
			if(!isWriteCorrect)
			{
				JObject writeFileparameter = new JObject();
				writeFileparameter.Add(new JProperty("compileMsg", "hex file write failed"));
				writeFileparameter.Add(new JProperty("compileStatus", false));
				SendRemoteRequest("compileMsg", writeFileparameter, null);
				return null;
			}
			string batRunData = runBatFile();
			var runbatParameter = new JObject();
			// The script output is searched for marker strings. A not-found marker is reported as
			// a missing board. "exec error:" also matches the text that runBatFile returns when
			// the launch throws.
			if (batRunData.Contains("serialNotFound") || batRunData.Contains("bootloaderSerialNotFound"))
			{
				runbatParameter = new JObject
				{
					new JProperty("compileMsg", "No futurebit found, please plugin the hardware!"),
					new JProperty("compileStatus", false)
				};
				SendRemoteRequest("compileMsg", runbatParameter, null);
				return null;
			}
			else if (batRunData.Contains("exec error:"))
			{
				runbatParameter = new JObject
				{
					new JProperty("compileMsg", "Upload Failed:" + batRunData),
					new JProperty("compileStatus", false)
				};
				SendRemoteRequest("compileMsg", runbatParameter, null);
				return null;
			}
			runbatParameter = new JObject
			{
				new JProperty("compileMsg", "Upload Successfully!")
			};
			SendRemoteRequest("compileMsg", runbatParameter, null);
			return null;
		}

		private  bool writeFile(byte[] hexValue)
        {
			try
			{
				// Every compile writes to this same path, next to the directory the upload script
				// runs in.
				string filePath = Application.StartupPath + "\\arduino\\futurebitupload.hex";
				if (File.Exists(filePath)) File.Delete(filePath);
				FileStream fileStream = new FileStream(filePath, FileMode.Create);
				fileStream.Write(hexValue, 0, hexValue.Length);
				fileStream.Flush();
				fileStream.Close();
			}
			catch (Exception) 	
			{
				// Any IO failure becomes false, which Complie reports as a hex write failure.
				return false;	
			} 	
			return true;
		}

		private string runBatFile()
        {
			Process proc = null;
            try
            {
				string output = string.Empty;
                using (proc = new Process())
                {
					proc.StartInfo.WorkingDirectory = Application.StartupPath + "\\arduino";
					proc.StartInfo.FileName = "cmd.exe";
					proc.StartInfo.Arguments = "/k futurebitUpload.bat";
					proc.StartInfo.CreateNoWindow = false;
					proc.StartInfo.RedirectStandardOutput = true;
					proc.StartInfo.RedirectStandardError = true;
					proc.StartInfo.UseShellExecute = false;
					proc.StartInfo.CreateNoWindow = true;
					proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					proc.Start();
					proc.BeginErrorReadLine();
					// Standard output is read to its end before WaitForExit, so the child cannot
					// stall on a full output pipe while this thread waits.
					StreamReader reader = proc.StandardOutput;
					output = reader.ReadToEnd();
					proc.WaitForExit();
					logger.Info(output);
					proc.Close();
                    return output;
                }
            }
			catch (Exception e)
			{
				return "exec error:" + e.ToString();
			}
        }
	}
}
