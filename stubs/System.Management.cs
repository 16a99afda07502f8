// Stand-in for WMI (System.Management), which Mono does not implement: only the members that
// Uninstall.ISX64 calls. Win32_Processor answers with one processor whose AddressWidth is the
// running system's.
using System.Collections.Generic;

namespace System.Management
{
    public class ConnectionOptions
    {
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementObjectSearcher
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection result = new ManagementObjectCollection();
            // "select ... from CLASS": the class is the last word, and only the processor is known.
            string[] words = query.QueryString.Trim().Split(' ');
            if (string.Equals(words[words.Length - 1], "Win32_Processor", StringComparison.OrdinalIgnoreCase))
            {
                ManagementObject processor = new ManagementObject();
                processor.Properties["AddressWidth"] = (ushort)(Environment.Is64BitOperatingSystem ? 64 : 32);
                result.Add(processor);
            }
            return result;
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return Properties[propertyName]; }
        }
    }
}
