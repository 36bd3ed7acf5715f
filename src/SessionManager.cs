/*
 * Tracks open websocket connections and ties each connection's events to a session made by the
 * supplied delegate, which receives its messages and is disposed on close.
 */
using System;

namespace zenmetia
{
    class SessionManager
    {
        public int ActiveSessionCount { get; private set; }
        private readonly Func<Fleck.IWebSocketConnection, Session> _sessionCreationDelegate;

        internal SessionManager(Func<Fleck.IWebSocketConnection, Session> sessionCreationDelegate)
        {
            this.ActiveSessionCount = 0;
            this._sessionCreationDelegate = sessionCreationDelegate;
        }

        /// <summary>
        /// The session is created as soon as the client connects, before OnOpen; the count changes
        /// under a lock so that concurrent callbacks keep it consistent.
        /// </summary>
        public void ClientDidConnect(Fleck.IWebSocketConnection webSocket) {
            var session = this._sessionCreationDelegate.Invoke(webSocket);

            webSocket.OnOpen = () => {
                lock (this) this.ActiveSessionCount += 1;
                App.Current.UpdateIconText();
            };

            webSocket.OnMessage = async (message) => await session.OnMessage(message);

            webSocket.OnBinary = async (message) => await session.OnBinary(message);

            webSocket.OnClose = () =>
            {
                lock (this) this.ActiveSessionCount -= 1;
                App.Current.UpdateIconText();
                session.Dispose();
                session = null;
            };

        }
    }
}
