// Stand-in for the online compile service that the burn sessions post sketches to (it can't be
// reached here). It serves POST /arduino/v2/api/compile on http://127.0.0.1:20112/ and hands the
// sketch on to Debian's arduino-builder. The answer is 200 {"hex": base64 of the .hex file, "log"}
// when the sketch compiles, 200 {"log"} when it doesn't, and 400 for a request with no file.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CompileServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:20112/");
            listener.Start();
            Console.WriteLine("Compile server listening on http://127.0.0.1:20112/");
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Compile(context);
                }
                catch (Exception e)
                {
                    Answer(context, 500, new JObject { { "log", e.Message } });
                }
            }
        }

        static void Compile(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/arduino/v2/api/compile")
            {
                Answer(context, 404, new JObject { { "log", "Not found" } });
                return;
            }

            JObject request;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                request = JObject.Parse(reader.ReadToEnd());
            }

            // BurnSession sends "fqbn" and "files"; FutureBitBurnSession sends "language" and
            // "sourceFiles". Each file is {"name": "<sketch>/<sketch>.ino", "content"}.
            var fqbn = (string)(request["fqbn"] ?? request["language"]);
            var files = (request["files"] ?? request["sourceFiles"]) as JArray;
            if (fqbn == null || files == null || files.Count == 0)
            {
                Answer(context, 400, new JObject { { "log", "No file to compile" } });
                return;
            }

            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                string sketch = null;
                foreach (var file in files)
                {
                    var path = Path.Combine(folder, (string)file["name"]);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, (string)file["content"]);
                    if (sketch == null && path.EndsWith(".ino"))
                    {
                        sketch = path;
                    }
                }
                var build = Directory.CreateDirectory(Path.Combine(folder, "build")).FullName;

                // Debian 12's core uses DECIMAL_DIG, which its gcc-avr lacks.
                var arguments = string.Format(
                    "-hardware /usr/share/arduino-builder -hardware /usr/share/arduino/hardware -tools /usr/bin -fqbn \"{0}\" -prefs=compiler.cpp.extra_flags=-DDECIMAL_DIG=17 -build-path \"{1}\" \"{2}\"",
                    fqbn, build, sketch);
                var startInfo = new ProcessStartInfo("arduino-builder", arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var process = Process.Start(startInfo))
                {
                    var errors = process.StandardError.ReadToEndAsync();
                    var log = process.StandardOutput.ReadToEnd() + errors.Result;
                    process.WaitForExit();

                    var answer = new JObject { { "log", log } };
                    var hex = Path.Combine(build, Path.GetFileName(sketch) + ".hex");
                    if (process.ExitCode == 0 && File.Exists(hex))
                    {
                        answer.Add("hex", Convert.ToBase64String(File.ReadAllBytes(hex)));
                    }
                    Answer(context, 200, answer);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        static void Answer(HttpListenerContext context, int status, JObject answer)
        {
            var body = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
