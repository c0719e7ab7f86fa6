/*
 * Checks the analysis end to end on the demo scan, then one rule at a time on scans built by hand.
 * Each hand-made scan has a fixed current time, a board of a given age and a hundred days of log.
 * Start adds one power-on with an optional clock correction, and Judge wraps a single start into a
 * scan and returns its only timeline entry. Each test then asserts the kind and strength of that
 * entry and the verdict and confidence that Assess reaches. The time-zone test changes the zone
 * for the whole process, so the class belongs to a collection that never runs alongside others.
 */
using System;
using System.Linq;
using Xunit;

namespace LanmeLio.Cmos.Tests
{
    /// <summary>Tests that change the process's time zone run alone.</summary>
    [CollectionDefinition("Time zone", DisableParallelization = true)]
    public class TimeZoneCollection { }

    /// <summary>Analysis on the demo data, then the rules it rests on, on hand-made scans.</summary>
    [Collection("Time zone")]
    public class AnalysisTests
    {
        /// <summary>
        /// Fixed and in UTC, so ages and day counts are the same on every run; Scan converts it to
        /// local time for the facts it fills in.
        /// </summary>
        static readonly DateTime Now = new DateTime(2026, 6, 15, 12, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Seconds in an hour, since corrections are given in seconds.
        /// </summary>
        const double H = 3600;

        static ScanResult Scan(bool laptop = false, double biosYears = 3)
        {
            var r = new ScanResult { NowUtc = Now, LogReadable = true };
            // Counted back from the local date in days of 365.25, so biosYears 3 puts the BIOS
            // date 1095.75 days back.
            r.Facts.BiosDate = Now.ToLocalTime().Date.AddDays(-365.25 * biosYears);
            // A hundred days of log keeps the covered history the same in every scan unless a test
            // moves it.
            r.Facts.OldestLog = Now.ToLocalTime().AddDays(-100);
            r.Facts.Laptop = laptop;
            return r;
        }

        /// <summary>A start whose clock read rtc, with before the last time seen before it and Windows' correction after it.</summary>
        static PowerOn Start(ScanResult r, DateTime rtc, DateTime? before, double correction, PowerOnKind kind = PowerOnKind.ColdBoot)
        {
            // Records rise with each start and sit 100 apart, which leaves room for a test's own
            // entries between starts, as the unexpected-shutdown test does at +3.
            var p = new PowerOn { Record = 1000 + r.PowerOns.Count * 100, Kind = kind, RtcUtc = rtc, BeforeUtc = before };
            // A zero correction adds none. Otherwise the correction is logged 3 minutes after the
            // start and moves the clock by correction seconds, so a positive value means the clock
            // was slow: 2 * H says it read two hours behind.
            if (correction != 0)
                p.Corrections.Add(new Correction { Record = p.Record + 10, OldUtc = rtc.AddMinutes(3), NewUtc = rtc.AddMinutes(3).AddSeconds(correction),
                    Process = "svchost.exe", Source = "Kernel-General 1" });
            r.PowerOns.Add(p);
            return p;
        }

        static Evidence Judge(PowerOnKind kind, DateTime rtc, DateTime? before, double correction, out Assessment a)
        {
            var r = Scan();
            Start(r, rtc, before, correction, kind);
            a = Analysis.Assess(r);
            // Null when the start produced no entry; more than one entry makes SingleOrDefault
            // throw, so each case must yield at most one.
            return a.Timeline.SingleOrDefault();
        }

        [Fact]
        public void DemoShowsALaptopWhoseClockResetThreeTimes()
        {
            var demo = DemoData.Create();
            var a = Analysis.Assess(demo);
            Assert.Equal(Verdict.LikelyDead, a.Verdict);
            Assert.Equal(Confidence.High, a.Confidence);
            Assert.Equal(4, a.Resets);
            Assert.Equal(14, a.TestsPassed);
            Assert.Equal(19, a.Tests);
            Assert.Equal("6–7", a.Age.Range);
            // Ten entries: resets, a stopped clock and one behind clock among passes, plus one
            // sync. Index 7 is the ClockBehind checked next.
            Assert.Equal(new[] { SignKind.Sync, SignKind.ClockReset, SignKind.ClockReset, SignKind.Passed, SignKind.ClockReset,
                                 SignKind.ClockStopped, SignKind.Passed, SignKind.ClockBehind, SignKind.Passed, SignKind.Passed },
                         a.Timeline.Select(e => e.Kind).ToArray());
            Assert.Equal(Strength.Weak, a.Timeline[7].Strength);
            // Record numbers follow time, up to the latest sync.
            var byRecord = demo.Corrections.OrderBy(c => c.Record).Select(c => c.NewUtc).ToList();
            Assert.Equal(byRecord.OrderBy(t => t), byRecord);
        }

        [Fact]
        public void EachStartIsJudgedByTheFirstBranchThatMatches()
        {
            var t = Now.AddDays(-10);
            Assessment a;
            // The clock read a default date and the correction carries it forward to t. Because
            // that reading also lies before the last time seen, the start would fit ClockBackwards
            // too; the reset branch wins by coming first. One strong reset alone already gives
            // LikelyDead at medium confidence.
            var reset = Judge(PowerOnKind.ColdBoot, new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc), t.AddHours(-9), (t - new DateTime(2000, 1, 1)).TotalSeconds, out a);
            Assert.Equal(SignKind.ClockReset, reset.Kind);
            Assert.Equal(Strength.Strong, reset.Strength);
            Assert.Equal(Verdict.LikelyDead, a.Verdict);
            Assert.Equal(Confidence.Medium, a.Confidence);

            // The clock reads two hours earlier than the last time seen before the start. The sign
            // is strong, yet one such sign only reaches Watch, unlike a single reset.
            var back = Judge(PowerOnKind.ColdBoot, t.AddHours(-2), t, 12 * H, out a);
            Assert.Equal(SignKind.ClockBackwards, back.Kind);
            Assert.Equal(Strength.Strong, back.Strength);
            Assert.Equal(Verdict.Watch, a.Verdict);
            Assert.Equal(Confidence.Medium, a.Confidence);

            // Ten hours off but only a minute gained, then a ten-hour correction: the stopped
            // branch catches this before the behind branch would.
            var stopped = Judge(PowerOnKind.ColdBoot, t.AddSeconds(60), t, 10 * H, out a);
            Assert.Equal(SignKind.ClockStopped, stopped.Kind);
            Assert.Equal(Strength.Strong, stopped.Strength);

            // Twelve hours off and two hours slow is a medium sign, and the start counts as a test
            // that did not pass.
            var behind = Judge(PowerOnKind.ColdBoot, t, t.AddHours(-12), 2 * H, out a);
            Assert.Equal(SignKind.ClockBehind, behind.Kind);
            Assert.Equal(Strength.Medium, behind.Strength);
            Assert.Equal(1, a.Tests);
            Assert.Equal(0, a.TestsPassed);

            // Five minutes fast is no sign, and the start still counts as a passed test.
            var ahead = Judge(PowerOnKind.ColdBoot, t, t.AddHours(-12), -300, out a);
            Assert.Equal(SignKind.Ahead, ahead.Kind);
            Assert.False(ahead.IsSign);
            Assert.Equal(1, a.TestsPassed);

            // A fast-startup start still counts as a test. Half a second of drift over ten hours
            // off passes and sets the longest off time to 10 hours.
            var passed = Judge(PowerOnKind.FastStartup, t, t.AddHours(-10), 0.5, out a);
            Assert.Equal(SignKind.Passed, passed.Kind);
            Assert.True(passed.Good);
            Assert.Equal(10, a.LongestOffHours);
            Assert.Equal(Verdict.NoSigns, a.Verdict);
        }

        [Fact]
        public void ASleepWakeIsNoTestAndItsSignsDropOneStep()
        {
            Assessment a;
            // With no correction there is nothing to judge, so a sleep wake adds no entry and no
            // test.
            Assert.Null(Judge(PowerOnKind.Sleep, Now.AddDays(-3), Now.AddDays(-3).AddHours(-8), 0, out a));
            Assert.Equal(0, a.Tests);
            // The same two-hour lag that is Medium after a cold boot drops to Weak, one step down
            // the Strength order.
            var behind = Judge(PowerOnKind.Sleep, Now.AddDays(-3), Now.AddDays(-3).AddHours(-8), 2 * H, out a);
            Assert.Equal(SignKind.ClockBehind, behind.Kind);
            Assert.Equal(Strength.Weak, behind.Strength);
        }

        [Fact]
        public void AClockKeptInUtcMatchesTheTimeZone()
        {
            // India keeps +05:30 all year, so a hardware clock in UTC reads 5.5 h behind.
            var old = Environment.GetEnvironmentVariable("TZ");
            // TZ picks the zone where the runtime reads it, and ClearCachedData makes
            // TimeZoneInfo.Local take up the change. The finally block restores both in the same
            // way.
            Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
            TimeZoneInfo.ClearCachedData();
            try
            {
                Assessment a;
                var t = Now.AddDays(-5);
                // The 5.5-hour lag equals the zone's offset, so the start becomes a TimeZone entry
                // instead of ClockBehind.
                var e = Judge(PowerOnKind.ColdBoot, t, t.AddHours(-10), 5.5 * H, out a);
                Assert.Equal(SignKind.TimeZone, e.Kind);
                Assert.False(e.IsSign);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", old);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void DecideStepsFromNoSignsToLikelyDead()
        {
            // Age alone: a nine-year-old board with a clean log.
            var old = Analysis.Assess(Scan(biosYears: 9));
            // With no starts and no signs, a nine-year-old board is still enough for Watch.
            Assert.Equal(Verdict.Watch, old.Verdict);
            Assert.Equal("based on age only", old.ConfidenceWhy);

            // Two strong signs are enough for likely dead.
            var r = Scan();
            Start(r, Now.AddDays(-20).AddHours(-2), Now.AddDays(-20), 12 * H);
            Start(r, Now.AddDays(-10).AddHours(-2), Now.AddDays(-10), 12 * H);
            var two = Analysis.Assess(r);
            Assert.Equal(Verdict.LikelyDead, two.Verdict);
            Assert.Equal("2 strong signs", two.ConfidenceWhy);

            // No signs: confidence grows with passed power-offs and history; desktops stop at medium.
            foreach (var c in new[] { Tuple.Create(4, 100.0, false, Confidence.Low), Tuple.Create(5, 100.0, false, Confidence.Medium),
                                      Tuple.Create(5, 40.0, false, Confidence.Low), Tuple.Create(15, 200.0, true, Confidence.High),
                                      Tuple.Create(15, 200.0, false, Confidence.Medium) })
            {
                // Each tuple holds the passed starts, the days of history, the laptop flag and the
                // expected confidence. Five passes lift Low to Medium with a hundred days of
                // history but not with forty. Fifteen passes over two hundred days reach High only
                // on a laptop.
                var s = Scan(c.Item3);
                s.Facts.OldestLog = Now.ToLocalTime().AddDays(-c.Item2);
                // One start per day going back, each after ten hours off with half a second of
                // drift, so every one passes.
                for (int i = 0; i < c.Item1; i++) Start(s, Now.AddDays(-i - 1), Now.AddDays(-i - 1).AddHours(-10), 0.5);
                var a = Analysis.Assess(s);
                Assert.Equal(Verdict.NoSigns, a.Verdict);
                Assert.Equal(c.Item4, a.Confidence);
            }
        }

        [Fact]
        public void AgeComesFromTheBiosDateTheInstallDateOrTheOldestLog()
        {
            var r = Scan(biosYears: 4);
            var bios = Analysis.EstimateAge(r);
            Assert.Equal("BIOS date", bios.Basis);
            // A four-year-old BIOS date gives three to four years.
            Assert.Equal(3, bios.Low, 2);
            Assert.Equal(4, bios.High, 2);

            // A BIOS newer than the install was updated later, so the install date counts.
            r.Facts.InstallDate = r.Facts.BiosDate.Value.AddDays(-400);
            var install = Analysis.EstimateAge(r);
            Assert.Equal("Windows install date", install.Basis);
            // The install date lies 400 days before a BIOS date four years back, about 5.1 years
            // in all, and the range reads 5–6.
            Assert.Equal("5–6", install.Range);

            r.Facts.BiosDate = null;
            r.Facts.InstallDate = null;
            // With neither date the oldest log entry is used, and with no log date either the age
            // is unknown.
            Assert.Equal("oldest log entry", Analysis.EstimateAge(r).Basis);
            r.Facts.OldestLog = null;
            Assert.False(Analysis.EstimateAge(r).Known);
        }

        [Fact]
        public void AnUnexpectedShutdownIsListedOnlyWhenNoSignCoversItsStart()
        {
            var r = Scan();
            // The clock read a default date and the correction lands a day after the last time
            // seen, so this start is a reset. Each unexpected record sits three records after its
            // start.
            var reset = Start(r, new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc), Now.AddDays(-20), (Now.AddDays(-19) - new DateTime(2000, 1, 1)).TotalSeconds);
            var fine = Start(r, Now.AddDays(-5), Now.AddDays(-5).AddHours(-9), 0.5);
            r.Unexpected.Add(new Unexpected { Record = reset.Record + 3, LoggedUtc = Now.AddDays(-19), LastAliveUtc = Now.AddDays(-20), Kp41 = true });
            r.Unexpected.Add(new Unexpected { Record = fine.Record + 3, LoggedUtc = Now.AddDays(-5), LastAliveUtc = Now.AddDays(-5).AddHours(-9), El6008 = true });
            var shown = Analysis.Assess(r).Timeline.Where(e => e.Kind == SignKind.Unexpected).ToList();
            Assert.Single(shown);
            // The listed entry is timed at the last-alive moment in local time, not when the
            // shutdown was logged.
            Assert.Equal(Now.AddDays(-5).AddHours(-9).ToLocalTime(), shown[0].Time);
        }

        [Fact]
        public void SpanAndDaysChangeUnitAtTheirCutPoints()
        {
            Assert.Equal("59 s", Analysis.Span(59));
            Assert.Equal("1 min", Analysis.Span(60));
            Assert.Equal("1 h", Analysis.Span(H));
            // 7170 s is 1 h 59.5 min, which rounds up to 2 h.
            Assert.Equal("2 h", Analysis.Span(7170));
            // Hours and minutes last until just under two days, then whole days take over.
            Assert.Equal("47 h 59 min", Analysis.Span(2 * 86400 - 60));
            Assert.Equal("2 days", Analysis.Span(2 * 86400));
            Assert.Equal("2 months", Analysis.Span(60 * 86400));
            Assert.Equal("1.5 years", Analysis.Span(1.5 * 365.25 * 86400));
            // Negative spans carry a true minus sign, not a hyphen.
            Assert.Equal("−3 min", Analysis.Signed(-180));
            // 59.6 rounds to 60 but stays in days, because 60 is where months begin.
            Assert.Equal("60 days", Analysis.Days(59.6));
            Assert.Equal("2 months", Analysis.Days(60));
            Assert.Equal("2 years", Analysis.Days(730.5));
        }
    }
}
