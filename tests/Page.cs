using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace zenmetia.Tests
{
    /// <summary>
    /// The running program, as the tests share it: the App with its tray icon and server, a board
    /// stand-in (a socat pty pair: COM3 for the program, board for the board) in the working
    /// directory, and the arduino/ folder next to the program (the test host, here).
    /// </summary>
    public sealed class Program : IDisposable
    {
        private readonly Process socat;

        public Program()
        {
            Directory.CreateDirectory(Path.Combine(Application.StartupPath, "arduino"));
            this.socat = Process.Start("socat", "pty,raw,echo=0,link=COM3 pty,raw,echo=0,link=board");
            while (!File.Exists("COM3") || !File.Exists("board"))
            {
                Thread.Sleep(50);
            }
            // The tests await on threads with no message loop: WinForms must not take them over.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            this.App = new App();
        }

        internal App App { get; private set; }

        public void Dispose()
        {
            this.App.Dispose();
            this.socat.Kill();
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<Program>
    {
    }

    /// <summary>
    /// A web page's end of one socket.
    /// </summary>
    sealed class Page : IDisposable
    {
        private readonly ClientWebSocket socket = new ClientWebSocket();

        public static async Task<Page> Open(string path)
        {
            var page = new Page();
            await page.socket.ConnectAsync(new Uri("ws://127.0.0.1:20111" + path), CancellationToken.None);
            return page;
        }

        public List<JObject> Notifications { get; } = new List<JObject>();

        public Task Send(string text)
        {
            return this.socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        /// <summary>
        /// The next message, or null when the program closes the socket.
        /// </summary>
        public async Task<JObject> Receive()
        {
            var message = new MemoryStream();
            var buffer = new byte[4096];
            WebSocketReceiveResult result;
            do
            {
                var receiving = this.socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                Assert.Same(receiving, await Task.WhenAny(receiving, Task.Delay(TimeSpan.FromSeconds(60))));
                result = await receiving;
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            return result.MessageType == WebSocketMessageType.Close ? null : JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
        }

        /// <summary>
        /// Calls the program and returns its answer; what it sends before that is kept in
        /// Notifications.
        /// </summary>
        public async Task<JObject> Call(int id, string method, JObject parameters)
        {
            await this.Send(new JObject { { "jsonrpc", "2.0" }, { "id", id }, { "method", method }, { "params", parameters } }.ToString());
            while (true)
            {
                var message = await this.Receive();
                if (message["id"] != null)
                {
                    Assert.Equal(id, (int)message["id"]);
                    return message;
                }
                this.Notifications.Add(message);
            }
        }

        public void Dispose()
        {
            this.socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ContinueWith(closing => this.socket.Dispose());
        }
    }
}
