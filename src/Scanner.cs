/*
 * Gathers a hardware and OS profile of the local Windows machine and posts it as JSON to a web
 * API. Collect runs a series of independent probes that read WMI, the display driver registry keys
 * and DriveInfo. Each probe swallows its own failures, so a missing source yields 0, an empty
 * string or null rather than an exception. Collect builds a dictionary with snake_case keys;
 * Upload then serializes it with Json.Write and returns the server's parsed reply. The probes
 * share only the read-only lookup arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace CytaLin {
    // Inventories the PC through WMI and uploads it to the web app.
    internal static class Scanner {
        // GPU driver registry key; holds VRAM that the WMI value
        // (AdapterRAM's uint32) never shows.
        private const string DisplayClass =
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        /// <summary>
        /// These are lowercase substrings matched against the lowercased adapter name, so any new
        /// entry must also be lowercase.
        /// </summary>
        private static readonly string[] SkipGpu =
            new[] { "microsoft basic", "virtual", "remote", "parsec", "meta ", "displaylink", "indirect" };
        /// <summary>
        /// Both lists are compared with the ChassisTypes codes in ScanDeviceType. The laptop list
        /// is checked first, so a machine that reports codes from both lists counts as a laptop.
        /// </summary>
        private static readonly int[] LaptopChassis = new[] { 8, 9, 10, 11, 14, 30, 31, 32 };
        private static readonly int[] DesktopChassis = new[] { 3, 4, 5, 6, 7, 13, 15, 16, 23, 24, 35, 36 };

        /// <summary>
        /// If the query fails, this returns the rows gathered so far, often none. Callers therefore
        /// treat an empty list as "no data".
        /// </summary>
        private static List<ManagementBaseObject> Query(string wql) {
            var rows = new List<ManagementBaseObject>();
            try {
                using (var searcher = new ManagementObjectSearcher(wql))
                    foreach (ManagementBaseObject o in searcher.Get()) rows.Add(o);
            } catch (Exception) { }
            return rows;
        }

        // WMI strings are padded with spaces; collapse runs too.
        private static string Str(ManagementBaseObject o, string name) {
            // A missing or null property gives "". Otherwise the text is trimmed and collapsed, so
            // "  Intel(R)   Core " becomes "Intel(R) Core".
            object v = null;
            try { v = o[name]; } catch (Exception) { }
            return v == null ? "" :
                Regex.Replace(v.ToString().Trim(), @"\s+", " ");
        }

        /// <summary>
        /// A missing, null or non-numeric property yields 0, so callers treat 0 as unknown.
        /// </summary>
        private static double Num(ManagementBaseObject o, string name) {
            object v = null;
            try { v = o[name]; } catch (Exception) { }
            if (v == null) return 0;
            try { return Convert.ToDouble(v); } catch (Exception) { return 0; }
        }

        /// <summary>
        /// Converts bytes to binary gigabytes rounded to one decimal: 17,000,000,000 bytes gives
        /// 15.83, which rounds to 15.8.
        /// </summary>
        private static double Gb(double bytes) {
            return Math.Round(bytes / 1024.0 / 1024.0 / 1024.0, 1);
        }

        /// <summary>
        /// Each probe runs on its own, so one probe failing leaves its entry at default values
        /// while the others still fill in.
        /// </summary>
        public static Dictionary<string, object> Collect() {
            var specs = new Dictionary<string, object>();
            specs["cpu"] = ScanCpu();
            specs["ram_gb"] = ScanRamTotal();
            specs["ram"] = ScanRam();
            specs["gpus"] = ScanGpus();
            specs["storage"] = ScanStorage();
            specs["os"] = ScanOs();
            specs["display"] = ScanDisplay();
            specs["device_type"] = ScanDeviceType();
            return specs;
        }

        private static Dictionary<string, object> ScanCpu() {
            var rows = Query("SELECT Name,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed " +
                             "FROM Win32_Processor");
            var c = new Dictionary<string, object>();
            // On multi-socket machines, cores and threads are summed over all processor rows,
            // while the name and clock come from the first row. Two 8-core sockets report 16
            // cores.
            c["name"] = rows.Count > 0 ? Str(rows[0], "Name") : "";
            c["cores"] = (int)rows.Sum(r => Num(r, "NumberOfCores"));
            c["threads"] = (int)rows.Sum(r => Num(r, "NumberOfLogicalProcessors"));
            c["max_mhz"] = rows.Count > 0 ? (int)Num(rows[0], "MaxClockSpeed") : 0;
            return c;
        }

        /// <summary>
        /// Reports 0 when the query returns nothing.
        /// </summary>
        private static double ScanRamTotal() {
            var rows = Query("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
            return rows.Count > 0 ? Gb(Num(rows[0], "TotalPhysicalMemory")) : 0;
        }

        private static Dictionary<string, object> ScanRam() {
            var modules = Query(
                "SELECT Capacity,Speed,ConfiguredClockSpeed,SMBIOSMemoryType FROM Win32_PhysicalMemory");
            // If the query naming ConfiguredClockSpeed returns no rows, it is retried without that
            // column. Num then reads 0 for the missing column and the speed falls back to Speed.
            if (modules.Count == 0)
                modules = Query("SELECT Capacity,Speed,SMBIOSMemoryType FROM Win32_PhysicalMemory");
            var r = new Dictionary<string, object>();
            r["sticks"] = modules.Count;
            int speed = 0, rated = 0;
            if (modules.Count > 0) {
                // The effective speed is the slowest module's configured clock, or its Speed when
                // the configured clock is 0. The rated speed is the highest Speed. For sticks
                // configured at 2133 with Speed 3200, this gives 2133 and 3200.
                speed = modules.Min(m => {
                    double conf = Num(m, "ConfiguredClockSpeed");
                    return (int)(conf > 0 ? conf : Num(m, "Speed"));
                });
                rated = modules.Max(m => (int)Num(m, "Speed"));
            }
            r["speed_mhz"] = speed;
            r["rated_mhz"] = rated;
            string type = "";
            if (modules.Count > 0) {
                // Only the first module's type is mapped, and any code other than these three
                // leaves type as "".
                int v = (int)Num(modules[0], "SMBIOSMemoryType");
                if (v == 26) type = "DDR4";
                else if (v == 34) type = "DDR5";
                else if (v == 24) type = "DDR3";
            }
            r["type"] = type;
            return r;
        }

        // { adapter name : VRAM in GiB } from the display driver keys.
        // qwMemorySize is 64-bit, so REG_BINARY 8-byte values decode too.
        private static Dictionary<string, double> ReadRegistryVram() {
            // Only four-digit subkeys are read, so subkeys such as "0000" are used and others are
            // skipped. The key is the lowercased DriverDesc, so it matches the lowercased WMI name
            // in ScanGpus. A later subkey with the same description overwrites an earlier one. On
            // any exception, the entries found so far are returned.
            var found = new Dictionary<string, double>();
            try {
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(DisplayClass)) {
                    if (root == null) return found;
                    foreach (string name in root.GetSubKeyNames()) {
                        if (!Regex.IsMatch(name, @"^\d{4}$")) continue;
                        using (RegistryKey sub = root.OpenSubKey(name)) {
                            if (sub == null) continue;
                            string desc = sub.GetValue("DriverDesc") as string;
                            object raw = sub.GetValue("HardwareInformation.qwMemorySize");
                            long bytes = 0;
                            // A QWORD value arrives as long. A binary value is copied into a
                            // zeroed 8-byte buffer, so a 4-byte value keeps its upper bytes at 0.
                            // BitConverter then reads it in the machine's byte order.
                            if (raw is long) bytes = (long)raw;
                            else if (raw is byte[]) {
                                byte[] b = new byte[8];
                                Array.Copy((byte[])raw, b, Math.Min(8, ((byte[])raw).Length));
                                bytes = BitConverter.ToInt64(b, 0);
                            }
                            if (desc != null && bytes > 0)
                                found[desc.ToLowerInvariant()] = Gb(bytes);
                        }
                    }
                }
            } catch (Exception) { }
            return found;
        }

        private static List<object> ScanGpus() {
            var vram = ReadRegistryVram();
            var rows = Query("SELECT Name,AdapterRAM,DriverVersion,DriverDate FROM Win32_VideoController");
            var gpus = new List<object>();
            foreach (ManagementBaseObject o in rows) {
                string name = Str(o, "Name");
                string lower = name.ToLowerInvariant();
                // Adapters with an empty name, or whose name contains any SkipGpu substring, are
                // left out of the list.
                if (name.Length == 0 || SkipGpu.Any(s => lower.Contains(s))) continue;
                double v = 0;
                // Registry VRAM is used when the driver description exactly matches the adapter
                // name. Otherwise the value comes from AdapterRAM.
                if (!vram.TryGetValue(lower, out v)) v = Gb(Num(o, "AdapterRAM"));
                // DriverDate is a WMI datetime: 20230613000000.000000-000.
                string date = "";
                string raw = Str(o, "DriverDate");
                if (raw.Length > 0) {
                    try {
                        // If the date can't be parsed, driver_date stays "".
                        date = ManagementDateTimeConverter.ToDateTime(raw)
                                   .ToString("yyyy-MM-dd");
                    } catch (Exception) { }
                }
                var gpu = new Dictionary<string, object>();
                gpu["name"] = name;
                // A VRAM of 0 from both sources is sent as JSON null.
                gpu["vram_gb"] = v > 0 ? (object)v : null;
                gpu["driver_version"] = Str(o, "DriverVersion");
                gpu["driver_date"] = date;
                gpus.Add(gpu);
            }
            return gpus;
        }

        // Fixed drive with the most free space (games go where there's room).
        private static Dictionary<string, object> ScanStorage() {
            // The -1 sentinel lets a full drive with 0 bytes free still be chosen. When no fixed
            // drive is ready, both sizes come out null. On a tie, the first drive enumerated is
            // kept.
            long best = -1, bestTotal = 0;
            try {
                foreach (DriveInfo d in DriveInfo.GetDrives()) {
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    if (d.AvailableFreeSpace > best) {
                        best = d.AvailableFreeSpace;
                        bestTotal = d.TotalSize;
                    }
                }
            } catch (Exception) { }
            var r = new Dictionary<string, object>();
            r["free_gb"] = best >= 0 ? (object)Gb(best) : null;
            r["total_gb"] = best >= 0 ? (object)Gb(bestTotal) : null;
            return r;
        }

        // Reports "Windows 11" even when the caption still says "Windows 10"
        // (NT 10.0.22000+ is 11): 11 installs don't all update the caption.
        private static Dictionary<string, object> ScanOs() {
            var rows = Query("SELECT Caption,BuildNumber FROM Win32_OperatingSystem");
            string name = "Windows", build = "";
            if (rows.Count > 0) {
                // For example, "Microsoft Windows 10 Pro" with build 22631 becomes "Windows 11
                // Pro". If the query returns nothing, the name stays "Windows" and the build stays
                // "".
                name = Str(rows[0], "Caption").Replace("Microsoft ", "");
                build = Str(rows[0], "BuildNumber");
                int b;
                if (int.TryParse(build, out b) && b >= 22000 && name.Contains("Windows 10"))
                    name = name.Replace("Windows 10", "Windows 11");
            }
            var r = new Dictionary<string, object>();
            r["name"] = name;
            r["build"] = build;
            return r;
        }

        // Biggest mode across video controllers; matters for 4K / high-Hz.
        private static Dictionary<string, object> ScanDisplay() {
            var rows = Query(
                "SELECT CurrentHorizontalResolution,CurrentVerticalResolution,CurrentRefreshRate " +
                "FROM Win32_VideoController");
            double w = 0, h = 0, hz = 0;
            foreach (ManagementBaseObject o in rows) {
                double rw = Num(o, "CurrentHorizontalResolution");
                double rh = Num(o, "CurrentVerticalResolution");
                // The resolution is taken from the controller with the largest pixel area, but the
                // refresh rate is the highest of any controller. For 1920x1080 at 144 Hz and
                // 3840x2160 at 60 Hz, the result is 3840x2160 at 144.
                if (rw * rh > w * h) { w = rw; h = rh; }
                hz = Math.Max(hz, Num(o, "CurrentRefreshRate"));
            }
            var r = new Dictionary<string, object>();
            r["width"] = (int)w;
            r["height"] = (int)h;
            r["refresh_hz"] = (int)hz;
            return r;
        }

        // Laptop if the chassis says so, or a battery is present while the
        // chassis matches neither list (usually just missing DMI data).
        private static string ScanDeviceType() {
            var types = new HashSet<int>();
            // Codes from every enclosure are merged into one set. A value that isn't a ushort
            // array is ignored.
            foreach (ManagementBaseObject o in Query("SELECT ChassisTypes FROM Win32_SystemEnclosure")) {
                try {
                    ushort[] arr = o["ChassisTypes"] as ushort[];
                    if (arr != null) foreach (ushort t in arr) types.Add(t);
                } catch (Exception) { }
            }
            bool battery = Query("SELECT Name FROM Win32_Battery").Count > 0;
            if (types.Any(t => LaptopChassis.Contains(t))) return "laptop";
            // With no chassis codes at all, the presence of a battery alone makes this "laptop".
            if (battery && !types.Any(t => DesktopChassis.Contains(t))) return "laptop";
            return "desktop";
        }

        // POST to /api/scan, return the parsed JSON response
        // (HTTP errors raise InvalidOperationException with the server's
        // error message when it sent one).
        public static Dictionary<string, object> Upload(
                string api, Dictionary<string, object> specs) {
            // This sets the protocols for the whole process, not just this request.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls12 | SecurityProtocolType.Tls;
            byte[] body = Encoding.UTF8.GetBytes(Json.Write(specs, false));
            // Trailing slashes are trimmed, so a base URL with or without one reaches the same
            // endpoint.
            var req = (HttpWebRequest)WebRequest.Create(api.TrimEnd('/') + "/api/scan");
            req.Method = "POST";
            req.ContentType = "application/json";
            req.UserAgent = "CytaLin-Scanner/2.0";
            // The 20,000 ms limit applies to both GetRequestStream and GetResponse.
            req.Timeout = 20000;
            req.ContentLength = body.Length;
            // Errors raised while opening or writing the request stream fall outside the try
            // below. They surface as WebException, not InvalidOperationException.
            using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            try {
                // If the reply is valid JSON but not an object, the cast makes the result null.
                using (WebResponse resp = req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return new JavaScriptSerializer().DeserializeObject(r.ReadToEnd())
                           as Dictionary<string, object>;
            } catch (WebException e) {
                // The WebException message is kept unless the error body parses as an object with
                // an "error" key. Any failure while reading that body is ignored.
                string msg = e.Message;
                if (e.Response != null) {
                    try {
                        using (var r = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8)) {
                            var d = new JavaScriptSerializer().DeserializeObject(r.ReadToEnd())
                                    as Dictionary<string, object>;
                            if (d != null && d.ContainsKey("error"))
                                msg = Convert.ToString(d["error"]);
                        }
                    } catch (Exception) { }
                }
                throw new InvalidOperationException(msg);
            }
        }
    }
}
