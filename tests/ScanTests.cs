/*
 * These tests run Scanner.Collect against WMI repositories written to temp files and
 * display-adapter keys written to the registry, and compare each part of the scan with JSON in
 * which ' stands for ". Registry keys are never removed, so a key written by one test is still
 * there for the later ones in the same run. The static constructor gives each run its own registry
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The tests share WMI_REPOSITORY and the registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CytaLin {
    public class ScanTests {
        private const string DisplayClass =
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

        /// <summary>
        /// A static constructor runs once, before any test of the class touches the registry, so
        /// all of them share this one folder.
        /// </summary>
        static ScanTests() {
            // Mono keeps the registry in files: the tests get a folder of their own.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",
                Path.Combine(Path.GetTempPath(), "cytalin-registry-" + Guid.NewGuid()));
        }

        // Points the WMI stand-in at a repository written from json, with ' for ".
        internal static void Repository(string json) {
            string path = Path.GetTempFileName();
            // Quotes become ' so the JSON fits in verbatim strings; because of this, no value in
            // such a repository can contain an apostrophe.
            File.WriteAllText(path, json.Replace('\'', '"'));
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", path);
        }

        /// <summary>
        /// A long is stored as QWord and anything else as Binary, such as the 8 bytes from
        /// BitConverter.GetBytes, so both forms of the memory size get tested; desc is the same as
        /// the Name of the matching WMI controller.
        /// </summary>
        private static void Vram(string adapter, string desc, object size) {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(DisplayClass + @"\" + adapter)) {
                key.SetValue("DriverDesc", desc);
                key.SetValue("HardwareInformation.qwMemorySize", size,
                             size is long ? RegistryValueKind.QWord : RegistryValueKind.Binary);
            }
        }

        private static string Scan(string part, string json) {
            Repository(json);
            // Collect returns a dictionary keyed by part, and the part's compact JSON is turned
            // back to ' quotes to match the expected strings.
            return Json.Write(Scanner.Collect()[part], false).Replace('"', '\'');
        }

        [Fact]
        public void ScansTheMachine() {
            // Expected below: the padded name is trimmed and its double space collapsed,
            // TotalPhysicalMemory 34205179904 / 2^30 ≈ 31.86 gives 31.9, SMBIOSMemoryType 26 gives
            // DDR4, "Microsoft " is dropped from the caption, and the DMTF DriverDate gives
            // 2023-06-13.
            Repository(@"{'Win32_Processor': [{'Name': ' Intel(R) Core(TM)  i7-12700K ', 'NumberOfCores': 12,
                    'NumberOfLogicalProcessors': 20, 'MaxClockSpeed': 3600}],
                'Win32_ComputerSystem': [{'TotalPhysicalMemory': 34205179904}],
                'Win32_PhysicalMemory': [
                    {'Capacity': 17179869184, 'Speed': 3200, 'ConfiguredClockSpeed': 3200, 'SMBIOSMemoryType': 26},
                    {'Capacity': 17179869184, 'Speed': 3200, 'ConfiguredClockSpeed': 3200, 'SMBIOSMemoryType': 26}],
                'Win32_VideoController': [{'Name': 'NVIDIA GeForce RTX 3070', 'AdapterRAM': 4293918720,
                    'DriverVersion': '31.0.15.3623', 'DriverDate': '20230613120000.000000-000',
                    'CurrentHorizontalResolution': 2560, 'CurrentVerticalResolution': 1440, 'CurrentRefreshRate': 165}],
                'Win32_OperatingSystem': [{'Caption': 'Microsoft Windows 11 Pro', 'BuildNumber': '22631'}],
                'Win32_SystemEnclosure': [{'ChassisTypes': [3]}], 'Win32_Battery': []}");
            // The expected vram_gb of 8 comes from this registry value, 8589934592 = 8 × 2^30, not
            // from AdapterRAM 4293918720.
            Vram("0000", "NVIDIA GeForce RTX 3070", 8589934592L);
            var specs = Scanner.Collect();
            var storage = (Dictionary<string, object>)specs["storage"];
            // Storage depends on the real disks, so it is only checked for consistency and then
            // removed before the exact comparison.
            Assert.True((double)storage["total_gb"] >= (double)storage["free_gb"]);
            specs.Remove("storage");
            Assert.Equal("{'cpu':{'name':'Intel(R) Core(TM) i7-12700K','cores':12,'threads':20,'max_mhz':3600}," +
                          "'ram_gb':31.9,'ram':{'sticks':2,'speed_mhz':3200,'rated_mhz':3200,'type':'DDR4'}," +
                          "'gpus':[{'name':'NVIDIA GeForce RTX 3070','vram_gb':8,'driver_version':'31.0.15.3623'," +
                          "'driver_date':'2023-06-13'}],'os':{'name':'Windows 11 Pro','build':'22631'}," +
                          "'display':{'width':2560,'height':1440,'refresh_hz':165},'device_type':'desktop'}",
                         Json.Write(specs, false).Replace('"', '\''));
        }

        [Fact]
        public void GpusAndDisplay() {
            // 25769803776 is 24 × 2^30, stored as QWord; below, 17179869184 is 16 × 2^30, stored
            // as Binary.
            Vram("0001", "NVIDIA GeForce RTX 4090", 25769803776L);
            Vram("0002", "AMD Radeon RX 6800", BitConverter.GetBytes(17179869184L));
            // The Microsoft Basic Display Adapter is expected to be left out of gpus, yet its
            // refresh rate of 240 still shows up in display.
            const string gpus = @"{'Win32_VideoController': [
                {'Name': 'Microsoft Basic Display Adapter', 'AdapterRAM': 0,
                 'CurrentHorizontalResolution': 1920, 'CurrentVerticalResolution': 1080, 'CurrentRefreshRate': 240},
                {'Name': 'NVIDIA GeForce RTX 4090', 'AdapterRAM': 4293918720, 'DriverVersion': '1',
                 'DriverDate': '20230613120000.000000+060',
                 'CurrentHorizontalResolution': 3840, 'CurrentVerticalResolution': 2160, 'CurrentRefreshRate': 60},
                {'Name': 'AMD Radeon RX 6800', 'AdapterRAM': 4293918720, 'DriverDate': '2023-06-13'},
                {'Name': 'Intel(R) UHD Graphics', 'AdapterRAM': 1073741824},
                {'Name': 'Unknown', 'AdapterRAM': 0}]}";
            // Intel has no registry key, so its 1073741824 AdapterRAM gives 1; Unknown keeps
            // AdapterRAM 0 and gets null; a missing DriverVersion, and a DriverDate that is not in
            // DMTF form, give ''.
            Assert.Equal("[{'name':'NVIDIA GeForce RTX 4090','vram_gb':24,'driver_version':'1'," +
                         "'driver_date':'2023-06-13'}," +
                         "{'name':'AMD Radeon RX 6800','vram_gb':16,'driver_version':'','driver_date':''}," +
                         "{'name':'Intel(R) UHD Graphics','vram_gb':1,'driver_version':'','driver_date':''}," +
                         "{'name':'Unknown','vram_gb':null,'driver_version':'','driver_date':''}]",
                         Scan("gpus", gpus));
            // The expected display takes the highest width, height and refresh rate found across
            // all the controllers, not the values of any single one.
            Assert.Equal("{'width':3840,'height':2160,'refresh_hz':240}", Scan("display", gpus));
        }

        [Fact]
        public void Ram() {
            // Expected: sticks counts every instance, even one with no Capacity; rated_mhz is the
            // highest Speed (5600); and speed_mhz is the configured 4400, since the 0 is skipped.
            Assert.Equal("{'sticks':2,'speed_mhz':4400,'rated_mhz':5600,'type':'DDR5'}", Scan("ram",
                "{'Win32_PhysicalMemory': [" +
                "{'Capacity': 8, 'Speed': 4800, 'ConfiguredClockSpeed': 4400, 'SMBIOSMemoryType': 34}," +
                "{'Speed': 5600, 'ConfiguredClockSpeed': 0, 'SMBIOSMemoryType': 34}]}"));
            // No ConfiguredClockSpeed: the query is retried without it.
            Assert.Equal("{'sticks':2,'speed_mhz':1333,'rated_mhz':1600,'type':'DDR3'}", Scan("ram",
                "{'Win32_PhysicalMemory': [{'Capacity': 8, 'Speed': 1600, 'SMBIOSMemoryType': 24}," +
                "{'Speed': 1333, 'SMBIOSMemoryType': 24}]}"));
            // SMBIOSMemoryType 22 is expected to give an empty type.
            Assert.Equal("{'sticks':1,'speed_mhz':800,'rated_mhz':800,'type':''}", Scan("ram",
                "{'Win32_PhysicalMemory': [" +
                "{'Capacity': 8, 'Speed': 800, 'ConfiguredClockSpeed': 800, 'SMBIOSMemoryType': 22}]}"));
        }

        [Fact]
        public void WindowsElevenFromBuild22000() {
            // The caption says Windows 10, but build 22000 is expected to be reported as Windows
            // 11, while 19045 below stays Windows 10.
            Assert.Equal("{'name':'Windows 11 Pro','build':'22000'}", Scan("os",
                "{'Win32_OperatingSystem': [{'Caption': 'Microsoft Windows 10 Pro', 'BuildNumber': '22000'}]}"));
            Assert.Equal("{'name':'Windows 10 Pro','build':'19045'}", Scan("os",
                "{'Win32_OperatingSystem': [{'Caption': 'Microsoft Windows 10 Pro', 'BuildNumber': '19045'}]}"));
        }

        [Fact]
        public void LaptopOrDesktop() {
            // One laptop chassis type in the list is enough, even next to 3.
            Assert.Equal("'laptop'", Scan("device_type", "{'Win32_SystemEnclosure': [{'ChassisTypes': [3, 10]}]}"));
            // With no Win32_SystemEnclosure data, a battery instance alone gives laptop.
            Assert.Equal("'laptop'", Scan("device_type", "{'Win32_Battery': [{'Name': 'Battery'}]}"));
            // Chassis type 7 together with a battery named UPS is expected to give desktop.
            Assert.Equal("'desktop'", Scan("device_type",
                "{'Win32_SystemEnclosure': [{'ChassisTypes': [7]}], 'Win32_Battery': [{'Name': 'UPS'}]}"));
        }
    }
}
