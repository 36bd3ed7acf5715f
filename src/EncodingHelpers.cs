using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace zenmetia
{
    /// <summary>
    /// Byte buffers travel in a call's parameters as "message", with "encoding" saying how the
    /// bytes were written: "base64", or absent for UTF-8 text.
    /// </summary>
    static class EncodingHelpers
    {
        public static byte[] DecodeBuffer(JObject jsonBuffer)
        {
            var message = jsonBuffer["message"]?.ToObject<string>();
            var encoding = jsonBuffer["encoding"]?.ToObject<string>();

            switch (encoding)
            {
                case "base64":
                    return Convert.FromBase64String(message);
                case null:
                    return Encoding.UTF8.GetBytes(message);
                default:
                    throw JsonRpcException.InvalidRequest("Unsupported encoding: " + encoding);
            }
        }

        public static JObject EncodeBuffer(byte[] data, string encoding, JObject jsonBuffer = null)
        {
            if (encoding != "base64")
            {
                throw JsonRpcException.InvalidRequest("Unsupported encoding: " + encoding);
            }

            jsonBuffer = jsonBuffer ?? new JObject();
            jsonBuffer["message"] = Convert.ToBase64String(data);
            jsonBuffer["encoding"] = encoding;
            return jsonBuffer;
        }
    }
}
