/*
 * Checks the running program through real page sockets. Sessions on known paths must be counted on
 * the tray icon and drop off when closed, a socket on an unknown path must be closed, and failed
 * calls must be answered with their JSON-RPC codes while the session keeps serving. The App comes
 * from the Program fixture shared by the "Program" collection.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace zenmetia.Tests
{
    [Collection("Program")]
    public class AppTests
    {
        private readonly Program program;

        public AppTests(Program program)
        {
            this.program = program;
        }

        private void WaitForIconText(string text)
        {
            var watch = Stopwatch.StartNew();
            // Sessions open and close on the server's own threads, after the socket itself, so the
            // test polls for up to ten seconds. The final Assert then reports the last text seen.
            while (this.program.App.notifyIcon.Text != text && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(50);
            }
            Assert.Equal(text, this.program.App.notifyIcon.Text);
        }

        [Fact]
        public async Task ASocketOnAKnownPathIsCountedOnTheIconWhileOpen()
        {
            this.WaitForIconText("zenmetia: 0 open sessions");
            using (await Page.Open("/burn"))
            using (await Page.Open("/cbserialport"))
            {
                this.WaitForIconText("zenmetia: 2 open sessions");
            }
            this.WaitForIconText("zenmetia: 0 open sessions");
        }

        [Fact]
        public async Task ASocketOnAnUnknownPathIsClosed()
        {
            using (var page = await Page.Open("/nosuchpath"))
            {
                // The server closes the socket without sending anything, so nothing is received.
                Assert.Null(await page.Receive());
            }
            this.WaitForIconText("zenmetia: 0 open sessions");
        }

        [Fact]
        public async Task FailedCallsAreAnsweredWithTheirErrorAndTheSessionGoesOn()
        {
            using (var page = await Page.Open("/serialport"))
            {
                var error = (await page.Call(1, "nosuch", new JObject()))["error"];
                Assert.Equal(-32601, (int)error["code"]);

                await page.Send("not json");
                var answer = await page.Receive();
                // Text that does not parse has no id to read, so the error answer carries id null.
                Assert.Equal(JTokenType.Null, answer["id"].Type);
                Assert.Equal(-32700, (int)answer["error"]["code"]);

                // This is 1048577 characters, one more than 1048576, and it is answered through
                // the length check with -32600.
                await page.Send(new string(' ', 1048577));
                Assert.Equal(-32600, (int)(await page.Receive())["error"]["code"]);

                // A peripheralId that is no string makes the call throw something other than a
                // JsonRpcException.
                error = (await page.Call(2, "connect", new JObject { { "peripheralId", new JObject() } }))["error"];
                // OnMessage turns any exception other than a JsonRpcException into -32603 with
                // that exception's own message, so the message is not empty.
                Assert.Equal(-32603, (int)error["code"]);
                Assert.NotEmpty((string)error["message"]);

                // This call succeeds, which shows that the earlier failures left the session
                // serving.
                var answered = await page.Call(3, "discover", new JObject());
                Assert.Null(answered["error"]);
            }
        }
    }
}
