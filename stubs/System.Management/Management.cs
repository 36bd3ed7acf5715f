// Stand-in for WMI's System.Management (Mono's throws NotImplementedException): the members the
// serial sessions call. The Win32_PnPEntity query lists each entry named COM<n> in the current
// directory, a link to a serial device, as "Serial Port (COM<n>)".
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum ImpersonationLevel { Default, Anonymous, Identify, Impersonate, Delegate }

    public enum AuthenticationLevel { Default, None, Connect, Call, Packet, PacketIntegrity, PacketPrivacy, Unchanged }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            this.Path = path;
        }

        public string Path { get; private set; }
    }

    public class ManagementScope
    {
        public ManagementPath Path { get; set; }
        public ConnectionOptions Options { get; set; }

        /// <summary>
        /// This stub does nothing here, whereas System.Management's Connect opens the WMI namespace
        /// and throws when it cannot.
        /// </summary>
        public void Connect()
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            this.QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return this.GetPropertyValue(propertyName); }
        }

        /// <summary>
        /// This stub returns null for an unknown property, whereas System.Management throws
        /// ManagementException.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            object value;
            return this.properties.TryGetValue(propertyName, out value) ? value : null;
        }
    }

    public class ManagementObjectCollection : IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return this.objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            var objects = new List<ManagementObject>();
            // The scope is ignored and only the class name in the query is looked at, so a WHERE
            // clause is never applied. Any other class gives an empty collection, where WMI would
            // run the query.
            if (this.query.QueryString.Contains("Win32_PnPEntity"))
            {
                foreach (var path in Directory.GetFileSystemEntries(Directory.GetCurrentDirectory()))
                {
                    var name = System.IO.Path.GetFileName(path);
                    if (Regex.IsMatch(name, @"^COM\d+$"))
                    {
                        objects.Add(new ManagementObject(new Dictionary<string, object>
                        {
                            { "Caption", "Serial Port (" + name + ")" },
                            { "Description", "Serial Port" },
                            { "DeviceID", path },
                            { "PNPDeviceID", path }
                        }));
                    }
                }
            }
            return new ManagementObjectCollection(objects);
        }

        public void Dispose()
        {
        }
    }
}
