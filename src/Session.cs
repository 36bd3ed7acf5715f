using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace zenmetia
{
    /// <summary>
    /// One page's JSON-RPC 2.0 conversation over its socket. The page's calls go to
    /// DidReceiveCall and are answered through its completion; SendRemoteRequest calls the page.
    /// </summary>
    abstract class Session : IDisposable
    {
        private readonly Fleck.IWebSocketConnection webSocket;
        private readonly int bufferSize;
        private readonly int maxMessageSize;
        private readonly Dictionary<int, Func<JToken, JsonRpcException, Task>> pendingRequests = new Dictionary<int, Func<JToken, JsonRpcException, Task>>();
        private int nextRequestId;

        protected Session(Fleck.IWebSocketConnection webSocket, int bufferSize, int maxMessageSize)
        {
            this.webSocket = webSocket;
            this.bufferSize = bufferSize;
            this.maxMessageSize = maxMessageSize;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        protected abstract Task DidReceiveCall(string method, JObject parameters, Func<JToken /* result */, JsonRpcException /* error */, Task> completion);

        /// <summary>
        /// A binary frame holds the UTF-8 text of one message.
        /// </summary>
        public Task OnBinary(byte[] message)
        {
            return this.OnMessage(Encoding.UTF8.GetString(message));
        }

        /// <summary>
        /// Nothing thrown here may escape: the socket's handlers are async lambdas, and an escape
        /// ends the program. A failed call is answered with its error instead.
        /// </summary>
        public async Task OnMessage(string message)
        {
            // Errors found before the message's id is known are answered with id null.
            JToken id = JValue.CreateNull();
            JsonRpcException error;
            try
            {
                if (message.Length > this.maxMessageSize)
                {
                    throw JsonRpcException.InvalidRequest("Message too long");
                }

                JObject json;
                try
                {
                    json = JObject.Parse(message);
                }
                catch (JsonException e)
                {
                    throw JsonRpcException.ParseError(e.Message);
                }

                // A call without an id is a notification and gets no answer.
                id = json["id"];
                if (json["method"] != null)
                {
                    await this.DidReceiveCall(json["method"].ToObject<string>(), json["params"] as JObject ?? new JObject(),
                        (result, callError) => this.SendResponse(id, result, callError));
                }
                else
                {
                    await this.DidReceiveResponse(json);
                }
                return;
            }
            catch (JsonRpcException e)
            {
                error = e;
            }
            catch (Exception e)
            {
                error = JsonRpcException.InternalError(e.Message);
            }

            try
            {
                await this.SendResponse(id, null, error);
            }
            catch (Exception)
            {
                // The socket is gone; there is nobody left to tell.
            }
        }

        protected void SendRemoteRequest(string method, JObject parameters, Func<JToken /* result */, JsonRpcException /* error */, Task> completion = null)
        {
            var request = new JObject
            {
                new JProperty("jsonrpc", "2.0"),
                new JProperty("method", method),
                new JProperty("params", parameters)
            };

            // Without a completion the call is a notification: it has no id and no answer.
            if (completion != null)
            {
                lock (this.pendingRequests)
                {
                    request["id"] = this.nextRequestId;
                    this.pendingRequests[this.nextRequestId++] = completion;
                }
            }
            this.Send(request);
        }

        private async Task DidReceiveResponse(JObject response)
        {
            Func<JToken, JsonRpcException, Task> completion;
            lock (this.pendingRequests)
            {
                var id = response["id"]?.ToObject<int?>();
                if (id == null || !this.pendingRequests.TryGetValue(id.Value, out completion))
                {
                    throw JsonRpcException.InvalidRequest("Not a call or an answer to one");
                }
                this.pendingRequests.Remove(id.Value);
            }

            var error = response["error"] as JObject;
            await completion(response["result"], error == null ? null :
                new JsonRpcException(error["code"].ToObject<int>(), error["message"]?.ToObject<string>(), error["data"]));
        }

        private Task SendResponse(JToken id, JToken result, JsonRpcException error)
        {
            if (id == null)
            {
                return Task.CompletedTask;
            }

            var response = new JObject
            {
                new JProperty("jsonrpc", "2.0"),
                new JProperty("id", id)
            };
            if (error != null)
            {
                response.Add(new JProperty("error", error.ToJson()));
            }
            else
            {
                response.Add(new JProperty("result", result));
            }
            return this.Send(response);
        }

        private Task Send(JObject message)
        {
            var writer = new StringWriter(new StringBuilder(this.bufferSize));
            using (var jsonWriter = new JsonTextWriter(writer))
            {
                message.WriteTo(jsonWriter);
            }
            return this.webSocket.Send(writer.ToString());
        }
    }
}
