// Stand-in for the LanmeLio UI kit's machine description (namespace LanmeLio.Kit), which is not in
// this repository and can't be had: a small working replacement written from its callers. Collect()
// reads the maker, model, firmware, chassis, battery and Windows from WMI (the Wmi
// stand-in) and the Windows version name from the registry.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LanmeLio.Kit
{
    public sealed class MachineInfo
    {
        // SMBIOS enclosure types of portable machines: portable, laptop, notebook, hand-held,
        // sub-notebook, tablet, convertible, detachable.
        private static readonly long[] Portable = { 8, 9, 10, 11, 14, 30, 31, 32 };

        // Words that hypervisors put in the maker or model name of their virtual machines.
        private static readonly string[] Hypervisors =
        {
            "vmware", "virtualbox", "innotek", "qemu", "kvm", "xen", "parallels", "bochs", "bhyve", "virtual machine",
        };

        private static readonly string[] Placeholders =
        {
            "To be filled by O.E.M.", "Default string", "System manufacturer", "System Product Name", "System Version",
            "Not Applicable", "Not Specified", "None", "N/A", "O.E.M.", "OEM", "Unknown", "Type1ProductConfigId",
        };

        // Short names for the makers' registered names, tried in order.
        private static readonly Tuple<string, string>[] Makers =
        {
            Tuple.Create(@"micro-star|^msi\b", "MSI"), Tuple.Create("lenovo", "Lenovo"), Tuple.Create(@"hewlett|^hp\b", "HP"),
            Tuple.Create("dell", "Dell"), Tuple.Create("asus", "ASUS"), Tuple.Create("gigabyte", "Gigabyte"),
            Tuple.Create("asrock", "ASRock"), Tuple.Create("acer", "Acer"), Tuple.Create("microsoft", "Microsoft"),
            Tuple.Create("samsung", "Samsung"), Tuple.Create("toshiba", "Toshiba"), Tuple.Create("fujitsu", "Fujitsu"),
            Tuple.Create("apple", "Apple"), Tuple.Create("intel", "Intel"), Tuple.Create("medion", "Medion"),
            Tuple.Create("razer", "Razer"), Tuple.Create("huawei", "Huawei"), Tuple.Create("sony", "Sony"),
        };

        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Family { get; set; }
        public string ProductCode { get; set; }
        public string ProductVersion { get; set; }
        public string BiosVersion { get; set; }
        public DateTime? BiosDate { get; set; }
        public bool IsLaptop { get; set; }
        public bool HasBattery { get; set; }
        public bool IsVirtualMachine { get; set; }
        public string OsName { get; set; }
        public int OsBuild { get; set; }
        public string OsDisplayVersion { get; set; }
        public string CpuName { get; set; }

        /// <summary>The maker's short name, e.g. "MSI" for "Micro-Star International Co., Ltd.", or null.</summary>
        public string Maker
        {
            get
            {
                var name = Useful(Manufacturer);
                if (name == null) return null;
                var found = Makers.FirstOrDefault(k => Regex.IsMatch(name, k.Item1, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
                if (found != null) return found.Item2;
                // An unknown maker keeps its name without the company form, e.g. "Contoso Ltd." gives "Contoso".
                var bare = Regex.Replace(name, @"[\s,.]+(inc|corp|corporation|co|ltd|limited|gmbh|llc|ag)\b.*$", "", RegexOptions.IgnoreCase).Trim();
                return bare.Length > 0 ? bare : name;
            }
        }

        /// <summary>
        /// The first of Model, Family and ProductVersion that reads as a name rather than a type code
        /// (one word with digits, such as "20N2CTO1WW" or "MS-7C56"), e.g. "ThinkPad T490"; or null.
        /// </summary>
        public string FriendlyModel
        {
            get
            {
                return new[] { Model, Family, ProductVersion }.Select(Useful)
                    .FirstOrDefault(s => s != null && (s.Contains(" ") || !s.Any(char.IsDigit)));
            }
        }

        /// <summary>Maker and friendly model, e.g. "Lenovo ThinkPad T490"; never null.</summary>
        public string DisplayName
        {
            get
            {
                string maker = Maker, model = FriendlyModel;
                if (model == null) return maker ?? "This PC";
                return maker == null || model.StartsWith(maker, StringComparison.OrdinalIgnoreCase) ? model : maker + " " + model;
            }
        }

        /// <summary>Null for empty text and for the placeholders firmware leaves in unset fields; else the text trimmed.</summary>
        public static string Useful(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            return Placeholders.Any(p => p.Equals(s, StringComparison.OrdinalIgnoreCase)) ? null : s;
        }

        public static MachineInfo Collect()
        {
            var cs = Wmi.First("SELECT Manufacturer, Model, SystemFamily FROM Win32_ComputerSystem");
            var product = Wmi.First("SELECT Version FROM Win32_ComputerSystemProduct");
            var bios = Wmi.First("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
            var os = Wmi.First("SELECT Caption FROM Win32_OperatingSystem");
            var m = new MachineInfo
            {
                Manufacturer = Useful(Wmi.Str(cs, "Manufacturer")),
                Model = Useful(Wmi.Str(cs, "Model")),
                Family = Useful(Wmi.Str(cs, "SystemFamily")),
                ProductVersion = Useful(Wmi.Str(product, "Version")),
                BiosVersion = Useful(Wmi.Str(bios, "SMBIOSBIOSVersion")),
                BiosDate = CimDate(Wmi.Str(bios, "ReleaseDate")),
                HasBattery = Wmi.First("SELECT Name FROM Win32_Battery") != null,
                OsName = Useful(Wmi.Str(os, "Caption")),
                OsDisplayVersion = Useful(DisplayVersion()),
            };
            var chassis = Wmi.Longs(Wmi.First("SELECT ChassisTypes FROM Win32_SystemEnclosure"), "ChassisTypes");
            m.IsLaptop = m.HasBattery || (chassis != null && chassis.Any(t => Portable.Contains(t)));
            m.IsVirtualMachine = Hypervisors.Any(h => Has(m.Manufacturer, h) || Has(m.Model, h));
            return m;
        }

        private static bool Has(string s, string word)
        {
            return s != null && s.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // A CIM datetime such as "20200812000000.000000+000"; the firmware date is its day.
        private static DateTime? CimDate(string s)
        {
            DateTime d;
            if (s == null || s.Length < 8
                || !DateTime.TryParseExact(s.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return null;
            return DateTime.SpecifyKind(d, DateTimeKind.Local);
        }

        private static string DisplayVersion()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    return k == null ? null : k.GetValue("DisplayVersion") as string;
            }
            catch (SecurityException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (IOException) { return null; }
        }
    }
}
