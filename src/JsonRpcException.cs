/*
 * Carries a JSON-RPC error code, message and optional data as an exception. Factory methods give
 * the fixed codes, and ToJson builds the error object that a response carries.
 */
using System;
using Newtonsoft.Json.Linq;

namespace zenmetia
{
    /// <summary>
    /// A JSON-RPC 2.0 error. Thrown by a session's call, it is sent to the page as the call's
    /// "error" member.
    /// </summary>
    class JsonRpcException : Exception
    {
        public int Code { get; private set; }
        /// <summary>
        /// The new keyword hides Exception.Data, which is a dictionary. This property holds the
        /// JSON value sent as the error's data member instead.
        /// </summary>
        public new JToken Data { get; private set; }

        internal JsonRpcException(int code, string message, JToken data = null) : base(message)
        {
            this.Code = code;
            this.Data = data;
        }

        public static JsonRpcException ParseError(string message)
        {
            return new JsonRpcException(-32700, message);
        }

        public static JsonRpcException InvalidRequest(string message)
        {
            return new JsonRpcException(-32600, message);
        }

        public static JsonRpcException MethodNotFound(string method)
        {
            return new JsonRpcException(-32601, "Method not found: " + method);
        }

        public static JsonRpcException InternalError(string message)
        {
            return new JsonRpcException(-32603, message);
        }

        public static JsonRpcException ApplicationError(string message)
        {
            // Errors raised by a session's own work use -32500, which keeps them apart from the
            // parse, request, method and internal codes above.
            return new JsonRpcException(-32500, message);
        }

        public JObject ToJson()
        {
            var error = new JObject
            {
                new JProperty("code", this.Code),
                new JProperty("message", this.Message)
            };
            // The data member is left out when it is null. For example, ParseError("x").ToJson()
            // gives only {"code": -32700, "message": "x"}.
            if (this.Data != null)
            {
                error.Add(new JProperty("data", this.Data));
            }
            return error;
        }
    }
}
