// Stand-in for Windows WMI under Mono: parses the WQL the code sends,
//   SELECT a, b FROM Class [WHERE Prop = 'x' | WHERE Prop LIKE 'x%']
// and answers it from the classes with a Linux source, Win32_Process and
// Win32_PerfRawData_PerfDisk_PhysicalDisk. Any other class has no source here and returns no rows,
// as a class with no instances does on Windows.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    static class Wql
    {
        static readonly Regex Select = new Regex(
            @"^\s*SELECT\s+(?<props>\w+(?:\s*,\s*\w+)*)\s+FROM\s+(?<class>\w+)" +
            @"(?:\s+WHERE\s+(?<prop>\w+)\s*(?<op>=|\bLIKE\b)\s*'(?<value>[^']*)')?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        internal static List<ManagementObject> Run(string query)
        {
            Match match = Select.Match(query ?? "");
            if (!match.Success) throw new ManagementException("Invalid query ");
            string[] selected = match.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray();
            var rows = new List<ManagementObject>();
            string table = match.Groups["class"].Value;
            HashSet<string> properties;
            Func<IEnumerable<Dictionary<string, object>>> read;
            if (string.Equals(table, "Win32_Process", StringComparison.OrdinalIgnoreCase)) { properties = ProcessTable.Properties; read = ProcessTable.Read; }
            else if (string.Equals(table, "Win32_PerfRawData_PerfDisk_PhysicalDisk", StringComparison.OrdinalIgnoreCase)) { properties = DiskTable.Properties; read = DiskTable.Read; }
            else return rows;

            string filtered = match.Groups["prop"].Success ? match.Groups["prop"].Value : null;
            if (selected.Concat(new[] { filtered }).Any(p => p != null && !properties.Contains(p)))
                throw new ManagementException("Invalid query ");
            Func<object, bool> test = _ => true;
            if (filtered != null)
            {
                string value = match.Groups["value"].Value;
                // WQL compares strings without regard to case; in LIKE, % is any run of characters
                // and _ is any one character.
                Regex pattern = new Regex("^" + (match.Groups["op"].Value == "="
                    ? Regex.Escape(value)
                    : string.Concat(value.Select(c => c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString())))) + "$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
                test = v => v != null && pattern.IsMatch(Convert.ToString(v, Globalization.CultureInfo.InvariantCulture));
            }

            foreach (Dictionary<string, object> process in read())
            {
                if (filtered != null && !test(process[filtered])) continue;
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (string name in selected) row[name] = process[name];
                rows.Add(new ManagementObject(row));
            }
            return rows;
        }
    }
}
