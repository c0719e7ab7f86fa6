/*
 * Judges from a scan of power-on events, Windows Time events, unexpected shutdowns, the live clock
 * and the coin cell voltage whether the CMOS coin cell is failing. Assess walks the power-ons in
 * record order and hands each to Judge, which returns one Evidence item or null. Assess then adds
 * evidence for unexpected shutdowns, leftover Windows Time steps, the live clock, the last sync
 * and the voltage, and sorts it all newest first into the timeline. Decide scores the sign
 * evidence by strength and recency to pick a verdict. EstimateAge, Stage and AgeTone rate the
 * cell's age, and the formatting helpers write the text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

using F = LanmeLio.Kit.Fmt;

namespace LanmeLio.Cmos
{
    internal static class Analysis
    {
        /// <summary>
        /// Every number and date written by this class goes through this culture, so the output
        /// does not follow the user's locale settings.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;
        /// <summary>
        /// All three are in seconds; Day / 4 = 21600 s is the 6-hour threshold used for a stopped
        /// clock.
        /// </summary>
        public const double Minute = 60, Hour = 3600, Day = 86400;

        // ---- correction and clock evidence ----

        public static Assessment Assess(ScanResult r)
        {
            var a = new Assessment();
            // RTC readings earlier than this floor count as a reset to a default date (see
            // IsDefaultDate), and times before it are not shown as real times.
            var floor = Collector.PlausibleFloorUtc(r.Facts);
            a.Age = EstimateAge(r);
            var nowLocal = r.NowUtc.ToLocalTime();
            // OldestLog is compared with local time; the result is clamped at zero, so an oldest
            // entry dated in the future gives 0 days, not a negative count.
            if (r.Facts.OldestLog.HasValue) a.CoveredDays = Math.Max(0, (nowLocal - r.Facts.OldestLog.Value).TotalDays);

            var evidence = new List<Evidence>();
            // Passed power-offs are kept apart with their off time so that only the four longest
            // reach the timeline (see below).
            var offPassed = new List<KeyValuePair<double, Evidence>>();
            // Holds the power-ons that produced a sign, so the unexpected shutdown before such a
            // start is not listed a second time.
            var shownAsSign = new HashSet<PowerOn>();
            // Ascending record order matters: the LastOrDefault search for unexpected shutdowns
            // relies on it to find the latest matching power-on.
            var sorted = r.PowerOns.OrderBy(p => p.Record).ToList();

            foreach (var po in sorted)
            {
                double off;
                var e = Judge(r, po, floor, out off);
                // off stays 0 unless Judge could measure the power-off, so Tests counts only test
                // power-ons with a measured off time of at least one hour.
                if (po.Tests && off >= Hour) a.Tests++;
                if (e == null) continue;
                if (e.Kind == SignKind.Passed)
                {
                    a.TestsPassed++;
                    offPassed.Add(new KeyValuePair<double, Evidence>(off, e));
                    // Whole hours, truncated: an off time of 5400 s adds 1, not 1.5.
                    a.LongestOffHours = Math.Max(a.LongestOffHours, (int)(off / Hour));
                    continue;
                }
                // Evidence with IsSign set is remembered; other evidence for a qualifying test
                // (for example a time zone offset or a clock ahead) still counts as a passed test.
                if (e.IsSign) shownAsSign.Add(po); else if (po.Tests && off >= Hour) a.TestsPassed++;
                evidence.Add(e);
            }
            // For example, passes of 2, 9, 3, 30 and 5 hours keep only the 30, 9, 5 and 3 hour
            // ones.
            evidence.AddRange(offPassed.OrderByDescending(x => x.Key).Take(4).Select(x => x.Value));

            // unexpected shutdowns without a standalone test
            foreach (var u in r.Unexpected)
            {
                // Finds the latest non-sleep power-on with a record in the window from u.Record −
                // 199 to u.Record + 5; for u.Record = 1000 that is records 801 to 1005.
                var next = sorted.LastOrDefault(x => x.Record <= u.Record + 5 && u.Record - x.Record < 200 && x.Kind != PowerOnKind.Sleep);
                // If that start already produced a sign, the shutdown is covered by it and is
                // skipped.
                if (next != null && shownAsSign.Contains(next)) continue;
                evidence.Add(UnexpectedEvidence(u, next, floor));
            }

            // clock jumps during the session
            var usedTs = new HashSet<TimeServiceEvent>(sorted.SelectMany(p => p.TimeService));
            // Id 34 becomes a refused change; Ids 33 and 52 become corrections. Events without a
            // second count are skipped.
            foreach (var t in r.TimeService.Where(x => (x.Id == 34 || x.Id == 33 || x.Id == 52) && !usedTs.Contains(x) && x.Seconds.HasValue))
            {
                var abs = Math.Abs(t.Seconds.Value);
                // Steps under two minutes are ignored. Above that, one day or more is Medium, one
                // hour or more is Weak, and anything less is Context: 5000 s gives Weak.
                if (abs < 120) continue;
                var e = new Evidence
                {
                    Time = t.TimeUtc.ToLocalTime(),
                    Kind = t.Id == 34 ? SignKind.Refused : SignKind.SessionCorrection,
                    Strength = abs >= Day ? Strength.Medium : abs >= Hour ? Strength.Weak : Strength.Context,
                    Title = t.Id == 34
                        ? "Windows Time refused a " + Span(abs) + " clock change"
                        : "Windows Time moved the clock by " + Span(abs),
                    What = t.Id == 34
                        ? "The clock was " + Span(abs) + " off" + (t.MaxSeconds.HasValue ? " and Windows Time does not change it by more than " + Span(t.MaxSeconds.Value) + " on its own" : "") + "."
                        : "Windows Time found the clock " + Span(abs) + " off and corrected it.",
                    Why = "A clock that is far off points to a clock that lost time, though not when it happened.",
                    Value = Span(abs) + " off",
                };
                // Each of these items names the event Id it came from.
                e.Sources.Add("Time-Service " + t.Id);
                evidence.Add(e);
            }

            // current clock state
            var clock = r.Clock;
            // Skipped when r.Demo is set; the sync entry below is still added.
            if (clock.LastSyncUtc.HasValue && !r.Demo)
            {
                // Positive when the last sync lies after the current time. Above 300 s the clock
                // must have been set back since that sync, which is rated Strong.
                var behind = (clock.LastSyncUtc.Value - r.NowUtc).TotalSeconds;
                if (behind > 300)
                {
                    var e = new Evidence
                    {
                        Time = nowLocal,
                        Kind = SignKind.LiveClock,
                        Strength = Strength.Strong,
                        Title = "The clock is behind the last time sync right now",
                        What = "Windows last synced the clock at " + When(clock.LastSyncUtc.Value.ToLocalTime()) +
                            ", but the clock now shows " + When(nowLocal) + ".",
                        Why = "Time can't run backwards. The clock was reset since the last sync, usually by a power-off.",
                        Value = Span(behind) + " behind",
                    };
                    e.Sources.Add("Live clock");
                    evidence.Add(e);
                }
            }
            // Always context. It counts as good when the sync had no recorded step or the step was
            // under 120 s.
            if (clock.LastSyncUtc.HasValue)
            {
                var e = new Evidence
                {
                    Time = clock.LastSyncUtc.Value.ToLocalTime(),
                    Kind = SignKind.Sync,
                    Strength = Strength.Context,
                    Good = !clock.LastSyncDelta.HasValue || Math.Abs(clock.LastSyncDelta.Value) < 120,
                    Title = "Last time sync",
                    What = "Windows synced the clock" + (string.IsNullOrEmpty(clock.LastSyncSource) ? "" : " with " + clock.LastSyncSource)
                        + (clock.LastSyncDelta.HasValue ? " (step " + Signed(clock.LastSyncDelta.Value) + ")" : "") + ".",
                    Why = "While the PC is on and online, time sync hides a weak cell. Problems show up at the first start after a power-off.",
                    Value = clock.LastSyncDelta.HasValue ? Signed(clock.LastSyncDelta.Value) : null,
                };
                e.Sources.Add("Windows Time");
                evidence.Add(e);
            }
            // Below 2.5 V is Strong, below 2.8 V is Medium, and anything else is Context and
            // counts as good; 2.65 V gives Medium and not good.
            if (r.VBat.HasValue)
            {
                var v = r.VBat.Value;
                var e = new Evidence
                {
                    Time = nowLocal,
                    Kind = SignKind.Sensor,
                    Strength = v < 2.5 ? Strength.Strong : v < 2.8 ? Strength.Medium : Strength.Context,
                    Good = v >= 2.8,
                    Title = "Coin cell voltage: " + v.ToString("0.00", C) + " V",
                    What = "Read now from the motherboard's monitoring chip through " + r.VBatSource + ".",
                    Why = v >= 2.8
                        ? "A fresh 3 V lithium cell reads about 3.0–3.3 V. This one looks fine."
                        : v >= 2.5 ? "Below 2.8 V the cell is running down. Plan a replacement."
                        : "Below about 2.5 V many boards start to lose the time and settings. Replace the cell.",
                    Value = v.ToString("0.00", C) + " V",
                };
                e.Sources.Add(r.VBatSource);
                evidence.Add(e);
            }

            // Decide reads only the timeline, so the timeline must be filled and sorted before
            // Decide is called.
            a.Timeline.AddRange(evidence.OrderByDescending(e => e.Time));
            Decide(r, a);
            return a;
        }

        /// <summary>
        /// Checks the cases in a fixed order and keeps the first that matches: default-date reset,
        /// clock backwards, clock stopped, clock behind or refused, time zone offset, clock ahead,
        /// passed test. Returns null when none applies. offSeconds is set in every case, including
        /// the null one.
        /// </summary>
        private static Evidence Judge(ScanResult r, PowerOn p, DateTime floor, out double offSeconds)
        {
            offSeconds = 0;
            var err = p.Error;
            // A power-on counts as corrected only when it has corrections and an error of at least
            // 1 s. actual is the true start time: rtc 08:00 with err 7200 gives 10:00.
            bool corrected = p.Corrections.Count > 0 && Math.Abs(err) >= 1;
            var rtc = p.RtcUtc;
            var actual = corrected ? rtc.AddSeconds(err) : rtc;

            // Keeps only the largest refused change and the largest applied step by absolute size;
            // the smaller ones are ignored.
            var refused = p.TimeService.Where(t => t.Id == 34 && t.Seconds.HasValue).OrderByDescending(t => Math.Abs(t.Seconds.Value)).FirstOrDefault();
            var jump = p.TimeService.Where(t => (t.Id == 33 || t.Id == 52) && t.Seconds.HasValue).OrderByDescending(t => Math.Abs(t.Seconds.Value)).FirstOrDefault();
            double tsErr = refused == null ? 0 : Math.Abs(refused.Seconds.Value);
            double tsJump = jump == null ? 0 : Math.Abs(jump.Seconds.Value);
            // err is signed, so a clock that was ahead (negative err) never raises mag; only the
            // Windows Time sizes are taken as absolute values.
            double mag = Math.Max(err, Math.Max(tsErr, tsJump));
            // A time zone match is checked only for corrected power-ons; without it, tz is false.
            bool tz = corrected && TimeZoneMatch(err, actual);

            // gap is positive when the RTC read earlier than the last time seen before the
            // power-off. A larger backward span from p.Back replaces it.
            double? gap = p.BeforeUtc == null ? (double?)null : (p.BeforeUtc.Value - rtc).TotalSeconds;
            if (p.Back != null && (gap == null || gap.Value < (p.Back.FromUtc - p.Back.ToUtc).TotalSeconds))
                gap = (p.Back.FromUtc - p.Back.ToUtc).TotalSeconds;
            // The off time is measured only when the RTC was corrected or reads after the
            // plausible floor; otherwise a reset RTC would make it meaningless. It is clamped at
            // 0.
            if (p.BeforeUtc != null && (corrected || rtc >= floor))
                offSeconds = Math.Max(0, (actual - p.BeforeUtc.Value).TotalSeconds);

            var e = new Evidence();
            e.Sources.Add(p.Kind == PowerOnKind.FastStartup ? "Kernel-General 12" : "Kernel-General 1 (reason 2)");
            string start = StartName(p), wake = p.UnexpectedBefore ? " after an unexpected shutdown" : "";
            if (p.UnexpectedBefore) e.Sources.Add("Kernel-Power 41 / EventLog 6008");

            // Resets come first, so a start at a default date, which also gives a huge gap, is
            // reported as a reset and not as the clock going backwards.
            if (IsDefaultDate(r, p, floor))
            {
                e.Kind = SignKind.ClockReset; e.Strength = Strength.Strong;
                e.Title = "Clock reset to " + rtc.ToLocalTime().ToString("d MMM yyyy", C) + " at " + start;
                e.What = Capital(start) + wake + ": the clock read " + When(rtc.ToLocalTime()) + ". " + Fix(p, refused, rtc);
                e.Why = "A clock that starts at a default date lost all power while the PC was off: the coin cell no longer keeps it running. This is the classic sign of a dead CMOS battery.";
                e.Value = corrected ? Span(err) + " behind" : "reset";
            }
            else if (gap.HasValue && gap.Value >= 120 && !tz)
            {
                // A gap of at least 120 s that the time zone does not explain; one hour or more is
                // Strong, less is Medium.
                e.Kind = SignKind.ClockBackwards;
                e.Strength = gap.Value >= Hour ? Strength.Strong : Strength.Medium;
                e.Title = "Clock went back " + Span(gap.Value) + " while the PC was off";
                e.What = "Before the power-off the clock showed " + When((p.BeforeUtc ?? p.Back.FromUtc).ToLocalTime()) +
                    "; at the next " + start + wake + " it read " + When(rtc.ToLocalTime()) + ". " + Fix(p, refused, rtc);
                e.Why = "Time can't go backwards while a PC is off. The clock chip lost its time, which is what happens when its battery is too weak.";
                e.Value = "back " + Span(gap.Value);
                if (p.Back != null) e.Sources.Add("log order");
            }
            else if (p.BeforeUtc != null && Math.Abs((rtc - p.BeforeUtc.Value).TotalSeconds) <= 180 && corrected && err >= 1800 && !tz)
            {
                // For example, with the clock at 22:00 before the power-off, the RTC at 22:01 at
                // the next start and a 9 h correction, this is Strong because 9 h is at least Day
                // / 4 (6 h).
                e.Kind = SignKind.ClockStopped;
                e.Strength = err >= Day / 4 ? Strength.Strong : Strength.Medium;
                e.Title = "Clock stood still while the PC was off";
                e.What = "Off for about " + Span(err) + ", but at the next " + start + wake + " the clock showed almost the same time as before the power-off (" + When(rtc.ToLocalTime()) + "). " + Fix(p, refused, rtc);
                e.Why = "A clock only stops when its battery can no longer run it. This often comes before full resets.";
                e.Value = "stopped " + Span(err);
            }
            else if (mag >= 120 && !tz && (err >= 120 || refused != null || jump != null))
            {
                // Reported as refused only when Windows Time refused a change and the applied
                // error stayed under 120 s; otherwise as behind.
                e.Kind = refused != null && err < 120 ? SignKind.Refused : SignKind.ClockBehind;
                e.Strength = mag >= Day ? Strength.Strong : mag >= Hour ? Strength.Medium : Strength.Weak;
                // A power-on that is not a test loses one strength step, but only from above
                // Context: a 2 h Medium becomes Weak.
                if (!p.Tests && e.Strength > Strength.Context) e.Strength--;
                e.Title = "Clock " + Span(mag) + " behind after " + start;
                e.What = Capital(start) + wake + " on " + When(actual.ToLocalTime())
                    + ". " + Fix(p, refused, rtc);
                e.Why = mag >= Day
                    ? "Being days behind after a power-off means the clock lost time while the coin cell was its only power."
                    : mag >= Hour ? "Clocks drift by seconds, not hours. Losing hours while the PC was off points to a weak coin cell."
                    : "A few minutes lost while off can be an early sign of a weak cell, or just a clock that was not synced for a long time.";
                e.Value = Span(mag) + " behind";
            }
            else if (tz && Math.Abs(err) >= 120)
            {
                e.Kind = SignKind.TimeZone;
                e.Strength = Strength.Context;
                e.Title = "Clock " + Span(Math.Abs(err)) + " off after " + start + ": matches your time zone";
                e.What = Capital(start) + " on " + When(actual.ToLocalTime()) + ". " + Fix(p, refused, rtc);
                e.Why = "Another operating system on this PC (for example Linux) probably keeps the hardware clock in UTC. That is a settings mismatch, not a battery problem.";
                e.Value = Signed(err);
            }
            else if (err <= -120)
            {
                e.Kind = SignKind.Ahead;
                e.Strength = Strength.Context;
                e.Title = "Clock " + Span(-err) + " ahead after " + start;
                e.What = Capital(start) + " on " + When(actual.ToLocalTime()) + ". " + Fix(p, refused, rtc);
                e.Why = "A weak battery makes a clock lose time or reset, not gain it, so this is not a battery sign.";
                e.Value = Span(-err) + " ahead";
            }
            else if (p.Tests && offSeconds >= Hour)
            {
                e.Kind = SignKind.Passed;
                e.Strength = Strength.Context;
                e.Good = true;
                e.Title = "Off for " + Span(offSeconds) + ": the clock kept time";
                e.What = "Off from " + When(p.BeforeUtc.Value.ToLocalTime()) + " to " + When(actual.ToLocalTime()) + wake
                    + (corrected ? "; Windows corrected it by only " + Signed(err) + "." : "; no correction was needed.");
                e.Why = r.Facts.Laptop
                    ? "The clock ran correctly through the power-off (on the coin cell, or on the main battery if it still had charge)."
                    : "The clock ran correctly through the power-off (on the coin cell, or on standby power if the PC stayed plugged in).";
                e.Value = "off " + Span(offSeconds);
            }
            else return null;

            // A reset or backward jump that was never corrected is dated at the last time before
            // the power-off (or the RTC reading when that is unknown); all other cases use the
            // corrected time.
            if (e.Kind == SignKind.ClockReset || e.Kind == SignKind.ClockBackwards) e.Time = (!corrected ? (p.BeforeUtc ?? rtc) : actual).ToLocalTime();
            else e.Time = actual.ToLocalTime();
            // Only the first distinct correction source is named, even when several corrections
            // came from different sources.
            if (corrected) e.Sources.Add(p.Corrections.Select(x => x.Source).Distinct().First());
            if (refused != null) e.Sources.Add("Time-Service 34");
            if (jump != null) e.Sources.Add("Time-Service " + jump.Id);
            return e;
        }

        private static bool IsDefaultDate(ScanResult r, PowerOn p, DateTime floor)
        {
            DateTime rtc = p.RtcUtc;
            // The earliest date counts when several apply: any reading below the floor is a reset.
            if (rtc < floor) return true;
            bool longGap = p.BeforeUtc == null || (p.BeforeUtc.Value - rtc).TotalDays > 30;
            // A reading less than two days after the BIOS date counts only when no earlier time is
            // known or that time is more than 30 days later.
            if (r.Facts.BiosDate.HasValue && rtc < DateTime.SpecifyKind(r.Facts.BiosDate.Value.Date, DateTimeKind.Utc).AddDays(2) && longGap) return true;
            // A reading more than a day before the Windows install date counts when the clock had
            // already shown a time after the install before the power-off.
            if (r.Facts.InstallDate.HasValue && p.BeforeUtc != null
                && rtc < r.Facts.InstallDate.Value.ToUniversalTime().AddDays(-1) && p.BeforeUtc.Value >= r.Facts.InstallDate.Value.ToUniversalTime()) return true;
            return false;
        }

        /// <summary>
        /// Builds the follow-up sentences: a refused change, then either the total correction or up
        /// to two individual steps of at least 2 minutes.
        /// </summary>
        private static string Fix(PowerOn p, TimeServiceEvent refused, DateTime rtc)
        {
            var parts = new List<string>();
            if (refused != null) parts.Add("Windows Time refused to change it by " + Span(Math.Abs(refused.Seconds.Value)) +
                (refused.MaxSeconds.HasValue ? " (it won't move the clock more than " + Span(refused.MaxSeconds.Value) + " on its own)" : "") + ".");
            var jumps = p.Corrections.Where(c => Math.Abs(c.Delta) >= 120).ToList();
            if (jumps.Count == 0)
            {
                double err = p.Error;
                // Without large steps the total error is reported, or, with no error and no
                // refusal, the lack of any correction.
                if (Math.Abs(err) >= 1) parts.Add("Windows corrected it by " + Signed(err) + ".");
                else if (refused == null) parts.Add("The log shows no correction afterwards.");
            }
            foreach (var c in jumps.Take(2))
            {
                // Time from the start to the step, clamped at 0; under 90 s it reads "right after
                // the start", so a step 45 s in uses that wording.
                double gap = Math.Max(0, (c.OldUtc - rtc).TotalSeconds);
                // "Then it was" is used only when a refusal sentence comes first.
                parts.Add((parts.Count > 0 && refused != null ? "Then it was" : "It was") + " set " + Signed(c.Delta) + " by " + Who(c.Process) + (gap < 90 ? " right after the start." : ", " + Span(gap) + " after the start."));
            }
            return string.Join(" ", parts);
        }

        private static string Who(string process)
        {
            // An empty name or the System process reads as Windows; the names below are compared
            // without regard to case.
            if (string.IsNullOrEmpty(process) || process.Equals("System", StringComparison.OrdinalIgnoreCase)) return "Windows";
            string p = process.ToLowerInvariant();
            if (p == "svchost.exe" || p == "w32time") return "Windows Time";
            if (p == "systemsettings.exe") return "hand in Settings";
            if (p == "rundll32.exe" || p == "timedate.cpl") return "hand in Control Panel";
            if (p == "w32tm.exe") return "the w32tm command";
            // Any other process name is passed through F.Short with a limit of 40.
            return F.Short(process, 40);
        }

        private static string StartName(PowerOn p)
        {
            switch (p.Kind)
            {
                case PowerOnKind.FastStartup: return "startup (Fast Startup)";
                case PowerOnKind.Hibernate: return "resume from hibernate";
                case PowerOnKind.Sleep: return "wake from sleep";
                default: return "startup";
            }
        }

        /// <summary>
        /// Tests both the offset at that moment and the standard base offset, so a clock set in the
        /// other daylight saving season still matches.
        /// </summary>
        private static bool TimeZoneMatch(double err, DateTime atUtc)
        {
            var tz = TimeZoneInfo.Local;
            foreach (var off in new[] { tz.GetUtcOffset(atUtc).TotalSeconds, tz.BaseUtcOffset.TotalSeconds })
                if (Math.Abs(off) >= 900 && Math.Abs(err - off) <= 120) return true;
            return false;
        }

        // ---- evidence for unexpected shutdowns ----

        private static Evidence UnexpectedEvidence(Unexpected u, PowerOn next, DateTime floor)
        {
            var e = new Evidence();
            // Uses the last-alive time only when it is at or after the plausible floor; otherwise
            // it uses the time the shutdown was logged.
            e.Time = (u.LastAliveUtc != null && u.LastAliveUtc.Value >= floor ? u.LastAliveUtc.Value : u.LoggedUtc).ToLocalTime();
            e.Kind = SignKind.Unexpected; e.Strength = Strength.Context;
            e.Title = "Unexpected shutdown or power loss";
            e.What = "Windows did not shut down cleanly (power cut, flat battery, a crash or a held power button)" +
                (u.LastAliveUtc != null && u.LastAliveUtc.Value >= floor ? ". Last seen running at " + When(u.LastAliveUtc.Value.ToLocalTime()) : "") +
                (next != null && next.RtcUtc >= floor ? "; back on at " + When(next.RtcUtc.ToLocalTime()) + "." : ".");
            e.Why = "Without mains power or main battery the coin cell alone keeps the clock, so the start after this is a good test of it.";
            // Set whenever a following start was found; Assess calls this only when that start
            // produced no sign.
            e.Value = next != null ? "clock OK after" : null;
            if (u.Kp41) e.Sources.Add("Kernel-Power 41");
            if (u.El6008) e.Sources.Add("EventLog 6008");
            return e;
        }

        // ---- final diagnosis ----

        private static void Decide(ScanResult r, Assessment a)
        {
            var nowLocal = r.NowUtc.ToLocalTime();
            var signs = a.Timeline.Where(e => e.IsSign).ToList();
            double pts = 0;
            int strong = 0, resets = 0;
            foreach (var e in signs)
            {
                // Signs from the last 90 days count in full, those up to a year old count half,
                // and older ones a quarter: a sign from 200 days ago adds half its Strength value.
                double age = (nowLocal - e.Time).TotalDays;
                double recency = age <= 90 ? 1.0 : age <= 365 ? 0.5 : 0.25;
                pts += (int)e.Strength * recency;
                // The local strong and resets counts, which drive the verdict, include only the
                // last year; a.Resets below counts signs of any age.
                if (e.Strength == Strength.Strong && age <= 365) strong++;
                if (e.Kind == SignKind.ClockReset && age <= 365) resets++;
                // Two separate checks on one line: a sign 20 days old counts in both Signs30 and
                // Signs90.
                if (age <= 30) a.Signs30++; if (age <= 90) a.Signs90++;
                if (e.Kind == SignKind.ClockReset || e.Kind == SignKind.ClockBackwards || e.Kind == SignKind.ClockStopped ||
                    (e.Kind == SignKind.ClockBehind && e.Strength >= Strength.Medium)) a.Resets++;
            }
            a.Points = pts; a.Signs = signs.Count;
            // Unlike the local strong count, this counts strong signs of any age.
            a.Strong = signs.Count(e => e.Strength == Strength.Strong);
            a.LastSign = signs.Count > 0 ? (DateTime?)signs.Max(e => e.Time) : null;

            var ageEst = a.Age;
            bool desktop = !r.Facts.Laptop;
            // Any reset within a year, two strong signs within a year, or 5 recency-weighted
            // points mean likely dead; confidence is High with two resets or three strong signs.
            if (resets > 0 || strong >= 2 || pts >= 5)
            {
                a.Verdict = Verdict.LikelyDead; a.Confidence = resets >= 2 || strong >= 3 ? Confidence.High : Confidence.Medium;
                a.Headline = "Likely weak or dead";
                // The count given is a.Resets, or the number of signs when there are no reset-type
                // signs.
                a.Summary = Plural(a.Resets > 0 ? a.Resets : signs.Count, "time", "times") + " the clock lost its time while the PC was off" +
                    (a.LastSign.HasValue ? ", most recently on " + a.LastSign.Value.ToString("d MMM yyyy", C) : "") + ". That is what a weak or dead coin cell does. Replace the CMOS battery, then check the BIOS settings listed below.";
                a.ConfidenceWhy = a.Confidence == Confidence.High ? (resets >= 2 ? Plural(resets, "reset", "resets") + " to a default date" : Plural(strong, "strong sign", "strong signs"))
                    : strong >= 2 ? Plural(strong, "strong sign", "strong signs") : resets == 1 ? "one reset so far (a BIOS update or CMOS clear does the same)" : "several smaller signs add up";
            }
            else if (pts >= 2 || strong == 1)
            {
                // At least 2 points or exactly one recent strong sign; 3 or more points raise
                // confidence to Medium.
                a.Verdict = Verdict.Watch; a.Confidence = pts >= 3 ? Confidence.Medium : Confidence.Low;
                a.Headline = "Watch";
                // Quotes the two strongest signs, newest first when strengths are equal.
                a.Summary = "Some signs: " + string.Join("; ", signs.OrderByDescending(e => e.Strength).ThenByDescending(e => e.Time).Take(2).Select(e => Lower(e.Title)))
                    + ". Not conclusive yet. Check whether the clock is wrong after the next power cut or after unplugging, and keep a spare cell ready.";
                a.ConfidenceWhy = a.Confidence == Confidence.Medium ? "a few signs, none conclusive" : "a single weak sign";
            }
            else if (ageEst.Known && ageEst.Low >= 8)
            {
                a.Verdict = Verdict.Watch; a.Confidence = Confidence.Low;
                a.Headline = "Watch";
                a.Summary = "No clock problems in the log, but at about " + ageEst.Range + " years the coin cell is past its typical life. Expect it to fail soon; the first sign is usually a wrong date after the PC was unplugged.";
                a.ConfidenceWhy = "based on age only";
            }
            else
            {
                a.Verdict = Verdict.NoSigns; a.Headline = "No signs";
                string over = a.CoveredDays >= 1 ? " over " + Days(a.CoveredDays) + " of history" : "";
                // With test power-offs the summary reports how many passed; without any, it
                // describes only what the log lacks.
                a.Summary = (a.Tests > 0 ? "The clock kept time through " + F.Plural(a.TestsPassed, "power-off", "power-offs") + " of an hour or more" + over + ". " : "The log" + over + " has no clock resets, backward jumps or big corrections after startup. ") +
                    (a.Tests > 0 ? "No resets, backward jumps or big corrections after startup. " : "") +
                    (desktop
                    ? "On a desktop the coin cell only works while the PC is unplugged from the wall, so a weak cell can stay hidden until then."
                    : "On many laptops the main battery keeps the clock running, so a weak cell shows up only when the main battery runs flat.");
                // 15 passes over 180 days give High on a laptop but only Medium on a desktop; 5
                // passes over 45 days give Medium; anything less is Low.
                if (a.TestsPassed >= 15 && a.CoveredDays >= 180) a.Confidence = desktop ? Confidence.Medium : Confidence.High;
                else if (a.TestsPassed >= 5 && a.CoveredDays >= 45) a.Confidence = Confidence.Medium;
                else a.Confidence = Confidence.Low;
                a.ConfidenceWhy = a.Confidence == Confidence.Low
                    ? (a.CoveredDays < 45 ? "short log history" : "few long power-offs to test the clock")
                    : F.Plural(a.TestsPassed, "power-off", "power-offs") + " passed";
            }
        }

        // ---- age ----

        public static AgeEstimate EstimateAge(ScanResult r)
        {
            var a = new AgeEstimate();
            var now = r.NowUtc.ToLocalTime();
            DateTime? bios = r.Facts.BiosDate, install = r.Facts.InstallDate, oldest = r.Facts.OldestLog;
            // A BIOS date in the future is discarded and the other anchors are used instead.
            if (bios.HasValue && bios.Value > now) bios = null;
            // The BIOS date is used when there is no install date or the install is not more than
            // 30 days before it. The cell is then at most that old, so the range is one year
            // below: 4.5 years gives 3.5 to 4.5.
            if (bios.HasValue && (!install.HasValue || install.Value >= bios.Value.AddDays(-30)))
            {
                double yrs = Years(now - bios.Value);
                a.Known = true; a.Low = Math.Max(0, yrs - 1); a.High = yrs; a.Anchor = bios; a.Basis = "BIOS date";
            }
            else if (install.HasValue || oldest.HasValue)
            {
                // The install date, or else the oldest log entry, gives a minimum age, so the
                // range runs one year above it. With no anchor at all, Known stays false.
                var anchor = install ?? oldest.Value;
                double yrs = Years(now - anchor);
                a.Known = true; a.Low = yrs; a.High = yrs + 1; a.Anchor = anchor; a.Basis = install.HasValue ? "Windows install date" : "oldest log entry";
            }
            return a;
        }

        public static string Stage(AgeEstimate a)
        {
            if (!a.Known) return "Unknown";
            double m = a.Mid;
            // Midpoint under 3 years is young, under 5 mid-life, under 8 getting old, and anything
            // older is past typical life.
            return m < 3 ? "Young" : m < 5 ? "Mid-life" : m < 8 ? "Getting old" : "Past typical life";
        }

        public static Tone AgeTone(AgeEstimate a)
        {
            if (!a.Known) return Tone.Neutral;
            // Uses the same 5 and 8 year limits as Stage.
            return a.Mid < 5 ? Tone.Good : a.Mid < 8 ? Tone.Warn : Tone.Bad;
        }

        /// <summary>
        /// Uses 365.25 days a year and never returns a negative value.
        /// </summary>
        private static double Years(TimeSpan t) { return Math.Max(0, t.TotalDays / 365.25); }

        // ---- formatting ----

        public static string Span(double seconds)
        {
            // The sign is dropped, so callers add their own "behind", "ahead" or sign (see
            // Signed).
            double x = Math.Abs(seconds);
            // From 10 years on, decimals are dropped: 1.5 years keeps one decimal, 12.3 years
            // shows as 12.
            if (x >= Day * 365.25) { double y = x / (Day * 365.25); return y.ToString(x >= Day * 3652.5 ? "0" : "0.#", C) + " years"; }
            // Months apply from 60 days and use 30.44 days per month; between 2 and 60 days whole
            // days are shown.
            if (x >= Day * 60) { double m = Math.Round(x / (Day * 30.44)); return m.ToString("0", C) + " months"; }
            if (x >= Day * 2) { double d = Math.Round(x / Day); return d.ToString("0", C) + " days"; }
            // Minutes are rounded and can reach 60; then they roll into the hour: 7190 s gives 1 h
            // plus 59.8 min, shown as "2 h".
            if (x >= Hour) { int h = (int)(x / Hour), mi = (int)Math.Round((x - h * Hour) / Minute); if (mi == 60) { h++; mi = 0; } return h + " h" + (mi > 0 ? " " + mi + " min" : ""); }
            if (x >= Minute) { double m = Math.Round(x / Minute); return m.ToString("0", C) + " min"; }
            // Under 10 s one decimal is kept; from 10 s to a minute whole seconds are shown.
            return (x < 10 ? x.ToString("0.#", C) : Math.Round(x).ToString("0", C)) + " s";
        }

        /// <summary>
        /// Zero gets "+"; the negative sign is the Unicode minus character, not a hyphen.
        /// </summary>
        public static string Signed(double seconds) { return (seconds < 0 ? "−" : "+") + Span(seconds); }

        public static string When(DateTime local)
        {
            // The year is left out only for dates in the current local year.
            bool sameYear = local.Year == DateTime.Now.Year;
            return local.ToString(sameYear ? "ddd d MMM, HH:mm" : "ddd d MMM yyyy, HH:mm", C);
        }

        public static string Days(double days)
        {
            // The years cut-off here is two years, while Span switches to years after one.
            if (days >= 730) { double y = days / 365.25; return y.ToString("0.#", C) + " years"; }
            if (days >= 60) { double m = Math.Round(days / 30.44); return m.ToString("0", C) + " months"; }
            return Math.Round(days).ToString("0", C) + " days";
        }

        public static string Plural(long n, string one, string many) { return F.Plural(n, one, many); }
        /// <summary>
        /// Changes only the first character; empty or null input comes back unchanged, as in Lower
        /// below.
        /// </summary>
        private static string Capital(string s) { return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }
        private static string Lower(string s) { return string.IsNullOrEmpty(s) ? s : char.ToLowerInvariant(s[0]) + s.Substring(1); }
    }
}
