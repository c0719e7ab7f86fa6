/*
 * Writes a host folder of saved event logs and a WMI dump, points STUB_HOST at it, and checks what
 * Collector.Scan builds: starts and their kinds, clock corrections, unexpected shutdowns, the last
 * sync, and the board and battery facts. Other tests push events one at a time through
 * Collector.Feed with a shared LogState. They fix how back steps, shutdown pairs and boot types
 * are matched by record distance, and they check the small parsers directly. STUB_HOST is
 * process-wide, so the class shares a collection with the window tests, and Dispose restores the
 * variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace LanmeLio.Cmos.Tests
{
    /// <summary>
    /// The check-this-PC job through Collector.Scan on a host folder the test writes (read by the event
    /// log and WMI stand-ins through STUB_HOST), and Collector's rules.
    /// </summary>
    [Collection("STUB_HOST")]
    public class CollectorTests : IDisposable
    {
        /// <summary>
        /// Provider names as they appear in the saved events; the short names keep the long event
        /// lists readable.
        /// </summary>
        private const string Kg = "Microsoft-Windows-Kernel-General", Kb = "Microsoft-Windows-Kernel-Boot",
            Kp = "Microsoft-Windows-Kernel-Power", Ts = "Microsoft-Windows-Time-Service", El = "EventLog";
        /// <summary>
        /// Every element of a saved event is put in this namespace, the one exported event files
        /// use.
        /// </summary>
        private static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";
        /// <summary>
        /// Saved at construction so Dispose can put back whatever was set before; xUnit builds a
        /// new instance for each test.
        /// </summary>
        private readonly string saved = Environment.GetEnvironmentVariable("STUB_HOST");
        /// <summary>
        /// A fresh folder name for each instance. Only the host-folder test creates it, and the
        /// no-host-folder test relies on its absence.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "cmos-host-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STUB_HOST", saved);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        private static DateTime U(string s) { return DateTime.SpecifyKind(DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Utc); }

        // One event as Event Viewer saves it; data are "Name=value", and "Binary=hex" is the binary data.
        private static XElement Ev(long rec, string provider, int id, string utc, params string[] data)
        {
            // Only the System fields the tests need: provider, event id, creation time in UTC and
            // record number.
            var e = new XElement(Ns + "Event", new XElement(Ns + "System",
                new XElement(Ns + "Provider", new XAttribute("Name", provider)), new XElement(Ns + "EventID", id),
                new XElement(Ns + "TimeCreated", new XAttribute("SystemTime", utc + "Z")), new XElement(Ns + "EventRecordID", rec)));
            // Without data items the event has no EventData at all. Splitting with a limit of 2
            // keeps any further '=' inside the value.
            if (data.Length > 0)
                e.Add(new XElement(Ns + "EventData", data.Select(d => d.Split(new[] { '=' }, 2)).Select(kv => kv[0] == "Binary"
                    ? new XElement(Ns + "Binary", kv[1]) : new XElement(Ns + "Data", new XAttribute("Name", kv[0]), kv[1]))));
            return e;
        }

        /// <summary>
        /// Writes the events as one file in the host folder, overwriting any earlier file of that
        /// name.
        /// </summary>
        private void Log(string file, params XElement[] events) { new XElement("Events", events).Save(Path.Combine(dir, file)); }

        // A 6008's binary data: the last-alive time as local then as UTC SYSTEMTIME.
        private static string LastAlive(DateTime local, DateTime utc)
        {
            // Each SYSTEMTIME field is a 16-bit value written as two hex bytes, low byte first, so
            // 0x0102 becomes "0201". Eight fields per time and two times make 64 hex digits.
            var sb = new StringBuilder();
            foreach (var d in new[] { local, utc })
                foreach (var v in new[] { d.Year, d.Month, (int)d.DayOfWeek, d.Day, d.Hour, d.Minute, d.Second, d.Millisecond })
                    sb.Append(((ushort)v & 0xFF).ToString("X2")).Append((((ushort)v) >> 8).ToString("X2"));
            return sb.ToString();
        }

        [Fact]
        public void ScanReadsTheHostFolder()
        {
            // The folder must exist before the files are written.
            Directory.CreateDirectory(dir);
            // Board, BIOS and chassis data sit in one namespace, followed by two hardware-monitor
            // namespaces with battery sensors; the first reports in millivolts.
            File.WriteAllText(Path.Combine(dir, "wmi.xml"), @"<Wmi><Namespace Name='root\cimv2'>
  <Win32_BaseBoard Manufacturer='ASUSTeK COMPUTER INC.' Product='PRIME B450M-A' Version='Rev X.0x' />
  <Win32_BIOS Manufacturer='American Megatrends Inc.' SMBIOSBIOSVersion='2202' ReleaseDate='20190315000000.000000+000' />
  <Win32_SystemEnclosure ChassisTypes='10' /></Namespace>
<Namespace Name='root\LibreHardwareMonitor'><Sensor Name='VBAT' Value='3012' SensorType='Voltage' Identifier='/lpc/it8686e/voltage/8' /></Namespace>
<Namespace Name='root\OpenHardwareMonitor'><Sensor Name='CMOS Battery' Value='3.068' SensorType='Voltage' Identifier='/lpc/it8686e/voltage/9' /></Namespace></Wmi>");
            string svchost = @"ProcessName=\Device\HarddiskVolume3\Windows\System32\svchost.exe";
            // Four starts: two plain ones, one followed by boot type 1, and one made from a
            // reason-2 time change followed by boot type 2. The log also holds an
            // unexpected-shutdown pair, two reason-1 time changes, a reason-3 change and a sync
            // event.
            Log("System.xml",
                Ev(100, Kg, 12, "2026-11-01T08:00:05", "StartTime=2026-11-01T08:00:00Z"),
                Ev(150, Kg, 13, "2026-11-01T22:00:00"),
                Ev(200, Kg, 12, "2026-11-02T07:00:05", "StartTime=2026-11-02T07:00:00Z"),
                Ev(210, Kb, 27, "2026-11-02T07:00:06", "BootType=1"),
                Ev(220, Kg, 1, "2026-11-02T07:04:00", "NewTime=2026-11-02T07:04:00Z", "OldTime=2026-11-02T07:01:00Z", "Reason=1", svchost),
                Ev(295, Kg, 12, "2026-11-03T09:00:05", "StartTime=2026-11-03T09:00:00Z"),
                Ev(300, Kp, 41, "2026-11-03T09:00:10"),
                Ev(305, El, 6008, "2026-11-03T09:00:20", "Binary=" + LastAlive(new DateTime(2026, 11, 2, 21, 15, 30), new DateTime(2026, 11, 2, 20, 15, 30))),
                Ev(400, Kp, 42, "2026-11-03T23:00:00", "TargetState=5"),
                Ev(402, Kg, 1, "2026-11-04T07:30:00", "NewTime=2026-11-04T07:30:00Z", "OldTime=2026-11-03T23:00:01Z", "Reason=2"),
                Ev(403, Kb, 27, "2026-11-04T07:30:01", "BootType=2"),
                Ev(450, Kg, 1, "2026-11-04T07:45:00", "NewTime=2026-11-04T07:45:00Z", "OldTime=2026-11-04T07:35:00Z", "Reason=1",
                    @"ProcessName=\Device\HarddiskVolume3\Windows\ImmersiveControlPanel\SystemSettings.exe"),
                Ev(460, Kg, 1, "2026-11-04T07:46:00", "NewTime=2026-11-04T08:46:00Z", "OldTime=2026-11-04T07:46:00Z", "Reason=3"),
                Ev(470, Ts, 35, "2026-11-04T07:50:10", "TimeSource=pool.ntp.org,0x9"));
            // The Operational log repeats the change at record 220 with the same times and adds a
            // 2-second change just before the sync event.
            Log("Microsoft-Windows-Time-Service%4Operational.xml",
                Ev(7, Ts, 261, "2026-11-02T07:04:00", "NewTime=2026-11-02T07:04:00Z", "OldTime=2026-11-02T07:01:00Z", "TickCount=240000"),
                Ev(8, Ts, 261, "2026-11-04T07:50:02", "NewTime=2026-11-04T07:50:02Z", "OldTime=2026-11-04T07:50:00Z", "TickCount=1200000"));
            Environment.SetEnvironmentVariable("STUB_HOST", dir);

            var r = Collector.Scan(new ScanProgress());

            Assert.True(r.LogReadable && r.OperationalRead);
            // Fourteen System events; the two Operational entries are not counted.
            Assert.Equal(14, r.Records);
            Assert.Equal(U("2026-11-01T08:00:05").ToLocalTime(), r.Facts.OldestLog);
            // The reason-2 change at 402 becomes a start of its own, and its old time is taken as
            // the last time seen before it.
            Assert.Equal(new long[] { 100, 200, 295, 402 }, r.PowerOns.Select(p => p.Record));
            Assert.Equal("ColdBoot FastStartup ColdBoot Hibernate", string.Join(" ", r.PowerOns.Select(p => p.Kind)));
            Assert.Equal(U("2026-11-03T23:00:01"), r.PowerOns[3].BeforeUtc);

            var u = Assert.Single(r.Unexpected);
            Assert.True(u.Kp41 && u.El6008);
            // The 41 and its 6008 merge into one shutdown, tied to the start at 295 just before
            // them in record order. Its last-alive time is the UTC half of the binary data.
            Assert.True(r.PowerOns[2].UnexpectedBefore);
            Assert.Equal(U("2026-11-02T20:15:30"), r.PowerOns[2].LastAliveUtc);

            // The Operational entry that repeats record 220 is dropped; the reason-3 zone change is no correction.
            Assert.Equal(new[] { 180.0 }, r.PowerOns[1].Corrections.Select(c => c.Delta));
            Assert.Equal("svchost.exe", r.PowerOns[1].Corrections[0].Process);
            // Start 402 gets the 600-second change at 450 and the 2-second Operational change.
            // Start 200 gets 180 seconds from record 220, the three minutes between old and new
            // time.
            Assert.Equal(new[] { 600.0, 2.0 }, r.PowerOns[3].Corrections.Select(c => c.Delta));
            Assert.DoesNotContain(r.Corrections, c => c.Reason == 3);

            // The sync time is the sync event's own time. Its delta comes from the 2-second change
            // logged just before it, and the source keeps only the server name.
            Assert.Equal(U("2026-11-04T07:50:10"), r.Clock.LastSyncUtc);
            Assert.Equal(2.0, r.Clock.LastSyncDelta);
            Assert.Equal("pool.ntp.org", r.Clock.LastSyncSource);

            var f = r.Facts;
            Assert.Equal(new[] { "American Megatrends Inc.", "2202", "ASUSTeK COMPUTER INC.", "PRIME B450M-A", "Rev X.0x" },
                new[] { f.BiosVendor, f.BiosVersion, f.BoardMaker, f.BoardProduct, f.BoardVersion });
            // The WMI release date is read as a date with no time of day.
            Assert.Equal(new DateTime(2019, 3, 15), f.BiosDate);
            // Chassis keeps the raw types; the name and the laptop flag both follow from type 10.
            Assert.Equal(new long[] { 10 }, f.Chassis);
            Assert.Equal("Notebook", f.ChassisName);
            Assert.True(f.Laptop);
            // The millivolt reading is dropped; the next namespace's CMOS sensor is taken.
            Assert.Equal(3.068, r.VBat);
            Assert.Equal("OpenHardwareMonitor", r.VBatSource);
        }

        [Fact]
        public void ScanWithoutAHostFolderReportsAnUnreadableLog()
        {
            // The folder is named but never created, so there is nothing to read.
            Environment.SetEnvironmentVariable("STUB_HOST", dir);

            var r = Collector.Scan(new ScanProgress());

            Assert.False(r.LogReadable);
            Assert.False(string.IsNullOrEmpty(r.LogError));
            Assert.False(r.OperationalRead);
            // Machine is still filled in although the log failed.
            Assert.NotNull(r.Machine);
            Assert.Empty(r.PowerOns);
        }

        private static void Feed(ScanResult r, Collector.LogState s, string provider, int id, long rec, string utc, params string[] data)
        {
            // Event data is split on every '=', so values passed here must not contain one; the
            // last-alive reader always yields null.
            Collector.Feed(r, s, provider, id, rec, U(utc),
                () => data.Select(d => d.Split('=')).ToDictionary(kv => kv[0], kv => kv[1]), () => null);
        }

        [Fact]
        public void BackStepsAreBootsStampedBeforeTheLastSession()
        {
            var r = new ScanResult();
            // A fresh LogState with the fixed fallback floor, since no BIOS date is known.
            var s = new Collector.LogState(Collector.PlausibleFloorUtc(null));
            Feed(r, s, Kg, 13, 1, "2026-11-01T12:00:00");
            Feed(r, s, El, 6005, 2, "2026-11-01T11:51:00");                               // within 10 minutes: none
            Feed(r, s, Kg, 12, 10, "2026-11-01T10:00:00", "StartTime=2026-11-01T09:59:55Z"); // back 2 h
            Feed(r, s, Kb, 27, 20, "2026-11-01T09:00:00");                                 // within 150 records: extends it
            Feed(r, s, El, 6005, 30, "2026-11-01T23:00:00");                               // EventLog: not the session's time
            // 380 records after the last step, this event opens a new one from 10:00. The
            // Kernel-General start, not the later EventLog stamp, set the session time.
            Feed(r, s, El, 6009, 400, "2026-11-01T09:40:00");

            Assert.Equal(2, r.BackSteps.Count);
            // The first step runs from the session end at 12:00 back to 09:00, where the nearby
            // Kernel-Boot event extended it.
            Assert.Equal(new object[] { 10L, U("2026-11-01T12:00:00"), U("2026-11-01T09:00:00"), "Kernel-General 12" },
                new object[] { r.BackSteps[0].Record, r.BackSteps[0].FromUtc, r.BackSteps[0].ToUtc, r.BackSteps[0].What });
            Assert.Equal(U("2026-11-01T10:00:00"), r.BackSteps[1].FromUtc);
            Assert.Equal("EventLog 6009", r.BackSteps[1].What);
        }

        [Fact]
        public void KernelPower41AndItsEventLog6008AreOneFinding()
        {
            var r = new ScanResult();
            var s = new Collector.LogState(Collector.PlausibleFloorUtc(null));
            DateTime a = U("2026-11-01T20:00:00"), b = U("2026-11-05T20:00:00");
            // The two lambdas supply the event data and the last-alive time; the 41s carry neither
            // here.
            Collector.Feed(r, s, Kp, 41, 100, U("2026-11-02T08:00:00"), () => null, () => null);
            Collector.Feed(r, s, El, 6008, 120, U("2026-11-02T08:00:10"), () => null, () => a);
            // Here the 6008 comes first and the 41 sixty records later; they still merge, under
            // the earlier record.
            Collector.Feed(r, s, El, 6008, 400, U("2026-11-06T08:00:10"), () => null, () => b);
            Collector.Feed(r, s, Kp, 41, 460, U("2026-11-06T08:00:20"), () => null, () => null);
            // 240 records past the last 41, so it stands alone, with no 6008 and no last-alive
            // time.
            Collector.Feed(r, s, Kp, 41, 700, U("2026-11-07T08:00:00"), () => null, () => null);

            Assert.Equal(new long[] { 100, 400, 700 }, r.Unexpected.Select(x => x.Record));
            Assert.True(r.Unexpected.Take(2).All(x => x.Kp41 && x.El6008));
            Assert.Equal(new DateTime?[] { a, b, null }, r.Unexpected.Select(x => x.LastAliveUtc));
            Assert.False(r.Unexpected[2].El6008);
        }

        [Fact]
        public void BootTypeAttachesOnceToTheNewestNearbyPowerOn()
        {
            var r = new ScanResult();
            var s = new Collector.LogState(Collector.PlausibleFloorUtc(null));
            Feed(r, s, Kg, 12, 100, "2026-11-01T08:00:00", "StartTime=2026-11-01T08:00:00Z");
            // Hex is accepted: 0x2, 50 records after its start, gives Hibernate.
            Feed(r, s, Kb, 27, 150, "2026-11-01T08:00:01", "BootType=0x2");
            Feed(r, s, Kb, 27, 160, "2026-11-01T08:00:02", "BootType=1");   // only once
            Feed(r, s, Kg, 12, 300, "2026-11-02T08:00:00", "StartTime=2026-11-02T08:00:00Z");
            Feed(r, s, Kb, 27, 420, "2026-11-02T08:00:01", "BootType=1");   // 120 records on: too far
            Feed(r, s, Kg, 12, 500, "2026-11-03T08:00:00", "StartTime=2026-11-03T08:00:00Z");
            Feed(r, s, Kb, 27, 510, "2026-11-03T08:00:01", "BootType=1");

            // A start that gets no boot type stays ColdBoot; boot type 1 gives FastStartup.
            Assert.Equal("Hibernate ColdBoot FastStartup", string.Join(" ", r.PowerOns.Select(p => p.Kind)));
            Assert.Equal(new int?[] { 2, null, 1 }, r.PowerOns.Select(p => p.BootType));
        }

        [Fact]
        public void ServerHostShowsTheFirstNamedServer()
        {
            // The leading space and the trailing flags are dropped, and only the first of the two
            // servers is shown.
            Assert.Equal("time.windows.com", Collector.ServerHost(" time.windows.com,0x9 time.nist.gov,0x9"));
            Assert.Equal("pool.ntp.org", Collector.ServerHost("pool.ntp.org (ntp.m|0x9)"));
            // An address with a port is not shown; a generic phrase replaces it.
            Assert.Equal("a time server", Collector.ServerHost("192.0.2.10:123,0x8"));
            Assert.Equal("the local clock", Collector.ServerHost("LOCL"));
            Assert.Null(Collector.ServerHost("  "));
            // The name has 72 characters and is cut to 48.
            Assert.Equal(48, Collector.ServerHost(new string('a', 60) + ".example.com").Length);
        }

        [Fact]
        public void ChassisNameIsTheFirstKnownType()
        {
            // Types are tried in order: 2 is not known, 10 is.
            Assert.Equal("Notebook", Collector.ChassisName(new long[] { 2, 10, 3 }));
            Assert.Equal("Mini PC", Collector.ChassisName(new long[] { 0x23 }));
            // No known type, or no array at all, gives null.
            Assert.Null(Collector.ChassisName(new long[] { 1, 2 }));
            Assert.Null(Collector.ChassisName(null));
        }

        [Fact]
        public void UtcReadsEventTimesAsUtc()
        {
            // The left-to-right and right-to-left marks around the text are ignored, and the
            // fractional seconds are kept.
            Assert.Equal(U("2026-11-03T07:12:45.5"), Collector.Utc("\u200E2026-11-03T07:12:45.5000000Z\u200F"));
            Assert.Equal(DateTimeKind.Utc, Collector.Utc("2026-11-03T07:12:45Z").Value.Kind);
            // Offsets are converted, and a stamp with no zone is read as UTC rather than local.
            Assert.Equal(U("2026-11-03T07:12:45"), Collector.Utc("2026-11-03T08:12:45+01:00"));
            Assert.Equal(U("2026-11-03T07:12:45"), Collector.Utc("2026-11-03 07:12:45"));
            // This stamp parses but is older than the function accepts, so it gives null, as text
            // that is no time or null does.
            Assert.Null(Collector.Utc("1979-12-31T23:59:59Z"));
            Assert.Null(Collector.Utc("not a time"));
            Assert.Null(Collector.Utc(null));
        }

        [Fact]
        public void PlausibleFloorIsTheDayBeforeTheFirmwareDateOr2005()
        {
            // The time of day is dropped before stepping back one day.
            Assert.Equal(U("2019-03-14"), Collector.PlausibleFloorUtc(new SystemFacts { BiosDate = new DateTime(2019, 3, 15, 17, 30, 0) }));
            // A firmware date before the fixed floor falls back to that floor, as a missing date
            // or missing facts do.
            Assert.Equal(U("2005-01-01"), Collector.PlausibleFloorUtc(new SystemFacts { BiosDate = new DateTime(2003, 6, 1) }));
            Assert.Equal(U("2005-01-01"), Collector.PlausibleFloorUtc(new SystemFacts()));
            Assert.Equal(U("2005-01-01"), Collector.PlausibleFloorUtc(null));
        }
    }
}
