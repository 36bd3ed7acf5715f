/*
 * Bridges a JSON-RPC WebSocket session to a serial port at 115200 baud, 8N1. Clients call
 * discover, connect and send in that order. Discover finds COM ports through WMI and reports each
 * one as a peripheral. Connect opens the chosen port and hooks its data event, and send writes
 * decoded bytes to it. Incoming bytes build up in a shared queue and are forwarded one line at a
 * time as base64.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Management;

using Fleck;

using Newtonsoft.Json.Linq;

using log4net;
using System.Text.RegularExpressions;

namespace zenmetia
{
	internal class CBSerialPortSession: Session
	{
		private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private const int BaudRate = 115200;

		SerialPort serialPort;
		/// <summary>
		/// Holds the bytes of a line not yet ended by a newline. It persists across data events, so
		/// a line split over several reads is forwarded whole.
		/// </summary>
		Queue<byte> Rx_char_buffer_QUEUE = new Queue<byte>();
		/// <summary>
		/// Carries the WMI properties of one serial device. PortName is the COM name cut from the
		/// caption, and it is also used as the peripheral ID.
		/// </summary>
		class USBDeviceInfo
		{
			public USBDeviceInfo(string deviceID, string pnpDeviceID, string description, string portName)
			{
				this.DeviceID = deviceID;
				this.PnpDeviceID = pnpDeviceID;
				this.Description = description;
				this.PortName = portName;
			}
			public string DeviceID { get; private set; }
			public string PnpDeviceID { get; private set; }
			public string Description { get; private set; }
			public string PortName { get; private set; }
		}
	
		internal CBSerialPortSession(IWebSocketConnection webSocket)
			: base(webSocket,4096,1048576)
		{
		}

		protected override void Dispose(bool disposing)
		{
			// Unhooks the handler first so no further data events reach this session, then blocks
			// for one second before closing. A port that was never opened is left alone.
			if(serialPort != null && serialPort.IsOpen)
			{
				serialPort.DataReceived -= SerialPortDataReceived;
				Thread.Sleep(1000);
				serialPort.Close();			
			}
			base.Dispose(disposing);
		}

		// Actions

		protected override async Task DidReceiveCall(string method, JObject parameters, Func<JToken, JsonRpcException, Task> completion)
		{
			switch(method)
			{
			case "discover":
				// Discover issues its didDiscoverPeripheral notifications synchronously, so the
				// empty completion follows all of them.
				Discover(parameters);
				await completion(null, null);
				break;

			case "connect":
				await Connect(parameters);
				await completion(null, null);
				break;
				
			case "send":
				await completion(await SendMessage(parameters), null);
				break;

			default:
				throw JsonRpcException.MethodNotFound(method);
			}
		}

		void Discover(JObject parameters)
		{
			List<USBDeviceInfo> usbDevices = GetUSBDevices();
			foreach ( var usbDevice in usbDevices)
			{
				// The port name doubles as peripheralId, which connect later reads back to open
				// the port. The rssi is fixed at 0.
				var device =  new JObject(
					new JProperty("peripheralId", usbDevice.PortName),
					new JProperty("name", new JValue(usbDevice.PortName + " - " + usbDevice.Description)),
					new JProperty("rssi", 0)
				);
				Console.WriteLine("Device ID: {0}, PNP Device ID: {1}, Description: {2}, Port Name: {3}", usbDevice.DeviceID, usbDevice.PnpDeviceID, usbDevice.Description,usbDevice.PortName);
				
				SendRemoteRequest("didDiscoverPeripheral", device, null);
			}
		}

		async Task<JToken> Connect(JObject parameters)
		{
            string portName = parameters["peripheralId"]?.ToObject<string>();
			// Reconnecting closes the previous port and unhooks its handler first, so a session
			// holds at most one open port.
			if (serialPort != null && serialPort.IsOpen)
			{
				serialPort.DataReceived -= SerialPortDataReceived;
				serialPort.Close();
			}
			serialPort = new SerialPort(portName, BaudRate, Parity.None, 8, StopBits.One);
			serialPort.ReadTimeout = 2000;
			serialPort.RtsEnable = true;
			serialPort.DataReceived += SerialPortDataReceived;
			try
			{
				serialPort.Open();
			}
			catch (Exception)
			{
				// Any open failure is reported as one generic application error.
				throw JsonRpcException.ApplicationError("Cannot open serial port");
			}

			return null;
			
		}

		void SerialPortDataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
		{
			SerialPort sp = (SerialPort)sender;
			int toReadByteNum = sp.BytesToRead;
			if (toReadByteNum>0)
			{
				byte[] byteArray = new byte[toReadByteNum];
				sp.Read(byteArray, 0, toReadByteNum);
				int i = 0;
				while (i < toReadByteNum)
				{
					var byt = byteArray[i];
					Rx_char_buffer_QUEUE.Enqueue(byt);
					// Each 0x0a byte ends a line: the queued bytes, including the 0x0a, are sent
					// base64-encoded and the queue is emptied. For reads "ab\ncd" then "\n",
					// "ab\n" goes out at once and "cd\n" goes out after the second event.
					if (byt == 0x0a)
					{
						var arr = new byte[Rx_char_buffer_QUEUE.Count];
						Rx_char_buffer_QUEUE.CopyTo(arr, 0);
						Rx_char_buffer_QUEUE.Clear();
						var encoded = EncodingHelpers.EncodeBuffer(arr, "base64", null);
						SendRemoteRequest("didReceiveMessage", encoded, null);
					}
					i++;
				}
				
			}
		}

		async Task<JToken> SendMessage(JObject parameters)
		{
			// Rejects a send that comes before connect or after the port has closed.
			if (serialPort == null || !serialPort.IsOpen)
			{
				throw JsonRpcException.InvalidRequest("Not connected to peripheral");
			}

			var data = EncodingHelpers.DecodeBuffer(parameters);
            try
			{
				serialPort.Write(data, 0, data.Length);				
				Thread.Sleep(10);
			}
			catch (ObjectDisposedException)
			{
				throw JsonRpcException.InvalidRequest("Not connected to peripheral");
			}
			// Returns the count of bytes written; device output arrives separately through
			// didReceiveMessage.
			return data.Length;
		}
		
		List<USBDeviceInfo> GetUSBDevices()
        {
            List<USBDeviceInfo> devices = new List<USBDeviceInfo>();		
			ConnectionOptions options = new ConnectionOptions();
			options.Impersonation = ImpersonationLevel.Impersonate;
			options.Authentication = AuthenticationLevel.Default;
			options.EnablePrivileges = true;
			ManagementScope scope = new ManagementScope();
			scope.Path = new ManagementPath(@"\\" + Environment.MachineName + @"\root\CIMV2");		
			scope.Options = options;scope.Connect();
			ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");					
			ManagementObjectCollection collection;

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,query))			
				collection = searcher.Get();
			
			foreach (ManagementObject device in collection) 	
			{ 	
				Console.WriteLine(@"-----------------------------------"+ (string)device.GetPropertyValue("ClassGuid")); 			
				// Only devices whose caption holds "(COM" are listed. The last parenthesised group
				// is trimmed of its brackets, so "USB Serial Device (COM3)" gives "COM3" and
				// "Adapter (v2) (COM7)" gives "COM7".
				if(device["Caption"]!= null && device["Caption"].ToString().Contains("(COM"))
				{
					string regDisplay = @"\(.*?\)";			
					Regex rg = new Regex(regDisplay, RegexOptions.IgnoreCase);			
					MatchCollection matches = rg.Matches(device["Caption"].ToString()); 
					if (matches.Count > 0)
					{
						devices.Add(new USBDeviceInfo(
							(string)device.GetPropertyValue("DeviceID"),
							(string)device.GetPropertyValue("PNPDeviceID"),
							(string)device.GetPropertyValue("Description"),
							matches[matches.Count - 1].Value.Trim(new char[] { '(', ')' })
						));							
					}
				}			
			}
			collection.Dispose();
            return devices;
        }		
	}
}
