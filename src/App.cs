/*
 * Runs a tray program that listens for WebSocket pages on a fixed local address and sends each new
 * socket to a session manager chosen by the socket's request path. Each of the eight managers is
 * built with a factory for its own session kind, and the three circlebit paths share one session
 * class that differs only in kit type. The managers' open-session counts are summed into the tray
 * icon's tooltip by UpdateIconText. Main runs the message loop until the menu's Exit item ends it,
 * and disposal then stops the server before it removes the icon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace zenmetia
{
    /// <summary>
    /// The tray program. Its icon counts the open page sessions; its WebSocket server hands each
    /// socket to the session manager of the socket's path and closes a socket on any other path.
    /// </summary>
    class App : ApplicationContext
    {
        private const string Location = "ws://127.0.0.1:20111";

        internal static App Current { get; private set; }

        internal readonly NotifyIcon notifyIcon;
        private readonly Dictionary<string, SessionManager> sessionManagers;
        private readonly Fleck.WebSocketServer server;

        internal App()
        {
            // Current is assigned before anything else, so any code reaching the app through
            // App.Current sees this instance. A second App would replace it.
            Current = this;

            var menu = new ContextMenuStrip();
            menu.Items.Add("Exit", null, (sender, e) => this.ExitThread());
            this.notifyIcon = new NotifyIcon { Icon = SystemIcons.Application, ContextMenuStrip = menu, Visible = true };

            this.sessionManagers = new Dictionary<string, SessionManager>
            {
                { "/serialport", new SessionManager(webSocket => new SerialPortSession(webSocket)) },
                { "/cbserialport", new SessionManager(webSocket => new CBSerialPortSession(webSocket)) },
                { "/burn", new SessionManager(webSocket => new BurnSession(webSocket)) },
                { "/futurebitburn", new SessionManager(webSocket => new FutureBitBurnSession(webSocket)) },
                { "/calvotroburn", new SessionManager(webSocket => new CalvoTroBurnSession(webSocket)) },
                { "/circlebitburn", new SessionManager(webSocket => new CircleBitBurnSession(webSocket, CircleBitType.Suite)) },
                { "/circlebitliteburn", new SessionManager(webSocket => new CircleBitBurnSession(webSocket, CircleBitType.Lite)) },
                { "/circlebitv2burn", new SessionManager(webSocket => new CircleBitBurnSession(webSocket, CircleBitType.SuiteV2)) }
            };
            // This sets "zenmetia: 0 open sessions" before any socket can arrive, because the
            // server is only started below.
            this.UpdateIconText();

            this.server = new Fleck.WebSocketServer(Location);
            this.server.Start(webSocket =>
            {
                SessionManager sessionManager;
                // The lookup uses the dictionary's default comparer, which is exact and
                // case-sensitive. So "/burn" reaches a BurnSession, while "/Burn" or "/burn/"
                // falls to the else branch and is closed.
                if (this.sessionManagers.TryGetValue(webSocket.ConnectionInfo.Path, out sessionManager))
                {
                    sessionManager.ClientDidConnect(webSocket);
                }
                else
                {
                    webSocket.Close();
                }
            });
        }

        internal void UpdateIconText()
        {
            // For example, one /burn session and two /serialport sessions give "zenmetia: 3 open
            // sessions".
            this.notifyIcon.Text = "zenmetia: " + this.sessionManagers.Values.Sum(manager => manager.ActiveSessionCount) + " open sessions";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The server is stopped first, so no socket is handed to a manager while the icon
                // is being removed.
                this.server.Dispose();
                this.notifyIcon.Dispose();
            }
            base.Dispose(disposing);
        }

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Application.Run returns once ExitThread is called from the Exit item, and the using
            // block then disposes the App.
            using (var app = new App())
            {
                Application.Run(app);
            }
        }
    }
}
