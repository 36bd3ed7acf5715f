/*
 * Bridges a websocket JSON-RPC session to a serial port. "discover" queries WMI for working Plug
 * and Play entities whose caption names a COM port and reports each one as a peripheral. "connect"
 * opens the chosen port and "send" writes decoded bytes to it, so "send" only works after a
 * successful "connect". Incoming bytes raise the port's DataReceived event and collect in a shared
 * buffer from a 0xF0 byte to a 0xF7 byte, and each finished frame is pushed to the client as
 * "didReceiveMessage".
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

using log4net;

namespace zenmetia
{
    class SerialPortSession : Session
    {
        /// <summary>
        /// Holds the WMI identifiers and description of one entity, plus the COM port name taken
        /// from its caption; every value is set once in the constructor.
        /// </summary>
        private class USBDeviceInfo
        {
            public USBDeviceInfo(string deviceID, string pnpDeviceID, string description, string portName)
            {
                DeviceID = deviceID;
                PnpDeviceID = pnpDeviceID;
                Description = description;
                PortName = portName;
            }
            public string DeviceID { get; private set; }
            public string PnpDeviceID { get; private set; }
            public string Description { get; private set; }
            public string PortName { get; private set; }
        }

        private const int BaudRate = 57600;

        private SerialPort serialPort;
        /// <summary>
        /// Collects the frame being received; it stays empty until a 0xF0 start byte arrives, and
        /// only the DataReceived handler touches it.
        /// </summary>
        private List<byte> buffer = new List<byte>(40);

        private static readonly ILog logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        internal SerialPortSession(Fleck.IWebSocketConnection webSocket) : base(webSocket, 4096, 1048576)
        {
        }

        /// <summary>
        /// Base disposal runs first, then the port is closed if one exists and is still open.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (serialPort != null)
            {
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
            }
        }

        /// <summary>
        /// Completion is awaited only after the work finishes, so every didDiscoverPeripheral
        /// request goes out before the discover reply; exceptions from connect or send skip
        /// completion, and any other method name throws MethodNotFound.
        /// </summary>
        protected override async System.Threading.Tasks.Task DidReceiveCall(string method, JObject parameters, Func<JToken, JsonRpcException, System.Threading.Tasks.Task> completion)
        {
            switch (method)
            {
                case "discover":
                    this.Discover(parameters);
                    await completion(null, null);
                    break;

                case "connect":
                    await this.Connect(parameters);
                    await completion(null, null);
                    break;

                case "send":
                    await completion(await this.SendMessage(parameters), null);
                    break;

                default:
                    throw JsonRpcException.MethodNotFound(method);
            }
        }

        /// <summary>
        /// Connects to the local root\CIMV2 namespace with impersonation and privileges enabled,
        /// and keeps only entities whose ConfigManagerErrorCode is 0, meaning the device reports no
        /// problem.
        /// </summary>
        private List<USBDeviceInfo> GetUSBDevices()
        {
            List<USBDeviceInfo> devices = new List<USBDeviceInfo>();

            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            options.Authentication = AuthenticationLevel.Default;
            options.EnablePrivileges = true;

            ManagementScope scope = new ManagementScope();
            scope.Path = new ManagementPath(@"\\" + Environment.MachineName + @"\root\CIMV2");
            scope.Options = options;
            scope.Connect();

            ObjectQuery usbQuery = new ObjectQuery("SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");
            ManagementObjectCollection usbDevices;
            using (var usbSearcher = new ManagementObjectSearcher(scope, usbQuery))
            {
                usbDevices = usbSearcher.Get();
            }

            foreach (var usbDevice in usbDevices)
            {
                Console.WriteLine("-----------------------------------" + (string)usbDevice.GetPropertyValue("ClassGuid"));

                // Only captions containing "(COM" are kept. The last parenthesised group becomes
                // the port name, so "USB Serial Device (COM3)" gives "COM3".
                if (usbDevice["Caption"] != null && usbDevice["Caption"].ToString().Contains("(COM"))
                {
                    // The lazy pattern stops at the first closing parenthesis, so "Adapter (v2)
                    // (COM7)" gives two matches, and the last one, "(COM7)", is trimmed to "COM7".
                    string regExprPattern = @"\(.*?\)";
                    Regex rgx = new Regex(regExprPattern, RegexOptions.IgnoreCase);
                    MatchCollection matches = rgx.Matches(usbDevice["Caption"].ToString());
                    if (matches.Count > 0)
                    {
                        devices.Add(
                            new USBDeviceInfo(
                                    (string)usbDevice.GetPropertyValue("DeviceID"),
                                    (string)usbDevice.GetPropertyValue("PNPDeviceID"),
                                    (string)usbDevice.GetPropertyValue("Description"),
                                    matches[matches.Count - 1].Value.Trim(new Char[] { '(', ')' })
                                )
                            );
                    }
                }
            }

            // The result collection is disposed by hand because it outlives the using block of its
            // searcher.
            usbDevices.Dispose();

            return devices;
        }

        /// <summary>
        /// Sends one didDiscoverPeripheral request per device, with the port name as peripheralId,
        /// "port - description" as the name and a fixed rssi of 0; parameters are not read, and
        /// finding no devices sends nothing.
        /// </summary>
        private void Discover(JObject parameters)
        {
            List<USBDeviceInfo> devices = this.GetUSBDevices();

            foreach (var device in devices)
            {
                var p = new JObject
                    {
                        new JProperty("peripheralId", device.PortName),
                        new JProperty("name", new JValue(device.PortName + " - " + device.Description)),
                        new JProperty("rssi", 0)
                    };

                Console.WriteLine("Device ID: {0}, PNP Device ID: {1}, Description: {2}, Port Name: {3}", device.DeviceID, device.PnpDeviceID, device.Description, device.PortName);
                this.SendRemoteRequest("didDiscoverPeripheral", p);
            }
        }

        /// <summary>
        /// Replaces any current port with a new one on the port given as peripheralId, set to 8
        /// data bits, no parity and one stop bit, with RTS raised. Any open failure becomes an
        /// ApplicationError, and the result is always null.
        /// </summary>
        private async System.Threading.Tasks.Task<JToken> Connect(JObject parameters)
        {
            string portName = parameters["peripheralId"]?.ToObject<string>();

            // A port left open by an earlier connect is closed first.
            if (this.serialPort != null && this.serialPort.IsOpen)
            {
                this.serialPort.Close();
            }

            this.serialPort = new SerialPort(portName, BaudRate, Parity.None, 8, StopBits.One);
            this.serialPort.ReadTimeout = 2000;
            this.serialPort.RtsEnable = true;
            this.serialPort.DataReceived += new SerialDataReceivedEventHandler(SerialPortDataReceived);

            try
            {
                this.serialPort.Open();
            }
            catch (Exception)
            {
                throw JsonRpcException.ApplicationError("Cannot open serial port");
            }

            return null;
        }

        /// <summary>
        /// Reads the waiting bytes one at a time. 0xF0 is always appended, 0xF7 closes a frame only
        /// when the buffer starts with 0xF0, and other bytes are kept only inside such a frame, so
        /// bytes outside a frame are dropped. For F0 01 02 F7 the whole sequence is base64-encoded,
        /// sent, and then the buffer is cleared.
        /// </summary>
        private void SerialPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                int byteCount = this.serialPort.BytesToRead;
                for (int i = 0; i < byteCount; i++)
                {
                    byte[] buf = new byte[1];
                    this.serialPort.Read(buf, 0, 1);
                    if (buf[0] == 0xF0)
                    {
                        this.buffer.Add(buf[0]);
                    }
                    else if (buf[0] == 0xF7 && this.buffer.Count > 0 && this.buffer[0] == 0xF0)
                    {
                        this.buffer.Add(buf[0]);
                        var p = EncodingHelpers.EncodeBuffer(this.buffer.ToArray(), "base64");

                        SendRemoteRequest("didReceiveMessage", p);
                        this.buffer.Clear();
                    }
                    else if (this.buffer.Count > 0 && this.buffer[0] == 0xF0)
                    {
                        this.buffer.Add(buf[0]);
                    }
                }
            }
            catch (Exception)
            {
                // Any read failure discards the partial frame, so the next 0xF0 starts a fresh
                // one.
                this.buffer.Clear();
            }
        }

        /// <summary>
        /// Needs an open port; decodes the parameters into bytes with EncodingHelpers, writes them
        /// all, and returns the count written.
        /// </summary>
        private async System.Threading.Tasks.Task<JToken> SendMessage(JObject parameters)
        {
            if (this.serialPort == null || !this.serialPort.IsOpen)
            {
                throw JsonRpcException.InvalidRequest("Not connected to peripheral");
            }

            var data = EncodingHelpers.DecodeBuffer(parameters);

            try
            {
                this.serialPort.Write(data, 0, data.Length);
                // Each write is followed by a 10 ms pause on the calling thread before the reply
                // is sent.
                Thread.Sleep(10);
            }
            catch (ObjectDisposedException)
            {
                // A port disposed after the IsOpen check is reported the same way as one that was
                // never connected.
                throw JsonRpcException.InvalidRequest("Not connected to peripheral");
            }

            return data.Length;
        }
    }
}
