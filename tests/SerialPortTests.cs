/*
 * These tests check the serial-port sessions in two ways. The theory opens a page on each socket
 * path of the shared Program and walks through send before connect, discover, a failed connect, a
 * real connect to COM3, and a send whose bytes are read back at the board end of the socat pair.
 * The two facts build a session directly on a recording Connection, write chunks from the board,
 * and compare what the session forwards. ReceiveFromBoard reaches the private serialPort field and
 * the SerialPortDataReceived method by reflection, so renaming either breaks it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace zenmetia.Tests
{
    [Collection("Program")]
    public class SerialPortTests
    {
        /// <summary>
        /// Opens the board end of the pty pair; the 5000 ms ReadTimeout makes a Read throw rather
        /// than hang if nothing arrives.
        /// </summary>
        private static SerialPort OpenBoard()
        {
            var board = new SerialPort("board") { ReadTimeout = 5000 };
            board.Open();
            return board;
        }

        [Theory]
        [InlineData("/serialport")]
        [InlineData("/cbserialport")]
        public async Task APageFindsTheBoardConnectsAndSendsToIt(string path)
        {
            using (var board = OpenBoard())
            using (var page = await Page.Open(path))
            {
                // No port is open yet, so send must fail.
                var error = (await page.Call(1, "send", new JObject { { "message", "AQ==" }, { "encoding", "base64" } }))["error"];
                Assert.Equal("Not connected to peripheral", (string)error["message"]);

                // The discovered port arrives as a notification before the answer, so Call has
                // kept it in Notifications; Single requires exactly one.
                Assert.Null((await page.Call(2, "discover", new JObject()))["error"]);
                var peripheral = Assert.Single(page.Notifications);
                Assert.Equal("didDiscoverPeripheral", (string)peripheral["method"]);
                Assert.Equal("COM3", (string)peripheral["params"]["peripheralId"]);
                Assert.StartsWith("COM3 - ", (string)peripheral["params"]["name"]);
                Assert.Equal(0, (int)peripheral["params"]["rssi"]);

                // socat creates no COM9, so opening it fails.
                error = (await page.Call(3, "connect", new JObject { { "peripheralId", "COM9" } }))["error"];
                Assert.Equal("Cannot open serial port", (string)error["message"]);

                Assert.Null((await page.Call(4, "connect", new JObject { { "peripheralId", "COM3" } }))["error"]);
                var sent = await page.Call(5, "send", new JObject { { "message", "8H4B9w==" }, { "encoding", "base64" } });
                // The result is the byte count sent, four here, matching the bytes checked below.
                Assert.Equal(4, (int)sent["result"]);
                var bytes = new byte[4];
                // Read may return fewer bytes than asked, so the loop adds each partial count
                // until all four have arrived.
                for (var count = 0; count < bytes.Length; count += board.Read(bytes, count, bytes.Length - count))
                {
                }
                Assert.Equal(new byte[] { 0xF0, 0x7E, 0x01, 0xF7 }, bytes);

                // An encoding other than base64 is rejected with -32600, the JSON-RPC
                // invalid-request code.
                error = (await page.Call(6, "send", new JObject { { "message", "AQ==" }, { "encoding", "hex" } }))["error"];
                Assert.Equal(-32600, (int)error["code"]);
            }
        }

        [Fact]
        public async Task SerialPortSessionPassesOnWholeF0ToF7Messages()
        {
            // The leading 0x41 lies outside any F0…F7 frame and must not be forwarded; only the
            // framed four bytes are.
            var messages = await ReceiveFromBoard(connection => new SerialPortSession(connection), new byte[] { 0x41, 0xF0, 0x7E, 0x01, 0xF7 });
            Assert.Equal(new[] { "8H4B9w==" }, messages);
        }

        [Fact]
        public async Task CBSerialPortSessionPassesOnWholeLines()
        {
            // "cd" has no newline until the second chunk supplies 0x0A, so the session must hold
            // it until then; each expected line keeps its newline.
            var messages = await ReceiveFromBoard(connection => new CBSerialPortSession(connection), Encoding.ASCII.GetBytes("ab\ncd"), new byte[] { 0x0A });
            Assert.Equal(new[] { "YWIK", "Y2QK" }, messages);
        }

        /// <summary>
        /// Mono's SerialPort never raises DataReceived, so each chunk the board writes is handed
        /// to the session's handler as the event would, once it waits on the session's port.
        /// The session connects twice, as a page may, and must close the first port. Returns the
        /// messages the session sends the page.
        /// </summary>
        private static async Task<List<string>> ReceiveFromBoard(Func<Fleck.IWebSocketConnection, Session> createSession, params byte[][] chunks)
        {
            var connection = new Connection();
            using (var board = OpenBoard())
            using (var session = createSession(connection))
            {
                var connect = new JObject { { "jsonrpc", "2.0" }, { "id", 1 }, { "method", "connect" }, { "params", new JObject { { "peripheralId", "COM3" } } } }.ToString();
                // The field is read after the first connect so that the port it opened can be
                // checked after the second.
                await session.OnMessage(connect);
                var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                var field = session.GetType().GetField("serialPort", flags);
                var first = (SerialPort)field.GetValue(session);
                await session.OnMessage(connect);
                // A second connect must close the earlier port rather than leave it open.
                Assert.False(first.IsOpen);
                var port = (SerialPort)field.GetValue(session);
                foreach (var chunk in chunks)
                {
                    board.Write(chunk, 0, chunk.Length);
                    var watch = Stopwatch.StartNew();
                    // Waits up to 5 s until the whole chunk is readable; otherwise the handler
                    // might see only part of it.
                    while (port.BytesToRead < chunk.Length && watch.Elapsed < TimeSpan.FromSeconds(5))
                    {
                        Thread.Sleep(10);
                    }
                    session.GetType().GetMethod("SerialPortDataReceived", flags).Invoke(session, new object[] { port, null });
                }
            }
            // Only didReceiveMessage notifications are kept; answers to connect are dropped.
            return connection.Sent.Select(JObject.Parse)
                .Where(message => (string)message["method"] == "didReceiveMessage")
                .Select(message => (string)message["params"]["message"]).ToList();
        }

        /// <summary>
        /// Records each text the session sends instead of writing to a socket; its other members do
        /// nothing.
        /// </summary>
        private sealed class Connection : Fleck.IWebSocketConnection
        {
            public List<string> Sent { get; } = new List<string>();
            public Action OnOpen { get; set; }
            public Action OnClose { get; set; }
            public Action<string> OnMessage { get; set; }
            public Action<byte[]> OnBinary { get; set; }
            public Fleck.IWebSocketConnectionInfo ConnectionInfo { get { return null; } }

            public Task Send(string message)
            {
                this.Sent.Add(message);
                return Task.CompletedTask;
            }

            public void Close()
            {
            }
        }
    }
}
