// Stand-in for WMI, Windows' management service, which these machines lack: it answers
// Scanner's WQL from a JSON file, the machine's WMI repository, that WMI_REPOSITORY names
// ({ "Class": [ { "Property": value } ] }).
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Management {
    public class ManagementBaseObject {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties) {
            this.properties = properties;
        }

        // As in WMI, a property that the query did not select throws.
        public object this[string name] {
            get { return properties[name]; }
        }
    }

    public class ManagementObjectSearcher : IDisposable {
        private readonly string wql;

        public ManagementObjectSearcher(string wql) {
            this.wql = wql;
        }

        // Runs when enumerated, as WMI does: the repository is read at each query.
        public IEnumerable<ManagementBaseObject> Get() {
            Match m = Regex.Match(wql, @"^SELECT (.+) FROM (\w+)$", RegexOptions.IgnoreCase);
            string[] names = m.Groups[1].Value.Split(',');
            string path = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(path)) yield break;
            var repository = (Dictionary<string, object>)new JavaScriptSerializer()
                .DeserializeObject(File.ReadAllText(path));
            object found;
            if (!repository.TryGetValue(m.Groups[2].Value, out found)) yield break;
            var instances = ((IEnumerable)found).Cast<Dictionary<string, object>>().ToList();
            foreach (string name in names)
                if (instances.Count > 0 && !instances.Any(i => i.ContainsKey(name)))
                    throw new InvalidOperationException(
                        "Invalid query: no " + name + " in " + m.Groups[2].Value);
            foreach (var instance in instances)
                yield return new ManagementBaseObject(names.ToDictionary(n => n, n => {
                    object v;
                    instance.TryGetValue(n, out v);
                    // Arrays are uint16[], the type of Win32_SystemEnclosure.ChassisTypes.
                    var list = v as object[];
                    return list != null ? list.Select(Convert.ToUInt16).ToArray() : v;
                }));
        }

        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter {
        // yyyymmddHHMMSS.mmmmmm and the UTC offset in minutes: 20230613093000.000000+060.
        public static DateTime ToDateTime(string dmtf) {
            Match m = Regex.Match(dmtf, @"^(\d{14})\.(\d{6})([+-]\d{3})$");
            if (!m.Success) throw new ArgumentOutOfRangeException("dmtf", dmtf);
            DateTime utc = DateTime
                .ParseExact(m.Groups[1].Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                .AddTicks(long.Parse(m.Groups[2].Value) * 10)
                .AddMinutes(-int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
            return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        }
    }
}
