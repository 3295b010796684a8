// Stand-in for Windows WMI under Mono (Mono's System.Management throws NotImplementedException).
// Only the types and members the code calls: a searcher that runs a WQL SELECT, the collection it
// returns, the row objects read by property name, enumeration options and the exception type.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class EnumerationOptions
    {
        // Accepted for compatibility; the answers come from /proc and never stall.
        public bool Rewindable { get; set; } = true;
        public TimeSpan Timeout { get; set; } = TimeSpan.MaxValue;
    }

    public class ManagementException : SystemException
    {
        internal ManagementException(string message) : base(message) { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;

        public ManagementObjectSearcher(string queryString) : this(null, queryString, null) { }

        // The scope (root\CIMV2 in the code) is the only namespace there is here.
        public ManagementObjectSearcher(string scope, string queryString, EnumerationOptions options)
        {
            query = queryString;
            Options = options ?? new EnumerationOptions();
        }

        public EnumerationOptions Options { get; set; }

        public ManagementObjectCollection Get() => new ManagementObjectCollection(Wql.Run(query));

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> rows;

        internal ManagementObjectCollection(List<ManagementObject> rows) { this.rows = rows; }

        public IEnumerator GetEnumerator() => rows.GetEnumerator();

        public void Dispose() { }
    }

    public class ManagementObject : IDisposable
    {
        // WMI property names are case-insensitive; a row holds only the selected properties.
        readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties) { this.properties = properties; }

        // As in WMI, reading a property the query did not select fails with "Not found".
        public object this[string propertyName]
        {
            get
            {
                object value;
                if (propertyName == null || !properties.TryGetValue(propertyName, out value))
                    throw new ManagementException("Not found ");
                return value;
            }
        }

        public void Dispose() { }
    }
}
