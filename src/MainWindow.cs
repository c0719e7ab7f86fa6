/*
 * Main window of a CMOS coin cell checker that judges the cell from the clock history Windows
 * recorded rather than from a voltage reading. Showing the window, F5 or Refresh calls Start,
 * which runs either a live Collector.Scan or the sample DemoData and then Analysis.Assess, while a
 * 200 ms timer polls the shared ScanProgress to update the progress card. On success Render
 * refills every card and shows them in a fixed order. It also keeps the result in last and
 * lastAssessment for the clipboard report and the timeline's show-all action. Report builds the
 * plain-text summary used both by Copy report and by the --dump file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Cmos {
    /// <summary>
    /// One window instance owns all cards and reuses them across scans, so each Render method must
    /// set every field it relies on rather than assume a fresh card.
    /// </summary>
    internal sealed class MainWindow : AppWindow {
        /// <summary>
        /// Invariant culture used for the numbers and dates formatted here, so the report, dump and
        /// labels read the same whatever the user's regional settings.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;
        /// <summary>
        /// Kept for the whole window lifetime because Render looks up --dump after every scan, not
        /// only the first; the constructor replaces null with an empty array.
        /// </summary>
        private readonly string[] args;
        private readonly FlatButton demoButton;
        private readonly NoticeCard notice;
        private readonly VerdictCard verdict;
        private readonly ScoreCard age;
        private readonly StatCard statSigns, statTests, statCuts, statSync;
        private readonly ChartCard chart;
        private readonly ItemsCard timelineCard, clockCard, ageCard, cellCard, replaceCard, biosCard, messagesCard;
        private readonly KeyValueCard pcCard;
        private readonly CtaCard guideCta, laptopCta;
        private readonly ProgressCard progressCard;
        private readonly ToolsCard tools;
        /// <summary>
        /// Ticks on the UI thread while a scan runs; Start starts it and both Render and the
        /// failure handler stop it.
        /// </summary>
        private readonly Timer progressTimer;
        /// <summary>
        /// Points at the ScanProgress of the most recent Start only, so UpdateProgress never reads
        /// a progress object from an earlier, superseded scan.
        /// </summary>
        private ScanProgress progress;
        /// <summary>
        /// showAll is reset by every Start, so a new scan shows the short timeline again even if
        /// the previous one was expanded.
        /// </summary>
        private bool demo, showAll;
        /// <summary>
        /// Null until the first scan succeeds; CopyReport checks this before building a report.
        /// </summary>
        private ScanResult last;
        private Assessment lastAssessment;

        /// <summary>
        /// Reads --demo so the first scan can start in sample mode, adds the header buttons, then
        /// builds each card once; the timer is created here but only started by Start.
        /// </summary>
        public MainWindow(string[] args) : base(AppMark()) {
            this.args = args ?? new string[0];
            demo = KitProgram.HasFlag(this.args, "--demo");
            InitialSize = new Size(1240, 860);
            PrivacyText = "CMOS Battery Checker reads the Windows System log (startups, shutdowns and clock changes), the Windows Time log, BIOS and motherboard details and the date & time settings. It only reads: it never changes the clock or a setting. Nothing is uploaded and no serial numbers, user names or IP addresses are read. Links open lanmelio.com in your browser.";

            AddHeaderButton("Refresh", "\uE72C", ButtonKind.Secondary, "Read the logs again (F5)", Start);
            // The button names the mode you would switch to, so in demo mode it reads "My PC" and
            // otherwise "Demo"; ToggleDemo keeps label and glyph in step with this.
            demoButton = AddHeaderButton(demo ? "My PC" : "Demo", demo ? "\uE7F8" : "\uE768", ButtonKind.Secondary, "Switch between sample data and this PC", ToggleDemo);
            AddHeaderButton("Copy report", "\uE8C8", ButtonKind.Secondary, "Copy the verdict and evidence as text", CopyReport);
            AddStandardButtons("/apps/cmos-battery-checker");

            // Cards are created once here; the Render methods refill their content on each scan
            // instead of rebuilding them.
            notice = new NoticeCard(T);
            verdict = new VerdictCard(T);
            age = new ScoreCard(T, "Coin cell age (estimate)") { Span = 4 };
            statSigns = new StatCard(T, "Clock problems");
            statTests = new StatCard(T, "Power-offs passed");
            statCuts = new StatCard(T, "Unexpected shutdowns");
            statSync = new StatCard(T, "Last time sync");
            chart = new ChartCard(T, "Clock problems and unexpected shutdowns per month") { Kind = ChartKind.Bars, Span = 12 };
            timelineCard = new ItemsCard(T, "Evidence timeline") { EmptyText = "No startups, shutdowns or clock changes found in the log." };
            clockCard = new ItemsCard(T, "Live clock check") { Span = 6 };
            ageCard = new ItemsCard(T, "How old is the coin cell?") { Span = 6 };
            pcCard = new KeyValueCard(T, "This PC");
            cellCard = new ItemsCard(T, "Which coin cell does it use?") { Span = 6, TitleNote = "check before you buy" };
            replaceCard = new ItemsCard(T, "Replacing it safely") { Span = 6 };
            biosCard = new ItemsCard(T, "BIOS settings to check after replacing") { Span = 6 };
            messagesCard = new ItemsCard(T, "What the BIOS messages mean") { Span = 6 };
            guideCta = new CtaCard(T);
            laptopCta = new CtaCard(T) { Accent = Palette.Indigo };
            progressCard = new ProgressCard(T, "Checking the clock history");
            tools = new ToolsCard(T, this);
            // 200 ms polling keeps the progress text moving without redrawing on every record the
            // scan reads.
            progressTimer = new Timer { Interval = 200 };
            progressTimer.Tick += delegate { UpdateProgress(); };
        }

        /// <summary>
        /// Uses the style parsed from "cmos" unless that call hands back the shared Analyzer
        /// instance, compared by reference, in which case a disk mark with amber and violet colours
        /// is built instead.
        /// </summary>
        private static MarkStyle AppMark() {
            MarkStyle s = MarkStyle.Parse("cmos");
            return ReferenceEquals(s, MarkStyle.Analyzer) ? new MarkStyle(MarkGlyph.Disk, Color.FromArgb(245, 158, 11), Color.FromArgb(139, 92, 246)) : s;
        }

        /// <summary>
        /// The first scan starts only after the window is on screen, so the progress card can
        /// appear while the logs are read.
        /// </summary>
        protected override void OnShown(EventArgs e) { base.OnShown(e); Start(); }

        /// <summary>
        /// F5 is caught at form level before any focused child control sees it; returning true
        /// stops the key from being passed on.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            if (keyData == Keys.F5) { Start(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing) {
            // Only the timer is disposed here; the cards are passed on through ShowCards and
            // handled by the base class.
            if (disposing) { progressTimer.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Flipping the flag, the glyph and the label together keeps the button describing the
        /// other mode; Start then reruns with the new mode.
        /// </summary>
        private void ToggleDemo() {
            demo = !demo;
            demoButton.Glyph = demo ? "\uE7F8" : "\uE768";
            Header.Relabel(demoButton, demo ? "My PC" : "Demo");
            Start();
        }

        /// <summary>
        /// Does nothing when already in demo mode, so a "Show demo" action cannot flip the window
        /// back to this PC.
        /// </summary>
        private void ShowDemo() { if (!demo) { ToggleDemo(); } }

        /// <summary>
        /// Copies demo into a local before the background work begins, so pressing the demo button
        /// mid-scan cannot change what the running work reads. Each call makes a new ScanProgress
        /// and repoints progress at it, which is what UpdateProgress reads.
        /// </summary>
        private void Start() {
            bool useDemo = demo;
            showAll = false;
            SetSubtitle(useDemo ? "Demo data" : "Reading the clock history…");
            ScanProgress p = new ScanProgress();
            progress = p;
            // -1 asks the progress card for an indeterminate bar, as nothing is counted yet.
            progressCard.Set(useDemo ? "Loading the demo…" : "Reading system information…", "Startups, shutdowns and every clock change Windows recorded. Windows can't measure the coin cell itself, so the app looks at what the clock did.", -1, Tone.Info);
            ShowCards(progressCard);
            progressTimer.Start();
            // The work delegate produces the scan and its assessment as one pair, so Render always
            // receives a matching result and verdict; the last delegate handles any exception from
            // either step.
            RunAsync(() => {
                ScanResult r = useDemo ? DemoData.Create() : Collector.Scan(p);
                return new KeyValuePair<ScanResult, Assessment>(r, Analysis.Assess(r));
            }, kv => Render(kv.Key, kv.Value), ex => {
                // The timer must stop here too; otherwise the next tick would redraw the progress
                // card over the error message.
                progressTimer.Stop();
                KitProgram.LogError(ex);
                SetSubtitle("Something went wrong");
                MessageCard m = ShowMessage(Tone.Bad, "Could not read the clock history", ex.Message);
                // Both actions rerun through Start, so a retry or a switch to demo goes through
                // the same progress and render path.
                m.AddAction("Try again", ButtonKind.Primary, "\uE72C", Start);
                m.AddAction("Show demo", ButtonKind.Secondary, "\uE768", ShowDemo);
                ContentReady();
            });
        }

        /// <summary>
        /// Skipped in demo mode because DemoData.Create never advances the progress object, so its
        /// stage stays 0 and would replace the "Loading the demo…" text with the system information
        /// text.
        /// </summary>
        private void UpdateProgress() {
            ScanProgress p = progress;
            if (p == null || demo) { return; }
            // Done and Total are each read once per tick so the percentage and the record count
            // shown come from the same pair of values.
            int done = p.Done, total = p.Total;
            switch (p.Stage) {
                case 0: progressCard.Set("Reading system information…", "BIOS, motherboard, Windows install date and the date & time settings.", -1, Tone.Info); break;
                case 1:
                    // Clamped to 1 in case Done runs past Total; a Total of 0 gives -1 for an
                    // indeterminate bar. With Done 3000 and Total 12000 the fraction is 0.25,
                    // shown as "25%" and "3,000 of 12,000 records".
                    double f = total > 0 ? Math.Min(1, done / (double)total) : -1;
                    progressCard.Set("Reading the System log… " + (f >= 0 ? (f * 100).ToString("0", C) + "%" : ""), done.ToString("N0", C) + (total > 0 ? " of " + total.ToString("N0", C) : "") + " records · looking for clock resets, time corrections and power cuts.", f, Tone.Info);
                    break;
                // Stages from 2 on show a full bar, since they have no record count to measure.
                case 2: progressCard.Set("Reading the Windows Time log…", "Time syncs and how far Windows had to move the clock.", 1, Tone.Info); break;
                default: progressCard.Set("Weighing the evidence…", "Comparing the clock at every start with the time before the power-off.", 1, Tone.Info); break;
            }
            // New text can change the card's height, so layout is redone after each update.
            Relayout();
        }

        /// <summary>
        /// Stops polling first, then stores the result so CopyReport and the timeline's show-all
        /// action work on exactly what is on screen.
        /// </summary>
        private void Render(ScanResult r, Assessment a) {
            progressTimer.Stop();
            last = r;
            lastAssessment = a;
            string pc = PcName(r);
            // Subtitle is an optional demo prefix, the PC name and the chassis name in lower case
            // when one was reported.
            SetSubtitle((r.Demo ? "Demo data · " : "") + pc + (r.Facts.ChassisName != null ? " · " + r.Facts.ChassisName.ToLowerInvariant() : ""));

            // Only one notice shows: the first matching case in this order wins: demo data,
            // unreadable System log, virtual machine, then under 14 days of log.
            if (r.Demo) {
                notice.Set(Tone.Info, "Demo data: a " + a.Age.Range + " year old laptop whose clock reset three times in the last month. Click \"My PC\" to check this computer.", "Check my PC", ToggleDemo);
            } else if (!r.LogReadable) {
                notice.Set(Tone.Bad, "The Windows System log could not be read on this PC (" + Fmt.Short(r.LogError ?? "unknown error", 80) + "). Open the demo to see what the app shows.", "Show demo", ShowDemo);
            } else if (r.Facts.Vm) {
                notice.Set(Tone.Info, "This looks like a virtual machine. Its clock comes from the host computer, so there is no CMOS battery to check here. Open the demo to see a real laptop's evidence.", "Show demo", ShowDemo);
            } else if (a.CoveredDays < 14) {
                // Math.Max keeps a coverage of 0 days from being shown as "0 days"; it reads as
                // one day instead.
                notice.Set(Tone.Info, "Windows keeps only " + Analysis.Days(Math.Max(1, a.CoveredDays)) + " of System log on this PC, so there is little history to judge. The verdict gets surer after a few power-offs.", "Show demo", ShowDemo);
            } else {
                // Set with no text and no action, and the card is added below only when HasContent
                // reports content.
                notice.Set(Tone.Neutral, null, null, null);
            }

            RenderVerdict(r, a);
            RenderStats(r, a);
            RenderChart(r, a);
            RenderTimeline(r, a);
            RenderClock(r, a);
            RenderAge(r, a);
            RenderPc(r, a);
            // These four guidance cards depend on the scan only through the laptop flag.
            cellCard.SetItems(Guidance.CellTypes(r.Facts.Laptop));
            replaceCard.SetItems(Guidance.Replace(r.Facts.Laptop));
            biosCard.SetItems(Guidance.BiosChecks());
            messagesCard.SetItems(Guidance.Messages());
            RenderCta(r, a);

            // Card order is fixed: the notice comes first only when it has content, the laptop
            // call to action comes only for laptops, and the tools card is always last.
            List<CardBase> cards = new List<CardBase>();
            if (notice.HasContent) { cards.Add(notice); }
            cards.AddRange(new CardBase[] { verdict, age, statSigns, statTests, statCuts, statSync, chart, timelineCard, clockCard, ageCard, pcCard, cellCard, replaceCard, biosCard, messagesCard, guideCta });
            if (r.Facts.Laptop) { cards.Add(laptopCta); }
            cards.Add(tools);
            ShowCards(cards.ToArray());
            // The dump file is rewritten after every successful render, including demo runs and
            // each refresh.
            string dump = KitProgram.Option(args, "--dump");
            if (dump != null) { Dump(dump, r, a); }
            ContentReady();
        }

        /// <summary>
        /// Writes the same text as the clipboard report followed by the raw records behind it: each
        /// power-on, each correction, Windows Time event counts and the backward clock steps.
        /// </summary>
        private static void Dump(string path, ScanResult r, Assessment a) {
            StringBuilder sb = new StringBuilder(Report(r, a));
            sb.AppendLine();
            sb.AppendLine("Power-ons (" + r.PowerOns.Count + "):");
            foreach (PowerOn p in r.PowerOns) {
                // Missing boot type or pre-power-off time prints as "-"; the back= part shows how
                // far the clock jumped backwards, FromUtc minus ToUtc, formatted by Analysis.Span.
                sb.AppendLine(string.Format(C, "rec {0} {1} bootType={2} rtc={3:yyyy-MM-dd HH:mm:ss}Z before={4} err={5:0.0}s unexpected={6} corr={7} ts={8}{9}",
                    p.Record, p.Kind, p.BootType == null ? "-" : p.BootType.Value.ToString(C), p.RtcUtc,
                    p.BeforeUtc == null ? "-" : p.BeforeUtc.Value.ToString("yyyy-MM-dd HH:mm:ss", C) + "Z", p.Error, p.UnexpectedBefore, p.Corrections.Count, p.TimeService.Count,
                    p.Back == null ? "" : " back=" + Analysis.Span((p.Back.FromUtc - p.Back.ToUtc).TotalSeconds)));
            }
            sb.AppendLine("Corrections (" + r.Corrections.Count + "):");
            foreach (Correction c in r.Corrections) {
                sb.AppendLine(string.Format(C, "rec {0} {1} reason={2} {3} old={4:yyyy-MM-dd HH:mm:ss.fff}Z delta={5:0.###}s tick={6}",
                    c.Record, c.Source, c.Reason == null ? "-" : c.Reason.Value.ToString(C), c.Process, c.OldUtc, c.Delta, c.TickMs == null ? "-" : c.TickMs.Value.ToString(C)));
            }
            // Windows Time events are summarised per event Id as "Id×count", in the order GroupBy
            // first meets each Id.
            sb.AppendLine("Windows Time events: " + string.Join(", ", r.TimeService.GroupBy(t => t.Id).Select(g => g.Key + "×" + g.Count())));
            sb.AppendLine(string.Concat("Unexpected shutdowns: ", r.Unexpected.Count, " · back-steps: ", r.BackSteps.Count,
                " · records: ", r.Records, " · operational log read: ", r.OperationalRead, " · scan ", r.ScanTime.TotalMilliseconds.ToString("0", C), " ms"));
            foreach (BackStep b in r.BackSteps) {
                sb.AppendLine(string.Format(C, "  back-step rec {0} {1}: {2:yyyy-MM-dd HH:mm:ss} -> {3:yyyy-MM-dd HH:mm:ss}", b.Record, b.What, b.FromUtc, b.ToUtc));
            }
            // Only I/O and access errors are caught and logged; the window carries on without
            // telling the user the file was not written.
            try { File.WriteAllText(path, sb.ToString(), Encoding.UTF8); } catch (IOException ex) { KitProgram.LogError(ex); } catch (UnauthorizedAccessException ex) { KitProgram.LogError(ex); }
        }

        private void RenderVerdict(ScanResult r, Assessment a) {
            // Severity for the verdict card: LikelyDead maps to 2, Watch to 1 and any other
            // verdict to 0.
            int sev = a.Verdict == Verdict.LikelyDead ? 2 : a.Verdict == Verdict.Watch ? 1 : 0;
            List<KeyValuePair<string, Tone>> chips = new List<KeyValuePair<string, Tone>>();
            Tone conf = a.Confidence == Confidence.High ? Tone.Good : a.Confidence == Confidence.Medium ? Tone.Info : Tone.Neutral;
            chips.Add(new KeyValuePair<string, Tone>("Confidence: " + a.Confidence + " · " + a.ConfidenceWhy, conf));
            if (a.Strong > 0) { chips.Add(new KeyValuePair<string, Tone>(Fmt.Plural(a.Strong, "strong sign", "strong signs"), Tone.Bad)); }
            // Assumes Signs includes the strong ones: with Signs 5 and Strong 2 the chips read "2
            // strong signs" and "3 other signs".
            int other = a.Signs - a.Strong;
            if (other > 0) { chips.Add(new KeyValuePair<string, Tone>(Fmt.Plural(other, "other sign", "other signs"), Tone.Warn)); }
            // This chip turns green only when every power-off test passed; any failure leaves it
            // neutral.
            if (a.Tests > 0) { chips.Add(new KeyValuePair<string, Tone>(a.TestsPassed + " of " + a.Tests + " power-offs passed", a.TestsPassed == a.Tests ? Tone.Good : Tone.Neutral)); }
            // The "since" date is added only when the oldest log entry is known.
            verdict.Set(sev, a.Headline, a.Summary, "Windows can't read the coin cell's voltage, so this verdict comes from evidence: what the clock did at each start after a power-off, time corrections and Windows Time records" + (r.Facts.OldestLog != null ? " since " + r.Facts.OldestLog.Value.ToString("d MMM yyyy", C) : "") + ".", chips);
            AgeEstimate ae = a.Age;
            if (ae.Known) {
                // The score is the middle age in years times 10, capped at 100: a Mid of 7 gives
                // 70 and a Mid of 12 gives 100. Anchor.Value is read unguarded, so an estimate
                // marked Known must carry an anchor date.
                age.Set(Math.Min(100, ae.Mid * 10), ae.Range, "years · " + Analysis.Stage(ae), Analysis.AgeTone(ae), "Typical life 3–10 years. From the " + ae.Basis + " (" + ae.Anchor.Value.ToString("MMM yyyy", C) + "), assuming the original cell.");
            } else {
                age.Set(null, "?", "unknown", Tone.Neutral, "Windows didn't report a BIOS date or install date.");
            }
        }

        private void RenderStats(ScanResult r, Assessment a) {
            // Counts strong signs within 90 days of the local DateTime.Now; this decides whether
            // the card turns red.
            int recent = a.Timeline.Count(e => e.IsSign && e.Strength == Strength.Strong && (DateTime.Now - e.Time).TotalDays <= 90);
            // With Signs 7, Signs90 4 and Signs30 1 the card shows "4", "in 90 days" and "1 in the
            // last 30 days · 3 older". Any recent strong sign turns it red, other signs within 90
            // days amber, none green.
            statSigns.Set(a.Signs90.ToString(C), "in 90 days", a.Signs30 + " in the last 30 days" + (a.Signs > a.Signs90 ? " · " + (a.Signs - a.Signs90) + " older" : ""),
                recent > 0 ? Tone.Bad : a.Signs90 > 0 ? Tone.Warn : Tone.Good);
            statSigns.ChipText = recent > 0 ? "Resets" : a.Signs90 > 0 ? "Some" : "None";
            statSigns.Fraction = null;
            if (a.Tests > 0) {
                // Tone: all passed is green, at least half passed is amber, fewer is red. 3 of 5
                // gives 6 ≥ 5, amber; 2 of 5 gives 4 < 5, red.
                statTests.Set(a.TestsPassed.ToString(C), "of " + a.Tests, "starts after 1 h or more off where the clock kept time", a.TestsPassed == a.Tests ? Tone.Good : a.TestsPassed * 2 >= a.Tests ? Tone.Warn : Tone.Bad);
                statTests.Fraction = (double)a.TestsPassed / a.Tests;
            } else {
                statTests.Set("—", null, "no power-off of an hour or more in the log yet", Tone.Neutral);
                statTests.Fraction = null;
            }
            int cuts = r.Unexpected.Count;
            statCuts.Set(cuts.ToString(C), null, "power cuts, flat battery or crashes: the moments the coin cell must hold the clock alone", Tone.Neutral);
            statCuts.Fraction = null;
            ClockState cl = r.Clock;
            if (cl.LastSyncUtc != null) {
                // A negative value means the last sync is later than the clock now. Up to 300 s
                // (5 min) behind is tolerated. More than 14 days since the last sync counts as
                // stale.
                double seconds = (r.NowUtc - cl.LastSyncUtc.Value).TotalSeconds;
                // These 300 s and 14-day thresholds are repeated in RenderClock, so both must
                // change together for the two cards to agree.
                statSync.Set(seconds < 0 ? "ahead" : Ago(seconds), null, (cl.LastSyncDelta == null ? "synced" : "step " + Analysis.Signed(cl.LastSyncDelta.Value)) + (string.IsNullOrEmpty(cl.LastSyncSource) ? "" : " · " + cl.LastSyncSource),
                    seconds < -300 ? Tone.Bad : seconds > 14 * Analysis.Day ? Tone.Warn : Tone.Good);
            } else {
                // AutoTime has three states; only an explicit false is a warning, and an unknown
                // value reads as no sync found.
                statSync.Set("—", null, cl.AutoTime == false ? "automatic time is off" : "no sync found in the logs", cl.AutoTime == false ? Tone.Warn : Tone.Neutral);
            }
            statSync.Fraction = null;
        }

        /// <summary>
        /// Builds one column per local calendar month, at most twelve ending with the current
        /// month. The start moves forward to the month of the oldest log entry so empty months
        /// before the evidence are not drawn.
        /// </summary>
        private void RenderChart(ScanResult r, Assessment a) {
            DateTime now = r.NowUtc.ToLocalTime();
            DateTime last = new DateTime(now.Year, now.Month, 1), first = last.AddMonths(-11);
            if (r.Facts.OldestLog != null) {
                DateTime oldest = new DateTime(r.Facts.OldestLog.Value.Year, r.Facts.OldestLog.Value.Month, 1);
                if (oldest > first) { first = oldest; }
            }
            if (first > last.AddMonths(-2)) { first = last.AddMonths(-2); } // show at least three columns
            List<string> labels = new List<string>();
            List<double> signs = new List<double>(), unexpected = new List<double>();
            // Month labels carry a two-digit year only when the range spans two calendar years.
            bool withYear = first.Year != last.Year;
            // An unexpected shutdown is placed by its last-alive time when that time is at or
            // after the plausible floor, otherwise by the time it was logged; both are turned into
            // local time before being bucketed.
            DateTime floor = Collector.PlausibleFloorUtc(r.Facts);
            for (DateTime m = first; m <= last; m = m.AddMonths(1)) {
                DateTime next = m.AddMonths(1);
                labels.Add(m.ToString(withYear ? "MMM yy" : "MMM", C));
                signs.Add(a.Timeline.Count(e => e.IsSign && e.Time >= m && e.Time < next));
                unexpected.Add(r.Unexpected.Count(u => { DateTime when = (u.LastAliveUtc != null && u.LastAliveUtc.Value >= floor ? u.LastAliveUtc.Value : u.LoggedUtc).ToLocalTime(); return when >= m && when < next; }));
            }
            // The y-axis rounds up to a multiple of 4 with 4 as the minimum: a peak of 3 gives 4,
            // 5 gives 8, and 8 stays 8.
            double peak = Math.Max(signs.Max(), unexpected.Max());
            chart.YMin = 0;
            chart.YMax = peak <= 4 ? 4 : Math.Ceiling(peak / 4) * 4;
            chart.YFormat = "0";
            chart.YUnit = "";
            chart.TitleNote = "power cuts are when the coin cell is tested";
            chart.SetData(new[] { new ChartSeries("Clock problems", Palette.Red, signs), new ChartSeries("Unexpected shutdowns", Palette.Indigo, unexpected) }, labels);
            // Passing null clears reference lines a previous render may have set on this reused
            // chart.
            chart.SetLines(null);
        }

        /// <summary>
        /// Shows the first 10 timeline entries, or up to 200 after "Show all". The timeline is
        /// listed as newest first, so Take keeps the most recent.
        /// </summary>
        private void RenderTimeline(ScanResult r, Assessment a) {
            List<Evidence> all = a.Timeline;
            int limit = showAll ? 200 : 10;
            List<Item> items = new List<Item>();
            foreach (Evidence e in all.Take(limit)) {
                Item it = new Item(e.Tone, e.Title, e.What + (string.IsNullOrEmpty(e.Why) ? "" : "\nWhy it matters: " + e.Why));
                // Passed entries get no glyph; the default branch adds a glyph only to entries
                // that are not signs.
                switch (e.Kind) {
                    case SignKind.Unexpected: it.Glyph = "\uE83E"; break;
                    case SignKind.Sync: it.Glyph = "\uE774"; break;
                    case SignKind.TimeZone: case SignKind.Ahead: it.Glyph = "\uE946"; break;
                    case SignKind.Passed: it.Glyph = null; break;
                    default: if (!e.IsSign) { it.Glyph = "\uE823"; } break;
                }
                it.Value = e.Value;
                it.PlainValue = !e.IsSign;
                // The year is left out of the time chip for entries from the current year.
                it.Chip(e.Time.ToString(e.Time.Year == DateTime.Now.Year ? "ddd d MMM, HH:mm" : "d MMM yyyy, HH:mm", C), Tone.Neutral);
                // At most one strength chip is added; "OK" appears only when the entry has no
                // strength and is marked Good.
                if (e.Strength == Strength.Strong) { it.Chip("Strong sign", Tone.Bad); }
                else if (e.Strength == Strength.Medium) { it.Chip("Sign", Tone.Warn); }
                else if (e.Strength == Strength.Weak) { it.Chip("Weak sign", Tone.Warn); }
                else if (e.Good) { it.Chip("OK", Tone.Good); }
                // Up to four distinct source names per entry, in their first-seen order.
                foreach (string s in e.Sources.Distinct().Take(4)) { it.Chip(s, Tone.Neutral); }
                items.Add(it);
            }
            if (all.Count > limit) {
                // The action re-renders from the stored last and lastAssessment, then lays out
                // again because the card grows.
                items.Add(new Item(Tone.Neutral, "Show all " + all.Count + " entries", null) { Glyph = "\uE712" }.WithAction("Show all", "\uE712", delegate { showAll = true; RenderTimeline(last, lastAssessment); Relayout(); }));
            }
            timelineCard.TitleNote = "newest first · " + Fmt.Plural(a.Signs, "sign", "signs") + (r.Facts.OldestLog != null ? " · log since " + r.Facts.OldestLog.Value.ToString("d MMM yyyy", C) : "");
            timelineCard.SetItems(items);
        }

        private void RenderClock(ScanResult r, Assessment a) {
            ClockState c = r.Clock;
            List<Item> items = new List<Item>();
            TimeSpan off = c.UtcOffset;
            // Duration makes the hours positive and the sign is added separately with a minus
            // character: an offset of −5 h gives "UTC−05:00". This string is used only when no
            // time zone name was reported.
            string offset = "UTC" + (off < TimeSpan.Zero ? "−" : "+") + off.Duration().ToString("hh\\:mm", C);
            Item now = new Item(Tone.Info, "Clock now", c.Now.ToString("dddd d MMMM yyyy", C) + " · " + (c.TimeZone ?? offset) + (c.Dst ? " · daylight saving time" : ""));
            now.Glyph = "\uE823";
            now.Value = c.Now.ToString("HH:mm", C);
            now.PlainValue = true;
            now.WithAction("Date & time settings", "\uE713", OpenTimeSettings);
            items.Add(now);
            // AutoTime is three-state: true, false, or null when Windows did not report it.
            if (c.AutoTime == true) {
                items.Add(new Item(Tone.Good, "Set time automatically", "On: Windows syncs the clock" + (string.IsNullOrEmpty(c.Server) ? "" : " with " + c.Server) + ". After a reset the date stays wrong until the PC is online and the sync runs.") { Glyph = "\uE72C", Value = "On" });
            } else if (c.AutoTime == false) {
                items.Add(new Item(Tone.Warn, "Set time automatically", "Off: nothing corrects the clock after a reset. Turn it on in Date & time settings.") { Glyph = "\uE72C", Value = "Off" });
            } else {
                items.Add(new Item(Tone.Neutral, "Set time automatically", "Windows didn't report this setting.") { Glyph = "\uE72C", Value = "Unknown" });
            }
            Item zone = new Item(Tone.Neutral, "Set time zone automatically", "Changes only the time zone, not the clock.") { Glyph = "\uE774" };
            zone.Value = c.AutoZone == true ? "On" : c.AutoZone == false ? "Off" : "Unknown";
            zone.PlainValue = true;
            items.Add(zone);
            if (c.LastSyncUtc != null) {
                double seconds = (r.NowUtc - c.LastSyncUtc.Value).TotalSeconds;
                string s = Analysis.When(c.LastSyncUtc.Value.ToLocalTime()) + (c.LastSyncDelta == null ? "" : ", step " + Analysis.Signed(c.LastSyncDelta.Value)) + (string.IsNullOrEmpty(c.LastSyncSource) ? "" : ", " + c.LastSyncSource) + ". ";
                Item sync;
                // Same limits as the sync stat card. A last sync more than 300 s after the clock's
                // current time means the clock was set back since then.
                if (seconds < -300) { sync = new Item(Tone.Bad, "Last time sync", s + "The clock is now earlier than that: it was reset since the last sync."); }
                else if (seconds > 14 * Analysis.Day) { sync = new Item(Tone.Warn, "Last time sync", s + "No sync for " + Analysis.Days(seconds / Analysis.Day) + ": the clock could drift or stay wrong after a reset."); }
                else { sync = new Item(Tone.Good, "Last time sync", s + "The clock now is consistent with it."); }
                // Math.Max turns a small negative gap, within the 300 s allowance, into "just now"
                // instead of a negative age.
                sync.Value = seconds < -300 ? "behind" : Ago(Math.Max(0, seconds));
                sync.Glyph = "\uE73E";
                sync.PlainValue = true;
                items.Add(sync);
            } else {
                items.Add(new Item(Tone.Neutral, "Last time sync", "No time sync found in the logs.") { Glyph = "\uE73E", PlainValue = true });
            }
            if (c.RtcUniversal == true) { items.Add(new Item(Tone.Info, "Hardware clock kept in UTC", "Windows is set to treat the hardware clock as UTC (usual for dual boot with Linux).") { Glyph = "\uE946" }); }
            if (r.VBat != null) {
                double v = r.VBat.Value;
                // Voltage tone: 2.8 V and above is green, 2.5 V and above amber, below that red;
                // 2.6 V reads amber.
                Item bat = new Item(v >= 2.8 ? Tone.Good : v >= 2.5 ? Tone.Warn : Tone.Bad, "Coin cell voltage", "Read from the motherboard's monitoring chip through " + r.VBatSource + ". A fresh 3 V cell reads about 3.0–3.3 V; below about 2.5 V boards start to lose the time.");
                bat.Value = v.ToString("0.00", C) + " V";
                bat.Glyph = "\uE850";
                bat.PlainValue = true;
                items.Add(bat);
            } else {
                Item bat = new Item(Tone.Neutral, "Coin cell voltage", "Windows has no way to read it. Some BIOS setup screens show it (look for VBAT or battery under the hardware monitor), or measure the removed cell with a multimeter: a healthy CR2032 reads about 3 V.");
                bat.Value = "not readable";
                bat.Glyph = "\uE850";
                bat.PlainValue = true;
                items.Add(bat);
            }
            clockCard.TitleNote = "read-only";
            clockCard.SetItems(items);
        }

        /// <summary>
        /// Fills the age card: the estimate, then the three dates it can rest on (BIOS release,
        /// Windows install, oldest log entry), then a note on what drains the cell for this kind of
        /// PC.
        /// </summary>
        private void RenderAge(ScanResult r, Assessment a) {
            SystemFacts f = r.Facts;
            AgeEstimate ae = a.Age;
            List<Item> items = new List<Item>();
            Item estimate = new Item(Analysis.AgeTone(ae), ae.Known ? "About " + ae.Range + " years old" : "Age unknown", "A coin cell is normally as old as the motherboard, unless it was replaced. Typical life is 3–10 years, depending on how long the PC spends without power.");
            estimate.Glyph = "\uE823";
            estimate.Value = Analysis.Stage(ae);
            items.Add(estimate);
            // Vendor falls back to the word "BIOS" and a missing version to an empty string, so
            // the sentence still reads when fields are missing.
            Item bios = new Item(Tone.Neutral, "BIOS release date", (f.BiosVendor != null ? f.BiosVendor + " " : "BIOS ") + (f.BiosVersion ?? "") + ". A board ships with a BIOS released up to about a year earlier. If the BIOS was updated, the board is older than this date.");
            bios.Glyph = "\uE9D2";
            bios.Value = f.BiosDate != null ? f.BiosDate.Value.ToString("MMM yyyy", C) : "unknown";
            bios.PlainValue = true;
            items.Add(bios);
            // The explanation differs for an install date carried over from an upgrade and one
            // from the current installation.
            Item inst = new Item(Tone.Neutral, "Windows first installed", f.InstallFromUpgrade ? "Date of the earliest Windows install that later updates kept. A clean reinstall resets it." : "Date of the current Windows installation. A clean reinstall or a new disk resets it.");
            inst.Glyph = "\uE7F8";
            inst.Value = f.InstallDate != null ? f.InstallDate.Value.ToString("d MMM yyyy", C) : "unknown";
            inst.PlainValue = true;
            items.Add(inst);
            // The record count is mentioned only when the log returned records.
            Item old = new Item(Tone.Neutral, "Evidence starts", "The System log keeps only recent history" + (r.Records > 0 ? " (" + r.Records.ToString("N0", C) + " records here)" : "") + ", so this is where the evidence begins, not the PC's age.");
            old.Glyph = "\uE712";
            old.Value = f.OldestLog != null ? f.OldestLog.Value.ToString("d MMM yyyy", C) : "unknown";
            old.PlainValue = true;
            items.Add(old);
            if (f.Laptop) {
                items.Add(new Item(Tone.Info, "What drains it on a laptop", "Many laptops run the clock from the main battery while it has charge, so the coin cell drains when the main battery is empty or disconnected. Some use a rechargeable cell that tops up while the laptop runs.") { Glyph = "\uE850" });
            } else {
                items.Add(new Item(Tone.Info, "What drains it on a desktop", "Only the time it spends unplugged from the wall or with the power supply switched off. A desktop that stays plugged in can run on a weak cell for years, then lose the time at the first power cut.") { Glyph = "\uE83E" });
            }
            ageCard.TitleNote = "estimate";
            ageCard.SetItems(items);
        }

        /// <summary>
        /// The key-value card is cleared and refilled on each render; values that are missing are
        /// passed on as null rather than as placeholder text.
        /// </summary>
        private void RenderPc(ScanResult r, Assessment a) {
            SystemFacts f = r.Facts;
            MachineInfo m = r.Machine;
            pcCard.Clear();
            pcCard.Add("Maker and model", PcName(r));
            pcCard.Add("Type", (f.ChassisName ?? (f.Laptop ? "Laptop" : "Desktop")) + (f.Laptop ? " (portable)" : "") + (f.Vm ? " · virtual machine" : ""));
            // Only non-empty board fields are joined; when all are empty the value becomes null.
            string board = string.Join(" ", new[] { f.BoardMaker, f.BoardProduct, f.BoardVersion }.Where(s => !string.IsNullOrEmpty(s)));
            pcCard.Add("Motherboard", board.Length > 0 ? board : null);
            pcCard.Add("BIOS", string.Join(" · ", new[] { f.BiosVendor, f.BiosVersion }.Where(s => !string.IsNullOrEmpty(s))));
            pcCard.Add("BIOS date", f.BiosDate == null ? null : f.BiosDate.Value.ToString("d MMM yyyy", C));
            pcCard.Add("Windows", m != null ? (m.OsName ?? "Windows") + (string.IsNullOrEmpty(m.OsDisplayVersion) ? "" : " " + m.OsDisplayVersion) : null);
            pcCard.Add("Windows installed", f.InstallDate == null ? null : f.InstallDate.Value.ToString("d MMM yyyy", C));
            pcCard.Add("Oldest log entry", f.OldestLog == null ? null : f.OldestLog.Value.ToString("d MMM yyyy, HH:mm", C));
            pcCard.Add("System log", r.Records.ToString("N0", C) + " records" + (a.CoveredDays >= 1 ? " · " + Analysis.Days(a.CoveredDays) : "") + (!r.Demo && r.ScanTime.TotalSeconds > 0 ? " · read in " + r.ScanTime.TotalSeconds.ToString("0.0", C) + " s" : ""));
            // Each power-on kind is counted separately; kinds other than these four do not appear
            // in the line.
            int cold = r.PowerOns.Count(p => p.Kind == PowerOnKind.ColdBoot), fast = r.PowerOns.Count(p => p.Kind == PowerOnKind.FastStartup),
                hib = r.PowerOns.Count(p => p.Kind == PowerOnKind.Hibernate), sleep = r.PowerOns.Count(p => p.Kind == PowerOnKind.Sleep);
            pcCard.Add("Power-ons found", cold + " cold starts · " + fast + " Fast Startup · " + hib + " from hibernate · " + sleep + " from sleep");
            // Corrections with a negative Record are left out of this count, and Windows Time
            // events with Id 34 are counted as refused changes.
            pcCard.Add("Clock changes found", Fmt.Plural(r.Corrections.Count(x => x.Record >= 0), "correction", "corrections") + " · " + Fmt.Plural(r.TimeService.Count(x => x.Id == 34), "refused change", "refused changes"));
        }

        private void RenderCta(ScanResult r, Assessment a) {
            // The guide's title turns into a replacement guide only when the verdict is
            // LikelyDead.
            bool fix = a.Verdict == Verdict.LikelyDead;
            guideCta.Set(fix ? "Replace the CMOS battery: step-by-step guide" : "CMOS battery guide", "Symptoms, how to find the right coin cell for your PC, and how to replace it on desktops and laptops.", "Open the CMOS battery guide", null);
            // Actions are reassigned on each render so they match the current scan.
            guideCta.PrimaryAction = delegate { Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "cmos-battery"))); };
            // Falls back to "this laptop" when no friendly model name was found.
            string model = r.Machine != null && !string.IsNullOrEmpty(r.Machine.FriendlyModel) ? r.Machine.FriendlyModel : "this laptop";
            laptopCta.Set("Check the main battery too", "On many laptops the main battery also keeps the clock running. Battery Analyzer shows the health and wear of " + model + "'s battery and the right replacement.", "Battery Analyzer", null);
            laptopCta.PrimaryAction = delegate { Links.Open(this, AppInfo.SiteUrl("/battery-analyzer")); };
        }

        /// <summary>
        /// Opens the Date &amp; time page of Settings through the shell; the using block disposes
        /// whatever Process object Start returns.
        /// </summary>
        private void OpenTimeSettings() {
            try {
                using (Process.Start(new ProcessStartInfo("ms-settings:dateandtime") { UseShellExecute = true })) { }
            } catch (Win32Exception ex) { SettingsFailed(ex); } catch (InvalidOperationException ex) { SettingsFailed(ex); }
        }
        private void SettingsFailed(Exception ex) { MessageBox.Show(this, "Could not open Date & time settings.\n\n" + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning); }

        /// <summary>
        /// Does nothing before the first successful scan. If the clipboard throws, the subtitle is
        /// not changed, so the "copied" message appears only on success.
        /// </summary>
        private void CopyReport() {
            if (last == null || lastAssessment == null) { return; }
            try { Clipboard.SetText(Report(last, lastAssessment)); SetSubtitle("Report copied to the clipboard"); }
            catch (ExternalException) { }
        }

        /// <summary>
        /// Plain-text summary: product line, PC and BIOS, verdict with confidence, age estimate,
        /// test and sync counts, then at most 40 timeline entries; shared by CopyReport and Dump.
        /// </summary>
        private static string Report(ScanResult r, Assessment a) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(AppInfo.ProductName + " " + AppInfo.Version + (r.Demo ? " (demo data)" : ""));
            // The PC line is written only when machine information exists, even though PcName
            // could name the board without it.
            if (r.Machine != null) { sb.AppendLine("PC: " + PcName(r) + (r.Facts.ChassisName != null ? " (" + r.Facts.ChassisName + ")" : "")); }
            SystemFacts f = r.Facts;
            sb.AppendLine("BIOS: " + (f.BiosVendor ?? "") + " " + (f.BiosVersion ?? "") + (f.BiosDate == null ? "" : ", " + f.BiosDate.Value.ToString("yyyy-MM-dd", C)));
            string board = string.Join(" ", new[] { f.BoardMaker, f.BoardProduct, f.BoardVersion }.Where(s => !string.IsNullOrEmpty(s)));
            if (board.Length > 0) { sb.AppendLine("Motherboard: " + board); }
            sb.AppendLine();
            sb.AppendLine("Verdict: " + a.Headline + " (confidence " + a.Confidence.ToString().ToLowerInvariant() + ": " + a.ConfidenceWhy + ")");
            sb.AppendLine(a.Summary);
            if (a.Age.Known) { sb.AppendLine("Estimated coin cell age: " + a.Age.Range + " years (" + Analysis.Stage(a.Age).ToLowerInvariant() + ", from the " + a.Age.Basis + ")"); }
            sb.AppendLine("Power-offs passed: " + a.TestsPassed + " of " + a.Tests + " · unexpected shutdowns: " + r.Unexpected.Count);
            // The last sync time is written in local time, while the dump lines use UTC marked
            // with Z.
            if (r.Clock.LastSyncUtc != null) { sb.AppendLine("Last time sync: " + r.Clock.LastSyncUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", C)); }
            sb.AppendLine();
            sb.AppendLine("Evidence (newest first):");
            foreach (Evidence e in a.Timeline.Take(40)) {
                // Each entry gets one text mark: STRONG, sign or weak by strength; otherwise ok
                // for good entries and info for the rest.
                string mark = e.Strength == Strength.Strong ? "STRONG" : e.Strength == Strength.Medium ? "sign" : e.Strength == Strength.Weak ? "weak" : e.Good ? "ok" : "info";
                sb.AppendLine("- " + e.Time.ToString("yyyy-MM-dd HH:mm", C) + " [" + mark + "] " + e.Title + (string.IsNullOrEmpty(e.Value) ? "" : " (" + e.Value + ")"));
                if (!string.IsNullOrEmpty(e.What)) { sb.AppendLine("  " + e.What); }
            }
            sb.AppendLine();
            sb.AppendLine("Windows can't read the coin cell's voltage; the verdict is based on the evidence above.");
            sb.AppendLine("https://lanmelio.com/apps/cmos-battery-checker");
            return sb.ToString();
        }

        /// <summary>
        /// Prefers the machine's display name when a friendly model is known. Otherwise it uses the
        /// board product, prefixed with the maker unless the product already starts with it,
        /// ignoring case: maker "Abc" with product "abc Board 1" gives the product alone, with
        /// "Board 1" it gives "Abc Board 1".
        /// </summary>
        private static string PcName(ScanResult r) {
            MachineInfo m = r.Machine;
            if (m != null && m.FriendlyModel != null) { return m.DisplayName; }
            string maker = m == null ? null : m.Maker, product = r.Facts.BoardProduct;
            if (product != null) {
                return (maker != null && !product.StartsWith(maker, StringComparison.OrdinalIgnoreCase) ? maker + " " : "") + product;
            }
            // With neither a friendly model nor a board product, the display name is still used
            // when machine information exists, else "This PC".
            return m == null ? "This PC" : m.DisplayName;
        }

        /// <summary>
        /// Under 90 s reads "just now"; below one Analysis.Hour the minutes are rounded, below two
        /// days the hours, and beyond that the days. Math.Round rounds halves to the even
        /// neighbour, so a value exactly between two counts can round down.
        /// </summary>
        private static string Ago(double seconds) {
            if (seconds < 90) { return "just now"; }
            if (seconds < Analysis.Hour) { double mins = Math.Round(seconds / Analysis.Minute); return mins.ToString("0", C) + " min ago"; }
            if (seconds < 2 * Analysis.Day) { double hours = Math.Round(seconds / Analysis.Hour); return hours.ToString("0", C) + " h ago"; }
            return Math.Round(seconds / Analysis.Day).ToString("0", C) + " days ago";
        }
    }
}
