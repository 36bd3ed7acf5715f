/*
 * Drives the burn endpoints end to end. A sketch is sent with the "complie" call, the call itself
 * answers without error, and results arrive as notifications carrying compileMsg and
 * compileStatus. The first test checks a failing compile, a passing compile, the hex written under
 * the program's arduino folder, and the upload report when no board is found. The second puts a
 * noisy cmd.exe first on PATH. The third calls the circlebit and calvotro paths with empty params.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace zenmetia.Tests
{
    /// <summary>
    /// Compiles go to the stand-in compile service (tests/App.config), uploads to the stand-in
    /// cmd.exe, which finds no board here.
    /// </summary>
    [Collection("Program")]
    public class BurnTests
    {
        [Theory]
        [InlineData("/burn", "upload.hex", "No circlebit found, please plugin the hardware!")]
        [InlineData("/futurebitburn", "futurebitupload.hex", "No futurebit found, please plugin the hardware!")]
        public async Task ASketchIsCompiledWrittenAndUploaded(string path, string hexFile, string uploadResult)
        {
            // The hex is deleted first. Its absence after the first call shows that a failed
            // compile writes nothing, and its presence after the second shows that call wrote it.
            var hexPath = Path.Combine(Application.StartupPath, "arduino", hexFile);
            File.Delete(hexPath);
            using (var page = await Page.Open(path))
            {
                var answer = await page.Call(1, "complie", new JObject { { "message", "void setup() { undeclared(); }\nvoid loop() { }\n" } });
                Assert.Null(answer["error"]);
                // A failed compile gives exactly one notification and no upload. The compiler log
                // is passed through, so its "error:" line names the undeclared function.
                var failed = Assert.Single(page.Notifications)["params"];
                Assert.Contains("error:", (string)failed["compileMsg"]);
                Assert.Contains("undeclared", (string)failed["compileMsg"]);
                Assert.False((bool)failed["compileStatus"]);
                Assert.False(File.Exists(hexPath));

                page.Notifications.Clear();
                answer = await page.Call(2, "complie", new JObject { { "message", "void setup() { pinMode(13, OUTPUT); }\nvoid loop() { digitalWrite(13, HIGH); delay(500); digitalWrite(13, LOW); delay(500); }\n" } });
                Assert.Null(answer["error"]);
                // A good compile gives two notifications in this order: the compile log, then the
                // upload result.
                Assert.Equal(2, page.Notifications.Count);
                Assert.StartsWith("Compile Successful:\n", (string)page.Notifications[0]["params"]["compileMsg"]);
                Assert.Contains("Sketch uses", (string)page.Notifications[0]["params"]["compileMsg"]);
                var hex = File.ReadAllText(hexPath);
                // The file is Intel HEX. Its first record holds 16 data bytes at address 0, and
                // its last is the end-of-file record :00000001FF.
                Assert.StartsWith(":10000000", hex);
                Assert.EndsWith(":00000001FF", hex.TrimEnd());
                Assert.Equal(uploadResult, (string)page.Notifications[1]["params"]["compileMsg"]);
                Assert.False((bool)page.Notifications[1]["params"]["compileStatus"]);
            }
        }

        /// <summary>
        /// An upload script that writes more than a pipe holds, to its output and to its errors,
        /// still reports back.
        /// </summary>
        [Theory]
        [InlineData("/burn", "No circlebit found, please plugin the hardware!")]
        [InlineData("/futurebitburn", "No futurebit found, please plugin the hardware!")]
        [InlineData("/circlebitburn", "No circlebit found, please plugin the hardware!")]
        [InlineData("/calvotroburn", "No circlebit found, please plugin the hardware!")]
        public async Task ALoudUploadScriptReportsBack(string path, string uploadResult)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "loud")).FullName;
            // The shell script is named cmd.exe and writes 100000 zero bytes to stderr, then to
            // stdout, then prints serialNotFound. It stalls unless both streams are read while it
            // runs, and only when it gets through does the last notification become the no-board
            // message.
            File.WriteAllText(Path.Combine(folder, "cmd.exe"), "#!/bin/sh\nhead -c 100000 /dev/zero >&2\nhead -c 100000 /dev/zero\necho serialNotFound\n");
            Process.Start("chmod", "+x " + Path.Combine(folder, "cmd.exe")).WaitForExit();
            var originalPath = Environment.GetEnvironmentVariable("PATH");
            // Prepending the folder, with the Unix ':' separator, puts this cmd.exe ahead of any
            // other on PATH. The finally block restores PATH for the other tests in the
            // collection.
            Environment.SetEnvironmentVariable("PATH", folder + ":" + originalPath);
            try
            {
                using (var page = await Page.Open(path))
                {
                    Assert.Null((await page.Call(1, "complie", new JObject { { "message", "void setup() { }\nvoid loop() { }\n" } }))["error"]);
                    Assert.Equal(uploadResult, (string)page.Notifications.Last()["params"]["compileMsg"]);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", originalPath);
            }
        }

        [Theory]
        [InlineData("/circlebitburn")]
        [InlineData("/circlebitliteburn")]
        [InlineData("/circlebitv2burn")]
        [InlineData("/calvotroburn")]
        public async Task ABurnWithNoBoardSaysSo(string path)
        {
            using (var page = await Page.Open(path))
            {
                // The params object is empty and carries no sketch, yet each of these paths
                // answers without error and reports the missing board in a single notification.
                var answer = await page.Call(1, "complie", new JObject());
                Assert.Null(answer["error"]);
                var message = Assert.Single(page.Notifications)["params"];
                Assert.Equal("No circlebit found, please plugin the hardware!", (string)message["compileMsg"]);
                Assert.False((bool)message["compileStatus"]);
            }
        }
    }
}
