/*
 * Gathers evidence about the machine's real-time clock and its backup cell. It reads firmware and
 * board facts from WMI and the registry, the current clock and Windows Time settings, a battery
 * voltage from hardware-monitor WMI namespaces, and events from the System and Time-Service
 * Operational logs. Scan runs these phases in a fixed order into one ScanResult and sets
 * ScanProgress.Stage between them. System-log records are read oldest first and passed one by one
 * to Feed, which keeps running state in a LogState and builds power-ons, corrections, backward
 * steps, unexpected shutdowns and time-service events. Associate then ties these lists to
 * power-ons, and FindLastSync picks the latest sync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using LanmeLio.Kit;
using Microsoft.Win32;

namespace LanmeLio.Cmos
{
    /// <summary>
    /// Holds no mutable fields of its own; all scan state travels in the ScanResult and, during the
    /// System log pass, in a LogState.
    /// </summary>
    internal static class Collector
    {
        /// <summary>
        /// Provider names are compared with the record's ProviderName by plain string equality, so
        /// they must match the log's spelling exactly, case included.
        /// </summary>
        const string KernelGeneral = "Microsoft-Windows-Kernel-General";
        const string KernelPower   = "Microsoft-Windows-Kernel-Power";
        const string KernelBoot    = "Microsoft-Windows-Kernel-Boot";
        const string TimeService   = "Microsoft-Windows-Time-Service";
        const string EventLogProvider = "EventLog";

        /// <summary>
        /// ReadFacts must run before ReadSystemLog because PlausibleFloorUtc reads the firmware
        /// date from r.Facts. Associate and FindLastSync only combine lists already filled, so both
        /// log passes must finish first.
        /// </summary>
        public static ScanResult Scan(ScanProgress progress)
        {
            var sw = Stopwatch.StartNew();
            var r = new ScanResult();
            r.NowUtc = DateTime.UtcNow;

            progress.Stage = 0;
            r.Machine = MachineInfo.Collect();
            ReadFacts(r);
            ReadClock(r);
            ReadSensor(r);

            progress.Stage = 1;
            ReadSystemLog(r, progress);

            progress.Stage = 2;
            ReadOperationalLog(r);

            progress.Stage = 3;
            Associate(r);
            FindLastSync(r);
            // ScanTime covers all four stages, measured by the stopwatch started on entry.
            r.ScanTime = sw.Elapsed;
            return r;
        }

        // ---- system facts ----

        static void ReadFacts(ScanResult r)
        {
            // Fills r.Facts partly from fresh WMI queries and partly by copying values that
            // MachineInfo.Collect already put in r.Machine, so Scan sets r.Machine before calling
            // this.
            var f = r.Facts;
            var m = r.Machine;

            var bios = Wmi.First("SELECT Manufacturer FROM Win32_BIOS");
            f.BiosVendor  = MachineInfo.Useful(Wmi.Str(bios, "Manufacturer"));
            f.BiosVersion = m.BiosVersion;
            f.BiosDate    = m.BiosDate;

            var bb = Wmi.First("SELECT Manufacturer, Product, Version FROM Win32_BaseBoard");
            f.BoardMaker   = MachineInfo.Useful(Wmi.Str(bb, "Manufacturer"));
            f.BoardProduct = MachineInfo.Useful(Wmi.Str(bb, "Product"));
            f.BoardVersion = MachineInfo.Useful(Wmi.Str(bb, "Version"));

            var en = Wmi.First("SELECT ChassisTypes FROM Win32_SystemEnclosure");
            f.Chassis = Wmi.Longs(en, "ChassisTypes");
            f.ChassisName = ChassisName(f.Chassis);
            f.Laptop = m.IsLaptop;
            f.Vm = m.IsVirtualMachine;

            // The InstallDate under CurrentVersion moves with every feature
            // upgrade; the earliest stamp under SYSTEM\Setup\Source OS (*)
            // keeps the date of the original installation.
            var best = UnixDate(RegValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallDate"));
            // A registry error ends the search of SYSTEM\Setup silently, and InstallDate then
            // keeps the CurrentVersion value, which may itself be null. InstallFromUpgrade is set
            // only when a Source OS key holds a date older than the best so far.
            try
            {
                using (var setup = Registry.LocalMachine.OpenSubKey(@"SYSTEM\Setup"))
                {
                    if (setup != null)
                    {
                        foreach (var k in setup.GetSubKeyNames())
                        {
                            // Subkeys are matched by prefix only, ignoring case, so every subkey
                            // whose name starts with Source OS takes part, whatever follows.
                            if (!k.StartsWith("Source OS", StringComparison.OrdinalIgnoreCase)) continue;
                            var d = UnixDate(RegValue(@"SYSTEM\Setup\" + k, "InstallDate"));
                            if (d.HasValue && (!best.HasValue || d.Value < best.Value))
                            {
                                best = d;
                                f.InstallFromUpgrade = true;
                            }
                        }
                    }
                }
            }
            catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            f.InstallDate = best;
        }

        // SMBIOS system enclosure types.
        public static string ChassisName(long[] types)
        {
            // Returns the name for the first array entry that has a case below and skips entries
            // without one; e.g. {0x01, 0x0A} gives "Notebook". A null array, or one with no
            // matching entry, gives null.
            if (types == null) return null;
            foreach (var t in types)
                switch (t)
                {
                    case 0x03: return "Desktop";
                    case 0x04: return "Low-profile desktop";
                    case 0x05: return "Pizza box";
                    case 0x06: return "Mini tower";
                    case 0x07: return "Tower";
                    case 0x08: return "Portable";
                    case 0x09: return "Laptop";
                    case 0x0A: return "Notebook";
                    case 0x0B: return "Hand-held";
                    case 0x0D: return "All-in-one";
                    case 0x0E: return "Sub-notebook";
                    case 0x0F: return "Space-saving";
                    case 0x10: return "Lunch box";
                    case 0x11: return "Main system chassis";
                    case 0x17: return "Rack-mount";
                    case 0x18: return "Sealed-case PC";
                    case 0x1E: return "Tablet";
                    case 0x1F: return "Convertible";
                    case 0x20: return "Detachable";
                    case 0x23: return "Mini PC";
                    case 0x24: return "Stick PC";
                }
            return null;
        }

        /// <summary>
        /// Opens the key under HKLM read-only and returns the raw value object. It returns null
        /// when the key or value is absent or when the read throws one of the three caught
        /// exceptions. Callers check the returned type themselves.
        /// </summary>
        static object RegValue(string path, string name)
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(path))
                    return k == null ? null : k.GetValue(name);
            }
            catch (SecurityException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (IOException) { return null; }
        }

        /// <summary>
        /// Turns a registry seconds-since-1970 stamp into local time. The value passes through
        /// Int32 and then uint, so a DWORD that reads back as a negative int keeps its unsigned
        /// meaning: -1 becomes 4294967295 seconds. Strings holding an integer are accepted as well.
        /// </summary>
        static DateTime? UnixDate(object v)
        {
            if (v == null) return null;
            long s;
            try { s = (long)(uint)Convert.ToInt32(v, CultureInfo.InvariantCulture); }
            catch (FormatException) { return null; }
            catch (InvalidCastException) { return null; }
            catch (OverflowException) { return null; }
            // Zero and any other small value land here, so an unset stamp yields null rather than
            // the 1970 epoch.
            if (s < 315532800) return null; // before 1980
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(s).ToLocalTime();
        }

        // ---- the clock right now and the cell ----

        static void ReadClock(ScanResult r)
        {
            // Reads the local zone's name, offset and daylight state at one captured instant, then
            // Windows Time settings from the registry. A setting that is missing or of an
            // unexpected registry type leaves its field untouched.
            var c = r.Clock;
            var now = DateTime.Now;
            c.Now = now;
            var tz = TimeZoneInfo.Local;
            c.TimeZone = tz.DisplayName;
            c.Dst = tz.IsDaylightSavingTime(now);
            c.UtcOffset = tz.GetUtcOffset(now);

            var type = RegValue(@"SYSTEM\CurrentControlSet\Services\W32Time\Parameters", "Type") as string;
            if (!string.IsNullOrEmpty(type))
            {
                c.SyncType = type.Trim();
                // Any Type other than NoSync, in any case, counts as automatic; e.g. "NTP" gives
                // true. AutoTime stays unset when Type is absent or empty.
                c.AutoTime = !c.SyncType.Equals("NoSync", StringComparison.OrdinalIgnoreCase);
            }
            c.Server = ServerHost(RegValue(@"SYSTEM\CurrentControlSet\Services\W32Time\Parameters", "NtpServer") as string);

            var azu = RegValue(@"SYSTEM\CurrentControlSet\Services\tzautoupdate", "Start");
            // Only Start values 3 and 4 map to true and false; any other integer leaves AutoZone
            // null.
            if (azu is int)
                c.AutoZone = (int)azu == 3 ? (bool?)true : (int)azu == 4 ? (bool?)false : null;

            // When set, Windows treats the real-time clock as UTC instead of
            // local time.
            var rtu = RegValue(@"SYSTEM\CurrentControlSet\Control\TimeZoneInformation", "RealTimeIsUniversal");
            if (rtu is int)
                c.RtcUniversal = (int)rtu != 0;

            var lkg = RegValue(@"SYSTEM\CurrentControlSet\Services\W32Time\Config", "LastKnownGoodTime");
            // Only a value the registry returns as long is read as a FILETIME. The upper bound
            // keeps FromFileTimeUtc from throwing on values past DateTime.MaxValue.
            if (lkg is long)
            {
                var l = (long)lkg;
                if (l > 0 && l < DateTime.MaxValue.ToFileTimeUtc())
                {
                    var d = DateTime.FromFileTimeUtc(l);
                    // A value outside this range is not trusted.
                    if (d.Year >= 2005 && d.Year <= 2200)
                        c.LastKnownGoodUtc = d;
                }
            }
        }

        // First entry of an NtpServer list; bare IP addresses are not shown.
        public static string ServerHost(string s)
        {
            // Takes the first token after splitting at space, comma or opening parenthesis, so
            // "time.windows.com,0x9 other" gives "time.windows.com". A token whose part before the
            // first colon parses as an IP address is replaced by a generic phrase. Other names are
            // shortened by Fmt.Short to 48.
            if (string.IsNullOrWhiteSpace(s)) return null;
            var first = s.Trim().Split(new[] { ' ', ',', '(' }, StringSplitOptions.RemoveEmptyEntries)
                         .FirstOrDefault();
            if (string.IsNullOrEmpty(first)) return null;
            IPAddress ip;
            if (IPAddress.TryParse(first.Split(':')[0], out ip)) return "a time server";
            if (first.Equals("Local", StringComparison.OrdinalIgnoreCase)
                || first.Equals("LOCL", StringComparison.OrdinalIgnoreCase))
                return "the local clock";
            return Fmt.Short(first, 48);
        }

        // ---- voltage sensor ----

        static void ReadSensor(ScanResult r)
        {
            // Voltage sensors published by LibreHardwareMonitor or
            // OpenHardwareMonitor; the first one that names the CMOS battery
            // and reads a plausible value is taken.
            foreach (var ns in new[] { @"root\LibreHardwareMonitor", @"root\OpenHardwareMonitor" })
            {
                var rows = Wmi.Query(ns,
                    "SELECT Name, Value, SensorType, Identifier FROM Sensor WHERE SensorType='Voltage'", 3000);
                // Rows are taken in the order WMI returns them, and the first row passing every
                // check wins. LibreHardwareMonitor rows are therefore preferred, because its
                // namespace is queried first.
                foreach (var row in rows)
                {
                    var name = (Wmi.Str(row, "Name") ?? "").ToLowerInvariant();
                    var id = (Wmi.Str(row, "Identifier") ?? "").ToLowerInvariant();
                    if (id.Contains("/battery")) continue; // the laptop's main battery, not the CMOS cell
                    // Names are lowercased first, then must contain vbat or cmos, or equal battery
                    // exactly.
                    if (!(name.Contains("vbat") || name.Contains("cmos") || name == "battery")) continue;
                    object v;
                    if (!row.TryGetValue("Value", out v) || v == null) continue;
                    double d;
                    try { d = Convert.ToDouble(v, CultureInfo.InvariantCulture); }
                    catch (FormatException) { continue; }
                    catch (InvalidCastException) { continue; }
                    // E.g. a reading of 3012 is rejected, while 3.04 is kept and rounded to three
                    // decimals.
                    if (d < 0.5 || d > 3.8) continue; // noise, or in millivolts
                    r.VBat = Math.Round(d, 3);
                    // The source label comes from the namespace being queried, not from the row.
                    r.VBatSource = ns.EndsWith("LibreHardwareMonitor", StringComparison.Ordinal) ? "LibreHardwareMonitor" : "OpenHardwareMonitor";
                    return;
                }
            }
        }

        // ---- System log ----

        static void ReadSystemLog(ScanResult r, ScanProgress progress)
        {
            // First sets progress.Total from the log's record count, clamped to the int range and
            // 0 when unknown; a failure there does not stop the read. Every record is then
            // streamed through Feed with a LogState seeded by the plausibility floor. Finish runs
            // even when reading fails, so partial counts still reach r.
            try
            {
                using (var session = new EventLogSession())
                {
                    var info = session.GetLogInformation("System", PathType.LogName);
                    progress.Total = (int)Math.Min(int.MaxValue, Math.Max(0, info.RecordCount ?? 0));
                }
            }
            catch (EventLogException) { }
            catch (UnauthorizedAccessException) { }

            var floor = PlausibleFloorUtc(r.Facts);
            var s = new LogState(floor);

            try
            {
                // Read forward, oldest record first.
                var q = new EventLogQuery("System", PathType.LogName, "*[System]");
                using (var reader = new EventLogReader(q))
                {
                    reader.BatchSize = 512;
                    // Failed reads are skipped, and the 21st failure ends the loop. The counter
                    // never resets, so failures count across the whole log.
                    int errors = 0;
                    while (true)
                    {
                        EventRecord rec = null;
                        try { rec = reader.ReadEvent(); }
                        catch (EventLogException)
                        {
                            if (++errors > 20) break;
                            continue;
                        }
                        if (rec == null) break;
                        using (rec)
                        {
                            s.Count++;
                            // Progress is published every 256 records, when the low eight bits of
                            // Count are zero: at 256, 512, 768 and so on.
                            if ((s.Count & 255) == 0) progress.Done = (int)Math.Min(int.MaxValue, s.Count);

                            DateTime? t;
                            string provider;
                            int id;
                            long record;
                            try
                            {
                                t = rec.TimeCreated;
                                provider = rec.ProviderName ?? "";
                                id = rec.Id;
                                // A record without a RecordId takes the running count, so Feed's
                                // distance checks still see a number.
                                record = rec.RecordId ?? s.Count;
                            }
                            catch (EventLogException) { continue; }
                            if (t == null) continue;
                            // The lambdas run only inside Feed, before the using block disposes
                            // the record; a callback kept for later would read a disposed record.
                            Feed(r, s, provider, id, record, t.Value.ToUniversalTime(), () => Data(rec), () => LastAlive(rec));
                        }
                    }
                    // Set only when the loop ends without an escaping exception; otherwise the
                    // failure is kept as LogError text.
                    r.LogReadable = true;
                }
            }
            catch (EventLogNotFoundException e) { r.LogError = e.Message; }
            catch (UnauthorizedAccessException) { r.LogError = "access denied"; }
            catch (EventLogException e) { r.LogError = e.Message; }
            catch (InvalidOperationException e) { r.LogError = e.Message; }
            catch (ArgumentException e) { r.LogError = e.Message; }

            Finish(r, s);
            progress.Done = (int)Math.Min(int.MaxValue, s.Count);
            // Total is raised when more records were read than first reported, so Done never
            // exceeds Total.
            if (progress.Total < progress.Done) progress.Total = progress.Done;
        }

        /// <summary>
        /// OldestLog prefers the first record at or after the floor over the very first record. A
        /// log whose earliest entries carry an implausibly early clock thus still reports a
        /// sensible start. LogToUtc is the greatest time seen, not the time of the last record
        /// read.
        /// </summary>
        public static void Finish(ScanResult r, LogState s)
        {
            r.Records = s.Count;
            var first = s.PlausibleFirst ?? s.FirstUtc;
            if (first.HasValue) r.Facts.OldestLog = first.Value.ToLocalTime();
            r.LogToUtc = s.LastUtc;
        }

        // data may be null if the caller has nothing to give for this event.
        public static void Feed(ScanResult r, LogState s, string provider, int id, long record, DateTime tc,
            Func<Dictionary<string, string>> data, Func<DateTime?> lastAlive)
        {
            // Handles one record, in log order. It updates the first, plausible-first and latest
            // times, checks for a backward step, dispatches on provider and id, then advances
            // SessionMax. The data and lastAlive callbacks are invoked only for the events that
            // need them, so the record XML is parsed only when used.
            if (!s.FirstUtc.HasValue) s.FirstUtc = tc;
            if (!s.PlausibleFirst.HasValue && tc >= s.Floor) s.PlausibleFirst = tc;
            if (!s.LastUtc.HasValue || tc > s.LastUtc.Value) s.LastUtc = tc;

            // A boot is EventLog 6005 or 6009, any Kernel-Boot record, or Kernel-General 12.
            bool boot = (provider == EventLogProvider && (id == 6005 || id == 6009))
                     || provider == KernelBoot || (provider == KernelGeneral && id == 12);

            // A boot stamped more than ten minutes before the latest time of
            // the previous session means the clock went back.
            if (boot && s.SessionMax.HasValue && tc < s.SessionMax.Value.AddMinutes(-10))
            {
                var prev = r.BackSteps.Count > 0 ? r.BackSteps[r.BackSteps.Count - 1] : null;
                // A step found within 150 records of the previous one is merged into it. The merge
                // keeps the earlier FromUtc and lowers ToUtc to the earliest time seen. E.g. a
                // step at record 1000 ending 08:00, then a boot at 1080 stamped 07:55, leave one
                // step ending 07:55.
                if (prev != null && record - prev.Record < 150)
                {
                    if (tc < prev.ToUtc) prev.ToUtc = tc;
                }
                else r.BackSteps.Add(new BackStep
                {
                    Record = record,
                    FromUtc = s.SessionMax.Value,
                    ToUtc = tc,
                    What = provider == EventLogProvider ? "EventLog " + id : provider.Replace("Microsoft-Windows-", "") + " " + id
                });
            }

            bool newSession = false;

            if (provider == KernelGeneral && (id == 1 || id == 12))
            {
                // A null dictionary fails both branch checks below, so such an event adds neither
                // a power-on nor a correction.
                var d = data();
                if (d != null && id == 12)
                {
                    // ID 12 marks the start of the operating system; its
                    // StartTime holds the boot time.
                    r.PowerOns.Add(new PowerOn { Record = record, Kind = PowerOnKind.ColdBoot,
                        RtcUtc = Utc(Get(d, "StartTime")) ?? tc, BeforeUtc = s.SessionMax });
                    newSession = true;
                }
                else if (d != null)
                {
                    var newUtc = Utc(Get(d, "NewTime"));
                    var oldUtc = Utc(Get(d, "OldTime"));
                    var reason = Int(Get(d, "Reason"));
                    // Reason 2: the system time was taken from the real-time
                    // clock at boot. Reason 3: a time zone change, which is no
                    // correction.
                    if (newUtc.HasValue && oldUtc.HasValue)
                    {
                        if (reason == 2)
                        {
                            // A reason-2 set counts as LossWithEcho when a Kernel-Power 42 within
                            // the previous 300 records asked for target state 5 or higher. E.g. a
                            // 42 at record 4000 with target 5, then a set at 4120, gives
                            // LossWithEcho; a set at 4400 gives ColdBoot. A null target reads as 0
                            // and fails.
                            var p = new PowerOn { Record = record,
                                Kind = (record - s.Kp42Record < 300 && (s.Kp42Target ?? 0) >= 5
                                            ? PowerOnKind.LossWithEcho : PowerOnKind.ColdBoot),
                                RtcUtc = newUtc.Value, BeforeUtc = oldUtc.Value };
                            r.PowerOns.Add(p);
                            newSession = true;
                        }
                        else if (reason != 3 && Math.Abs((newUtc.Value - oldUtc.Value).TotalSeconds) >= 1)
                            r.Corrections.Add(new Correction { Record = record,
                                OldUtc = oldUtc.Value, NewUtc = newUtc.Value, Reason = reason,
                                Process = FileName(Get(d, "ProcessName")), Source = "Kernel-General 1" });
                    }
                }
            }
            else if (provider == KernelBoot && id == 27)
            {
                var d = data();
                var bt = d != null ? Int(Get(d, "BootType")) : null;
                var p = r.PowerOns.Count > 0 ? r.PowerOns[r.PowerOns.Count - 1] : null;
                // The boot type goes to the latest power-on only if that power-on lies fewer than
                // 120 records back and has no boot type yet. Values 1 and 2 also override Kind;
                // other values are stored without changing Kind.
                if (bt.HasValue && p != null && record - p.Record < 120 && !p.BootType.HasValue)
                {
                    p.BootType = bt;
                    if (bt == 1) p.Kind = PowerOnKind.FastStartup;
                    if (bt == 2) p.Kind = PowerOnKind.Hibernate;
                }
            }
            else if (provider == KernelPower && (id == 41 || id == 42))
            {
                // A 42 only stores its target state and record for a reason-2 set later in the
                // same pass. A 41 is an unexpected shutdown with no last-alive time.
                if (id == 42)
                {
                    var d = data();
                    if (d != null) { s.Kp42Target = Int(Get(d, "TargetState")); s.Kp42Record = record; }
                }
                else AddUnexpected(r, record, tc, null, kp41: true);
            }
            else if (provider == EventLogProvider && id == 6008)
                AddUnexpected(r, record, tc, lastAlive(), kp41: false);
            else if (provider == TimeService && (id == 33 || id == 34 || id == 35 || id == 37 || id == 50 || id == 52))
            {
                var d = data();
                if (d != null)
                {
                    var ev = new TimeServiceEvent { Record = record, TimeUtc = tc, Id = id };
                    switch (id)
                    {
                        case 33: ev.Seconds = Dbl(Get(d, "SystemTimeChangeSeconds")); break;
                        case 34:
                            ev.Seconds = Dbl(Get(d, "SystemTimeChangeSeconds"));
                            ev.MaxSeconds = Dbl(Get(d, "MaxSystemTimeChangeSeconds"));
                            ev.Source = ServerHost(Get(d, "TimeSource")); break;
                        case 35: case 37: ev.Source = ServerHost(Get(d, "TimeSource")); break;
                        case 50:
                            var ms = Dbl(Get(d, "TimeDifferenceMilliseconds"));
                            // The milliseconds are scaled to seconds, e.g. 2500 gives 2.5.
                            ev.Seconds = ms.HasValue ? ms / 1000.0 : (double?)null; break;
                        case 52: ev.Seconds = Dbl(Get(d, "TimeOffsetSeconds")); break;
                    }
                    r.TimeService.Add(ev);
                }
            }

            // After a new-session power-on, SessionMax restarts from this record's own time, so
            // the next back-step check compares against the new session only.
            if (newSession) s.SessionMax = null;
            // Records of the EventLog service do not count towards the
            // latest time of a session.
            if (provider != EventLogProvider && (!s.SessionMax.HasValue || tc > s.SessionMax.Value))
                s.SessionMax = tc;
        }

        // Records dated before the day preceding the firmware date (and
        // before 2005) are not plausible.
        public static DateTime PlausibleFloorUtc(SystemFacts f)
        {
            // The firmware date's day, read as UTC and moved back one day, replaces the 2005 floor
            // only when it is later. E.g. firmware dated the 15th of a month gives midnight UTC on
            // the 14th.
            var floor = new DateTime(2005, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            if (f != null && f.BiosDate.HasValue)
            {
                var d = DateTime.SpecifyKind(f.BiosDate.Value.Date, DateTimeKind.Utc).AddDays(-1);
                if (d > floor) floor = d;
            }
            return floor;
        }

        /// <summary>
        /// Carries state between Feed calls for one pass, so each pass needs a new instance:
        /// FirstUtc and PlausibleFirst are set once only. Kp42Record starts at -1000, so the
        /// 300-record window in Feed cannot match before a real Kernel-Power 42 appears.
        /// </summary>
        internal sealed class LogState
        {
            public LogState(DateTime floorUtc) { Floor = floorUtc; Kp42Record = -1000; }
            public DateTime Floor { get; private set; }
            public DateTime? SessionMax { get; set; }
            public DateTime? FirstUtc { get; set; }
            public DateTime? PlausibleFirst { get; set; }
            public DateTime? LastUtc { get; set; }
            public int? Kp42Target { get; set; }
            public long Kp42Record { get; set; }
            public long Count { get; set; }
        }

        /// <summary>
        /// Merges into the latest finding when its record lies within 150 of this one. A 41 and a
        /// 6008 from the same boot thus set both flags on one entry, which keeps the first record
        /// and time. A later null lastAlive does not clear an earlier value.
        /// </summary>
        static void AddUnexpected(ScanResult r, long record, DateTime tc, DateTime? lastAlive, bool kp41)
        {
            // A Kernel-Power 41 and an EventLog 6008 close together are one finding.
            var last = r.Unexpected.LastOrDefault();
            if (last == null || Math.Abs(record - last.Record) > 150)
            {
                last = new Unexpected { Record = record, LoggedUtc = tc };
                r.Unexpected.Add(last);
            }
            if (kp41) last.Kp41 = true; else last.El6008 = true;
            if (lastAlive.HasValue) last.LastAliveUtc = lastAlive;
        }

        /// <summary>
        /// Decodes the hex Binary field of a 6008 record and needs at least 32 bytes, enough for
        /// two 16-byte SYSTEMTIME structures. The one at offset 16 is taken as UTC. If it is
        /// invalid, the one at offset 0 is read as local time and converted.
        /// </summary>
        static DateTime? LastAlive(EventRecord rec)
        {
            try
            {
                var doc = XElement.Parse(rec.ToXml());
                var data = doc.Element(Ns + "EventData");
                var bin = data == null ? null : data.Element(Ns + "Binary");
                if (bin == null || string.IsNullOrWhiteSpace(bin.Value)) return null;
                var bytes = Hex(bin.Value.Trim());
                if (bytes == null || bytes.Length < 32) return null;
                var a = SystemTime(bytes, 16);
                if (a.HasValue) return DateTime.SpecifyKind(a.Value, DateTimeKind.Utc);
                var b = SystemTime(bytes, 0);
                return b.HasValue ? DateTime.SpecifyKind(b.Value, DateTimeKind.Local).ToUniversalTime() : (DateTime?)null;
            }
            catch (EventLogException) { return null; }
            catch (XmlException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>
        /// Reads 16-bit fields in SYSTEMTIME order and skips the day-of-week word at o+4. The range
        /// check rejects most bad values. The constructor still throws for an impossible day, such
        /// as 31 in a 30-day month, which is caught here.
        /// </summary>
        static DateTime? SystemTime(byte[] b, int o)
        {
            int y = BitConverter.ToUInt16(b, o), mo = BitConverter.ToUInt16(b, o + 2),
                d = BitConverter.ToUInt16(b, o + 6), h = BitConverter.ToUInt16(b, o + 8),
                mi = BitConverter.ToUInt16(b, o + 10), se = BitConverter.ToUInt16(b, o + 12), ms = BitConverter.ToUInt16(b, o + 14);
            if (y < 1980 || y > 2200 || mo < 1 || mo > 12 || d < 1 || d > 31 || h > 23 || mi > 59 || se > 59 || ms > 999) return null;
            try { return new DateTime(y, mo, d, h, mi, se, ms); }
            catch (ArgumentOutOfRangeException) { return null; }
        }

        /// <summary>
        /// Two characters make one byte; an odd length or any non-hex pair makes the whole result
        /// null.
        /// </summary>
        static byte[] Hex(string s)
        {
            if (s.Length % 2 != 0) return null;
            var b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++)
            {
                int v;
                if (!int.TryParse(s.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return null;
                b[i] = (byte)v;
            }
            return b;
        }

        // ---- Operational log ----

        static void ReadOperationalLog(ScanResult r)
        {
            // Requests only Time-Service 261 records. Each one with parsable NewTime and OldTime
            // becomes a Correction with Record -1, which Associate and FindLastSync use to tell
            // Operational-log entries from System-log ones. A read error ends the loop instead of
            // skipping the record.
            try
            {
                // Time-Service 261: the time service set the system time.
                var q = new EventLogQuery("Microsoft-Windows-Time-Service/Operational", PathType.LogName, "*[System[(EventID=261)]]");
                using (var reader = new EventLogReader(q))
                {
                    while (true)
                    {
                        EventRecord rec;
                        try { rec = reader.ReadEvent(); }
                        catch (EventLogException) { break; }
                        if (rec == null) break;
                        using (rec)
                        {
                            var d = Data(rec);
                            if (d == null) continue;
                            var newUtc = Utc(Get(d, "NewTime"));
                            var oldUtc = Utc(Get(d, "OldTime"));
                            if (!newUtc.HasValue || !oldUtc.HasValue) continue;
                            var correction = new Correction { Record = -1, OldUtc = oldUtc.Value, NewUtc = newUtc.Value,
                                Source = "Time-Service 261", Process = "w32time" };
                            long tick;
                            // TickCount is kept in milliseconds when it parses; Associate uses it
                            // to drop corrections made more than 24 hours after boot.
                            if (long.TryParse(Get(d, "TickCount") ?? "", NumberStyles.Integer,
                                    CultureInfo.InvariantCulture, out tick)) correction.TickMs = tick;
                            r.Corrections.Add(correction);
                        }
                    }
                }
                // Set only when the log opened and the loop finished. A missing log or denied
                // access leaves it false with no message.
                r.OperationalRead = true;
            }
            catch (EventLogNotFoundException) { }
            catch (UnauthorizedAccessException) { }
            catch (EventLogException) { }
            catch (InvalidOperationException) { }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Works on lists sorted by record id. For each item it walks the power-ons from newest to
        /// oldest, so the item lands on the closest qualifying power-on.
        /// </summary>
        public static void Associate(ScanResult r)
        {
            var powerOns = r.PowerOns.OrderBy(p => p.Record).ToList();
            // Only System-log corrections have non-negative records.
            var systemCorrections = r.Corrections.Where(c => c.Record >= 0).OrderBy(c => c.Record).ToList();

            foreach (var cr in systemCorrections)
            {
                PowerOn p = null;
                for (int i = powerOns.Count - 1; i >= 0; i--)
                {
                    var cp = powerOns[i];
                    if (cp.Record < cr.Record) { p = cp; break; }
                }
                if (p != null)
                {
                    // Attached only when the old time lies between six minutes before and 24 hours
                    // after that boot's clock reading. E.g. a boot reading 08:00 and an OldUtc of
                    // 09:30 give 1.5 hours, which is attached.
                    var off = (cr.OldUtc - p.RtcUtc).TotalHours;
                    if (off >= -0.1 && off <= 24) p.Corrections.Add(cr);
                }
            }

            // Operational log entries not already seen in the System log are
            // matched by time against the session they fall into.
            foreach (var cr in r.Corrections.Where(x => x.Record < 0 && Math.Abs(x.Delta) >= 1))
            {
                // An Operational entry within 3 seconds of a System-log correction, in both new
                // time and size, is treated as the same change and skipped.
                if (systemCorrections.Any(s => Math.Abs((s.NewUtc - cr.NewUtc).TotalSeconds) < 3 && Math.Abs(s.Delta - cr.Delta) < 3)) continue;
                PowerOn p = null;
                for (int i = powerOns.Count - 1; i >= 0; i--)
                {
                    var cp = powerOns[i];
                    // Takes the newest power-on whose clock reading is at most one minute after
                    // the old time and at most 24 hours before it.
                    if (cp.RtcUtc <= cr.OldUtc.AddMinutes(1) && (cr.OldUtc - cp.RtcUtc).TotalHours <= 24) { p = cp; break; }
                }
                // A TickMs above 86,400,000 (24 hours since boot) leaves the entry unattached.
                if (p != null && (!cr.TickMs.HasValue || cr.TickMs.Value <= 24L * 3600000)) p.Corrections.Add(cr);
            }

            foreach (var ts in r.TimeService.Where(x => x.Id == 33 || x.Id == 34 || x.Id == 52))
            {
                for (int i = powerOns.Count - 1; i >= 0; i--)
                {
                    var cp = powerOns[i];
                    // The loop stops at the first earlier power-on whether or not the window fits.
                    // An event more than 24 hours after its boot is therefore attached nowhere.
                    if (cp.Record >= ts.Record) continue;
                    var off = (ts.TimeUtc - cp.RtcUtc).TotalHours;
                    if (off >= -0.1 && off <= 24) cp.TimeService.Add(ts);
                    break;
                }
            }

            foreach (var u in r.Unexpected)
            {
                for (int i = powerOns.Count - 1; i >= 0; i--)
                {
                    var cp = powerOns[i];
                    // An unexpected shutdown is reported during the next boot,
                    // so it belongs to the latest power-on just before it.
                    if (cp.Record <= u.Record + 5 && u.Record - cp.Record < 200 && cp.Kind != PowerOnKind.Sleep)
                    {
                        cp.UnexpectedBefore = true;
                        if (u.LastAliveUtc.HasValue) cp.LastAliveUtc = u.LastAliveUtc;
                        break;
                    }
                }
            }

            // Each back step goes to the power-on nearest by record id within 150. A power-on
            // keeps the first step assigned to it.
            foreach (var b in r.BackSteps)
            {
                PowerOn p = null; long best = long.MaxValue;
                foreach (var cp in powerOns)
                {
                    var d = Math.Abs(cp.Record - b.Record);
                    if (d < 150 && d < best) { best = d; p = cp; }
                }
                if (p != null && p.Back == null) p.Back = b;
            }
        }

        // The last sync is the newest correction made by the time service or
        // the newest Time-Service 35/37 event; failing both, the
        // LastKnownGoodTime saved by Windows Time.
        public static void FindLastSync(ScanResult r)
        {
            // Takes the newest NewUtc among time-service corrections, then lets any newer 35 or 37
            // event replace it. The delta is then taken from the largest correction within 30
            // seconds of the chosen time. The source comes from the newest 35 or 37 event that
            // names one.
            var c = r.Clock;
            DateTime? best = null;
            string src = null;
            double? bestDelta = null;

            foreach (var cr in r.Corrections)
            {
                // A correction counts as the time service's when it came from the Operational log,
                // or when it was made by svchost.exe or w32time.
                bool byTimeService = cr.Record < 0
                    || string.Equals(cr.Process, "svchost.exe", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(cr.Process, "w32time", StringComparison.OrdinalIgnoreCase);
                if (byTimeService && (!best.HasValue || cr.NewUtc > best.Value))
                {
                    best = cr.NewUtc; bestDelta = cr.Delta; src = null;
                }
            }

            foreach (var ts in r.TimeService.Where(x => x.Id == 35 || x.Id == 37))
                if (!best.HasValue || ts.TimeUtc > best.Value)
                { best = ts.TimeUtc; bestDelta = null; }

            if (best.HasValue)
            {
                var b = best.Value;
                // Considers every correction, not just the time service's. E.g. a sync chosen at
                // 10:00:05 with corrections ending 10:00:00 (+120 s) and 10:00:20 (-2 s) gives a
                // delta of 120.
                var a = r.Corrections.Where(x => Math.Abs((x.NewUtc - b).TotalSeconds) <= 30)
                    .OrderByDescending(x => Math.Abs(x.Delta)).FirstOrDefault();
                if (a != null) bestDelta = a.Delta;
            }

            var q = r.TimeService.Where(x => (x.Id == 35 || x.Id == 37) && !string.IsNullOrEmpty(x.Source))
                    .OrderBy(x => x.TimeUtc).LastOrDefault();
            // This source may come from a different event than the chosen time.
            if (q != null) src = q.Source;

            if (!best.HasValue && c.LastKnownGoodUtc.HasValue)
            {
                best = c.LastKnownGoodUtc;
                src = "saved by Windows Time";
            }

            c.LastSyncUtc = best;
            c.LastSyncDelta = bestDelta;
            // The configured server is the last fallback when no event or saved time supplied a
            // source.
            c.LastSyncSource = src ?? c.Server;
        }

        // ---- event data ----

        static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";

        /// <summary>
        /// Builds a case-insensitive map from the EventData Data elements. Unnamed ones are keyed
        /// "#0", "#1"… by position among all Data elements, and later duplicate names overwrite
        /// earlier ones. An absent EventData gives an empty map; null comes back only when the XML
        /// cannot be read or parsed.
        /// </summary>
        static Dictionary<string, string> Data(EventRecord rec)
        {
            try
            {
                var doc = XElement.Parse(rec.ToXml());
                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var data = doc.Element(Ns + "EventData");
                if (data != null)
                {
                    int i = 0;
                    foreach (var el in data.Elements(Ns + "Data"))
                    {
                        var n = el.Attribute("Name");
                        d[n != null && !string.IsNullOrEmpty(n.Value) ? n.Value : "#" + i] = el.Value;
                        i++;
                    }
                }
                return d;
            }
            catch (EventLogException) { return null; }
            catch (XmlException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>
        /// A null map and a missing key both give null, so the parsers that wrap this call simply
        /// return null too.
        /// </summary>
        static string Get(Dictionary<string, string> d, string key)
        {
            string v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>
        /// Strips left-to-right and right-to-left marks, which would otherwise make parsing fail.
        /// It then parses with the invariant culture; text without a zone is taken as UTC, and text
        /// with an offset is converted. Years outside 1980–2200 yield null.
        /// </summary>
        public static DateTime? Utc(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return null;
            v = v.Replace("\u200E", "").Replace("\u200F", "").Trim();
            DateTime d;
            if (!DateTime.TryParse(v, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d)) return null;
            if (d.Year < 1980 || d.Year > 2200) return null;
            return DateTime.SpecifyKind(d, DateTimeKind.Utc);
        }

        /// <summary>
        /// A "0x" prefix is read as hex, e.g. "0x1A" gives 26, and anything else as decimal. Text
        /// that fits neither gives null.
        /// </summary>
        static int? Int(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return null;
            v = v.Trim();
            int x;
            if (v.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(v.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out x)) return null;
                return x;
            }
            if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out x)) return null;
            return x;
        }

        /// <summary>
        /// Uses the invariant culture, so "2.5" parses but "2,5" does not.
        /// </summary>
        static double? Dbl(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return null;
            double d;
            if (!double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return null;
            return d;
        }

        // Stored as e.g. \Device\HarddiskVolume4\Windows\System32\svchost.exe.
        public static string FileName(string path)
        {
            // Trailing backslashes are trimmed first, then the text after the last slash of either
            // kind is kept. The comment's example gives svchost.exe, which FindLastSync compares
            // against.
            if (string.IsNullOrWhiteSpace(path)) return null;
            var p = path.Trim().TrimEnd('\\');
            int i = Math.Max(p.LastIndexOf('\\'), p.LastIndexOf('/'));
            return i < 0 ? p : p.Substring(i + 1);
        }
    }
}
