/*
 * Builds a complete, fixed scan result for demonstration: a made-up laptop, its clock settings and
 * about three months of power-ons, most of them followed by a clock correction, placed at day
 * offsets counted back from the current minute. Create resets the shared record counter and then
 * calls Normal, Sleep and the scenario blocks oldest first. Each of these goes through Boot, which
 * raises the counter by 140, so record numbers rise with time. Fix, Refuse and Crash give their
 * records small fixed offsets after their power-on's number. The finished result goes to
 * Collector.Associate and Collector.FindLastSync before it is returned.
 */
using System;
using Kit = LanmeLio.Kit;

namespace LanmeLio.Cmos {

internal static class DemoData {

    /// <summary>
    /// Record number of the latest power-on. Boot raises it by 140, so the records attached to one
    /// power-on (offsets 8 up to 39) never reach the next power-on's number.
    /// </summary>
    private static long _record;

    public static ScanResult Create() {
        // Reset on every call, so repeated demos get identical record numbers; the first Boot
        // yields 41140.
        _record = 41000;
        var r = new ScanResult { Demo = true };
        var now = DateTime.UtcNow;
        // Truncated to the minute. Every date below is an offset from this value, so the data
        // always looks recent whenever it is built.
        r.NowUtc = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc);

        // Local calendar day that anchors the day offsets, so scenario times are wall-clock times
        // in the zone of the machine running the demo.
        var todayLocal = r.NowUtc.ToLocalTime().Date;
        r.Machine = new Kit.MachineInfo {
            Manufacturer = "LENOVO", Model = "20N2CTO1WW", Family = "ThinkPad T490",
            ProductCode = "20N2CTO1WW", ProductVersion = "ThinkPad T490",
            BiosVersion = "N2IET93W (1.71)", BiosDate = todayLocal.AddDays(-2483),
            IsLaptop = true, HasBattery = true, OsName = "Microsoft Windows 11 Pro",
            OsBuild = 22631, OsDisplayVersion = "23H2",
            CpuName = "Intel Core i5-8365U @ 1.60GHz",
        };
        r.Facts.BiosVendor = "LENOVO"; r.Facts.BiosVersion = r.Machine.BiosVersion;
        r.Facts.BiosDate = r.Machine.BiosDate; r.Facts.BoardMaker = "LENOVO";
        r.Facts.BoardProduct = "20N2CTO1WW"; r.Facts.Chassis = new long[] { 10 };
        r.Facts.ChassisName = "Notebook"; r.Facts.Laptop = true;
        r.Facts.InstallDate = todayLocal.AddDays(-2410).AddHours(14.5);
        r.Facts.InstallFromUpgrade = true;
        r.Facts.OldestLog = todayLocal.AddDays(-94).AddHours(9);

        // Uses the real local time zone, so the offset and daylight-saving flag follow the machine
        // running the demo rather than fixed values.
        r.Clock.Now = r.NowUtc.ToLocalTime();
        r.Clock.TimeZone = TimeZoneInfo.Local.DisplayName;
        r.Clock.UtcOffset = TimeZoneInfo.Local.GetUtcOffset(r.Clock.Now);
        r.Clock.Dst = TimeZoneInfo.Local.IsDaylightSavingTime(r.Clock.Now);
        r.Clock.SyncType = "NTP"; r.Clock.AutoTime = true; r.Clock.AutoZone = false;
        r.Clock.Server = "time.windows.com";

        r.LogReadable = true; r.OperationalRead = true; r.Records = 48512;

        // Calls must stay oldest first (largest daysAgo first). Each Boot takes the next record
        // number, so out of order the record numbers would no longer rise with time.
        Normal(r, 91, 9.5, -1.2); Normal(r, 84, 11.0, 0.8); Normal(r, 77, 61.0, -2.1);
        Normal(r, 70, 9.0, -0.6); Normal(r, 63, 13.0, 1.1); Sleep(r, 58, 1.5);
        Normal(r, 56, 10.0, -0.9);

        // BeforeUtc is 10.2 h earlier, giving an overnight gap before the start with the wrong
        // clock.
        var corruptLocal = Local(todayLocal.AddDays(-48), 8, 6);
        // The clock starts 22 min 14 s behind. The 1334 s correction three minutes later puts it
        // right.
        var corrupt = Boot(r, corruptLocal.AddSeconds(-1334), corruptLocal.AddHours(-10.2));
        Fix(r, corrupt, 1334, 3, "svchost.exe");

        Normal(r, 44, 12.0, -1.4);

        // The last sign of life is 22:41. The clock comes back only 47 s later, although the real
        // start is at 12:35 the next day.
        var crashAt = Local(todayLocal.AddDays(-38), 22, 41);
        var setupAt = Local(todayLocal.AddDays(-37), 12, 35);
        var crashed = Boot(r, crashAt.AddSeconds(47), crashAt);
        Crash(r, crashed, crashAt);
        // The step is 13 h 54 min (50040 s) minus the 47 s the clock already advanced, so 49993 s.
        // Applied 2 min after boot, it leaves the clock at setupAt plus 2 min. This assumes no
        // daylight-saving change falls in between.
        Fix(r, crashed, (setupAt - crashAt).TotalSeconds - 47, 2, "svchost.exe");

        Normal(r, 33, 9.5, 0.7); Normal(r, 30, 10.5, -1.0);

        var collapseLocal = Local(todayLocal.AddDays(-26), 23, 52);
        var setupLocal = Local(todayLocal.AddDays(-25), 8, 14);
        // The clock comes up reading 00:00:31 local on 1 January 2000, so the needed step spans
        // decades.
        var collapseUtc = new DateTime(2000, 1, 1, 0, 0, 31, DateTimeKind.Local).ToUniversalTime();
        var collapsed = Boot(r, collapseUtc, collapseLocal);
        Crash(r, collapsed, collapseLocal);
        // Logged one minute after start with a requested step far above the 54000 s maximum it
        // carries. The Fix at nine minutes by SystemSettings.exe then sets the clock, leaving it
        // at setupLocal plus 9 min.
        Refuse(r, collapsed, (setupLocal - collapseUtc).TotalSeconds, 1);
        Fix(r, collapsed, (setupLocal - collapseUtc).TotalSeconds, 9, "SystemSettings.exe");

        Normal(r, 21, 8.5, -0.8); Sleep(r, 17, 0.8); Normal(r, 15, 11.0, 1.3);
        var hibLocal = Local(todayLocal.AddDays(-12), 18, 20);
        var resumeLocal = Local(todayLocal.AddDays(-11), 7, 58);
        // Another start at 1 January 2000, but marked Hibernate (BootType 2) and with no Crash
        // record.
        var hib = Boot(r, new DateTime(2000, 1, 1, 0, 1, 5, DateTimeKind.Local).ToUniversalTime(), hibLocal,
                       PowerOnKind.Hibernate);
        // The delta is measured from the RTC reading itself, so after the step the clock reads
        // resumeLocal plus 4 min.
        Fix(r, hib, (resumeLocal - hib.RtcUtc).TotalSeconds, 4, "svchost.exe");
        Normal(r, 8, 9.0, -0.5); Normal(r, 6, 10.0, 0.9);

        var freshLocal = Local(todayLocal.AddDays(-4), 21, 7);
        var resolveLocal = Local(todayLocal.AddDays(-3), 9, 31);
        // Same reset-and-crash pattern as above, but with no refusal event before the correction.
        var fresh = Boot(r, new DateTime(2000, 1, 1, 0, 0, 12, DateTimeKind.Local).ToUniversalTime(), freshLocal);
        Crash(r, fresh, freshLocal);
        Fix(r, fresh, (resolveLocal - fresh.RtcUtc).TotalSeconds, 2, "svchost.exe");
        Normal(r, 1, 9.0, -0.4);

        // The latest sync is a 0.4 s step back, 2 h 13 min before now, with a time service event
        // at the same instant. Both take the highest record numbers, past the last power-on's
        // correction.
        var syncUtc = r.NowUtc.AddHours(-2).AddMinutes(-13);
        // Jumps past the last power-on's block, so both records below exceed its correction, which
        // is at most 39 above that power-on.
        _record += 140;
        r.Corrections.Add(new Correction { Record = ++_record, OldUtc = syncUtc.AddSeconds(0.4),
            NewUtc = syncUtc, Reason = 1, Process = "svchost.exe", Source = "Kernel-General 1" });
        r.TimeService.Add(new TimeServiceEvent { Record = ++_record, TimeUtc = syncUtc,
            Id = 37, Source = "time.windows.com" });

        // Called last, once every power-on, correction and event is in place.
        Collector.Associate(r); Collector.FindLastSync(r);
        return r;
    }

    /// Local wall-clock time, expressed in UTC the way the events are
    private static DateTime Local(DateTime day, int h, int m)
        => DateTime.SpecifyKind(day.Date.AddHours(h).AddMinutes(m), DateTimeKind.Local).ToUniversalTime();

    /// <summary>
    /// Normal power-on daysAgo days back at 08:40 plus (daysAgo mod 17) minutes local; for example,
    /// 91 days gives 08:46. The RTC reads drift seconds behind real time, so -1.2 means 1.2 s
    /// ahead. The previous shutdown lies offHours earlier, and days where daysAgo is divisible by 3
    /// are fast startups. A correction of exactly drift at six minutes brings the clock back to
    /// real time.
    /// </summary>
    private static void Normal(ScanResult r, int daysAgo, double offHours, double drift) {
        var nowLocal = r.NowUtc.ToLocalTime();
        var realLocal = nowLocal.Date.AddDays(-daysAgo).AddHours(8).AddMinutes(40 + daysAgo % 17);
        var realUtc = realLocal.ToUniversalTime();
        var rtcUtc = realUtc.AddSeconds(-drift);
        var p = Boot(r, rtcUtc, realUtc.AddHours(-offHours),
                     daysAgo % 3 == 0 ? PowerOnKind.FastStartup : PowerOnKind.ColdBoot);
        Fix(r, p, drift, 6, "svchost.exe");
    }

    /// <summary>
    /// Resume from sleep at 14:05 local, hours after the suspend. No correction follows, and Boot
    /// gives it a null BootType.
    /// </summary>
    private static void Sleep(ScanResult r, int daysAgo, double hours) {
        var nowLocal = r.NowUtc.ToLocalTime();
        var resume = Local(nowLocal.Date.AddDays(-daysAgo), 14, 5);
        Boot(r, resume, resume.AddHours(-hours), PowerOnKind.Sleep);
    }

    /// <summary>
    /// Appends a power-on with the next record number. BootType is 2, 1 or 0 for hibernate, fast
    /// startup and cold boot, and null for any other kind. beforeUtc is the moment before the gap:
    /// a shutdown, a suspend or the last sign of life.
    /// </summary>
    private static PowerOn Boot(ScanResult r, DateTime rtcUtc, DateTime beforeUtc,
                                PowerOnKind kind = PowerOnKind.ColdBoot) {
        _record += 140;
        var p = new PowerOn {
            Record = _record, Kind = kind,
            BootType = kind == PowerOnKind.Hibernate ? 2
                     : kind == PowerOnKind.FastStartup ? 1
                     : kind == PowerOnKind.ColdBoot ? 0 : (int?)null,
            RtcUtc = rtcUtc, BeforeUtc = beforeUtc };
        r.PowerOns.Add(p);
        return p;
    }

    /// <summary>
    /// Logs a clock step of deltaSeconds, minutesAfter minutes by the RTC after the power-on.
    /// OldUtc is that RTC reading and NewUtc adds the step. The record is the power-on's number
    /// plus 30 plus whole minutes (3 min gives +33), so it follows any crash (+8) or refusal (+20)
    /// of the same power-on.
    /// </summary>
    private static void Fix(ScanResult r, PowerOn p, double deltaSeconds, double minutesAfter, string process) {
        var oldUtc = p.RtcUtc.AddMinutes(minutesAfter);
        r.Corrections.Add(new Correction { Record = p.Record + 30 + (long)minutesAfter,
            OldUtc = oldUtc, NewUtc = oldUtc.AddSeconds(deltaSeconds), Reason = 1,
            Process = process, Source = "Kernel-General 1" });
    }

    /// <summary>
    /// Time service event 20 records after the power-on, so before any Fix. It carries the rounded
    /// step it would need and a 54000 s maximum.
    /// </summary>
    private static void Refuse(ScanResult r, PowerOn p, double seconds, double minutesAfter) {
        r.TimeService.Add(new TimeServiceEvent { Record = p.Record + 20, TimeUtc = p.RtcUtc.AddMinutes(minutesAfter),
            Id = 34, Seconds = Math.Round(seconds), MaxSeconds = 54000, Source = "time.windows.com" });
    }

    /// <summary>
    /// Unexpected-shutdown record 8 after the power-on, logged 20 s into it by the RTC.
    /// lastAliveUtc is the real moment the previous session ended, and both flags are set.
    /// </summary>
    private static void Crash(ScanResult r, PowerOn p, DateTime lastAliveUtc) {
        r.Unexpected.Add(new Unexpected { Record = p.Record + 8, LoggedUtc = p.RtcUtc.AddSeconds(20), LastAliveUtc = lastAliveUtc,
                                          Kp41 = true, El6008 = true });
    }
}
}
