// Stand-in for the Fleck WebSocket server library (not served by the package registry here):
// only the members zenmetia calls, with Fleck's way of handing each socket to the program. The
// WebSocket protocol itself is deniszykov.WebSocketListener's.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using vtortola.WebSockets;
using vtortola.WebSockets.Rfc6455;

namespace Fleck
{
    public interface IWebSocketConnectionInfo
    {
        string Path { get; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<byte[]> OnBinary { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        Task Send(string message);
        void Close();
    }

    public class WebSocketServer : IDisposable
    {
        private readonly WebSocketListener listener;

        public WebSocketServer(string location)
        {
            var uri = new Uri(location);
            var options = new WebSocketListenerOptions { PingMode = PingMode.Manual };
            options.Standards.RegisterRfc6455();
            // The transport's own default, a 1 KiB socket buffer, takes seconds over a sketch.
            options.Transports.ConfigureTcp(tcp => tcp.ReceiveBufferSize = tcp.SendBufferSize = 65536);
            this.listener = new WebSocketListener(new IPEndPoint(IPAddress.Parse(uri.Host), uri.Port), options);
        }

        /// <summary>
        /// Each accepted socket is handed to <paramref name="config"/>, which sets its handlers;
        /// then it opens, and its messages are read until it closes.
        /// </summary>
        public void Start(Action<IWebSocketConnection> config)
        {
            this.listener.StartAsync().Wait();
            Task.Run(async () =>
            {
                while (this.listener.IsStarted)
                {
                    try
                    {
                        var socket = await this.listener.AcceptWebSocketAsync(CancellationToken.None);
                        if (socket != null)
                        {
                            var connection = new WebSocketConnection(socket);
                            var serving = Task.Run(() => connection.Serve(config));
                        }
                    }
                    catch (Exception)
                    {
                        // A failed handshake ends only that socket.
                    }
                }
            });
        }

        public void Dispose()
        {
            this.listener.StopAsync().Wait();
            this.listener.Dispose();
        }
    }

    class WebSocketConnection : IWebSocketConnection, IWebSocketConnectionInfo
    {
        private readonly WebSocket socket;
        private readonly object sendLock = new object();
        private Task lastSend = Task.CompletedTask;

        public WebSocketConnection(WebSocket socket)
        {
            this.socket = socket;
            this.OnOpen = () => { };
            this.OnClose = () => { };
            this.OnMessage = message => { };
            this.OnBinary = message => { };
        }

        public Action OnOpen { get; set; }
        public Action OnClose { get; set; }
        public Action<string> OnMessage { get; set; }
        public Action<byte[]> OnBinary { get; set; }
        public IWebSocketConnectionInfo ConnectionInfo { get { return this; } }
        public string Path { get { return this.socket.HttpRequest.RequestUri.OriginalString; } }

        /// <summary>
        /// Messages leave in the order they were given, one after the other.
        /// </summary>
        public Task Send(string message)
        {
            lock (this.sendLock)
            {
                this.lastSend = this.lastSend.ContinueWith(previous => this.socket.WriteStringAsync(message, CancellationToken.None)).Unwrap();
                return this.lastSend;
            }
        }

        public void Close()
        {
            this.socket.CloseAsync();
        }

        internal async Task Serve(Action<IWebSocketConnection> config)
        {
            var opened = false;
            try
            {
                config(this);
                if (this.socket.IsConnected)
                {
                    opened = true;
                    this.OnOpen();
                }
                while (this.socket.IsConnected)
                {
                    var stream = await this.socket.ReadMessageAsync(CancellationToken.None);
                    if (stream == null)
                    {
                        break;
                    }
                    using (stream)
                    {
                        var buffer = new MemoryStream();
                        await stream.CopyToAsync(buffer);
                        if (stream.MessageType == WebSocketMessageType.Text)
                        {
                            this.OnMessage(Encoding.UTF8.GetString(buffer.ToArray()));
                        }
                        else
                        {
                            this.OnBinary(buffer.ToArray());
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A broken socket closes like any other.
            }
            if (opened)
            {
                this.OnClose();
            }
            this.socket.Dispose();
        }
    }
}
