// Stand-in for the WMI members that AirconsoleConnectLE calls (System.Management): Mono leaves them
// unimplemented. Its one class, Win32_PnPEntity, holds the Bluetooth LE enumerator while the
// stand-in radio (BluetoothLEStandIn.Radio) is present.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementObjectCollection
    {
        internal ManagementObjectCollection(int count)
        {
            Count = count;
        }

        public int Count { get; }
    }

    public class ManagementObjectSearcher
    {
        private readonly SelectQuery query;

        public ManagementObjectSearcher(SelectQuery query)
        {
            this.query = query;
        }

        /// <summary>
        /// The entities of the queried class that match each name='value' condition of the query
        /// </summary>
        public ManagementObjectCollection Get()
        {
            List<Dictionary<string, string>> entities = new List<Dictionary<string, string>>();
            if (BluetoothLEStandIn.Radio.Present)
            {
                entities.Add(new Dictionary<string, string> {
                    { "class", "Win32_PnPEntity" }, { "deviceid", @"BTH\MS_BTHLE\0" }, { "service", "BthLEEnum" } });
            }
            Match from = Regex.Match(query.QueryString, @"FROM\s+(\w+)", RegexOptions.IgnoreCase);
            MatchCollection conditions = Regex.Matches(query.QueryString, @"(\w+)\s*=\s*'([^']*)'");
            return new ManagementObjectCollection(entities.Count(entity =>
                string.Equals(entity["class"], from.Groups[1].Value, StringComparison.OrdinalIgnoreCase) &&
                conditions.Cast<Match>().All(c => entity.TryGetValue(c.Groups[1].Value.ToLowerInvariant(), out string value) &&
                    string.Equals(value, c.Groups[2].Value, StringComparison.OrdinalIgnoreCase))));
        }
    }
}
