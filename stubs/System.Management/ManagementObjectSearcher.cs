// Stand-in for Windows' WMI (System.Management). It serves the class named after FROM in the query,
// Win32_Printer, from printers.txt in the current folder: one printer a line, tab-separated Name,
// Status, Default, Network, DriverName. No file: no printers.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        public List<ManagementBaseObject> Get()
        {
            // Only the class after FROM is read; any property list or WHERE clause is ignored,
            // unlike WMI, which applies them.
            string className = Regex.Match(_queryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            if (!className.Equals("Win32_Printer", StringComparison.OrdinalIgnoreCase))
            {
                // An unknown class throws ArgumentException in this stub, where WMI reports a
                // ManagementException.
                throw new ArgumentException("Invalid class: " + className);
            }

            var printers = new List<ManagementBaseObject>();
            if (!File.Exists("printers.txt"))
            {
                return printers;
            }

            foreach (string line in File.ReadAllLines("printers.txt"))
            {
                if (line.Length == 0)
                {
                    continue;
                }

                string[] field = line.Split('\t');
                printers.Add(new ManagementBaseObject(new Dictionary<string, object>
                {
                    { "Name", field[0] },
                    { "Status", field[1] },
                    { "Default", bool.Parse(field[2]) },
                    { "Network", bool.Parse(field[3]) },
                    { "DriverName", field[4] },
                }));
            }

            return printers;
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object GetPropertyValue(string propertyName)
        {
            return _properties[propertyName];
        }
    }
}
