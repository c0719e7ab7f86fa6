/*
 * Runs the real main window on its own STA thread with a dump file and drives it through steps
 * polled by a Windows Forms timer on that thread. Each step checks or acts on the window and
 * returns true to move on. Clicks are posted with BeginInvoke, so a modal dialog they open keeps
 * the timer ticking inside the dialog's message loop. The dump file is deleted before any action
 * whose render a later step checks, so the check can't pass on the previous render.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Cmos.Tests
{
    /// <summary>
    /// The window as the program starts it, shown (under a display) and driven by its own buttons,
    /// keys and card actions; the --dump file tells what each render showed.
    /// </summary>
    [Collection("STUB_HOST")]
    public class MainWindowTests : IDisposable
    {
        private readonly string saved = Environment.GetEnvironmentVariable("STUB_HOST");
        /// <summary>
        /// Unique per instance, so tests never read each other's dump.
        /// </summary>
        private readonly string dump = Path.Combine(Path.GetTempPath(), "cmos-dump-" + Guid.NewGuid().ToString("N") + ".txt");
        /// <summary>
        /// Created only by tests that need a host folder or a program directory; Dispose removes it
        /// if present.
        /// </summary>
        private readonly string host = Path.Combine(Path.GetTempPath(), "cmos-host-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STUB_HOST", saved);
            File.Delete(dump);
            if (Directory.Exists(host)) Directory.Delete(host, true);
        }

        /// <summary>The sample machine in stubs/host.</summary>
        private static string Sample()
        {
            // Walks up from the test binaries until a folder holds stubs/host, so the lookup works
            // wherever the build output lands.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "host"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs", "host");
        }

        /// <summary>
        /// Shows the window with --dump and runs each step on its UI thread, the next once the one
        /// before returns true; fails when a step throws or the steps don't finish in a minute.
        /// </summary>
        private void Run(string stubHost, string[] args, params Func<MainWindow, bool>[] steps)
        {
            // Setting null removes the variable, so the window has no host folder to read.
            Environment.SetEnvironmentVariable("STUB_HOST", stubHost);
            int done = 0;
            Exception error = null;
            // The window needs a single-threaded apartment thread with its own message loop; the
            // test thread only waits on Join.
            var ui = new Thread(() =>
            {
                using (var w = new MainWindow(args.Concat(new[] { "--dump", dump }).ToArray()))
                using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    var until = DateTime.UtcNow.AddSeconds(60);
                    // The dialogs already told to close.
                    var closing = new HashSet<Form>();
                    timer.Tick += delegate
                    {
                        try
                        {
                            // The window closes on a later tick, once a step's dialog has closed.
                            if (error == null && done < steps.Length && steps[done](w)) { done++; return; }
                        }
                        catch (Exception ex) { error = ex; }
                        // Polling goes on while steps remain, none has failed and the minute is
                        // not up. Otherwise shutdown begins, which also ends a failed or timed-out
                        // run.
                        if (done < steps.Length && error == null && DateTime.UtcNow < until) return;
                        // A dialog closes first (once): its own loop must end before the window's.
                        var dialogs = Application.OpenForms.Cast<Form>().Where(f => f != w).ToList();
                        // closing.Add is true only the first time a form is seen, so each dialog
                        // gets Close once.
                        foreach (var f in dialogs.Where(closing.Add)) f.Close();
                        if (dialogs.Count > 0) return;
                        timer.Stop();
                        // Closing the main form ends Application.Run and lets the thread finish.
                        w.Close();
                    };
                    timer.Start();
                    Application.Run(w);
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();
            // done is the index of the step that threw, or of the first step not reached in time.
            if (error != null) throw new Exception("step " + done + " failed", error);
            Assert.True(done == steps.Length, "stopped at step " + done);
        }

        /// <summary>
        /// Every control beneath c, depth first, each before its children.
        /// </summary>
        private static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

        private static FlatButton Button(MainWindow w, string text) { return All(w).OfType<FlatButton>().FirstOrDefault(b => b.Text == text); }

        /// <summary>Clicks the button once the window's queue is free, so a dialog it opens doesn't hold up the steps.</summary>
        private static bool Click(MainWindow w, string text)
        {
            var b = Button(w, text);
            if (b == null) return false;
            // OnClick is protected, so it is called through reflection; it raises Click as a real
            // click would.
            w.BeginInvoke((Action)(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(b, new object[] { EventArgs.Empty })));
            return true;
        }

        /// <summary>Closes the dialog with that caption once it is open.</summary>
        private static bool Dialog(MainWindow w, string caption)
        {
            var d = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != w && f.Text == caption);
            if (d != null) d.Close();
            return d != null;
        }

        private bool Dumped(string text) { return File.Exists(dump) && File.ReadAllText(dump).Contains(text); }

        private bool Again(Func<bool> action) { File.Delete(dump); return action(); }

        [Fact]
        public void DemoRunWritesTheDump()
        {
            // With no host folder, --demo shows the demo scan from the start.
            Run(null, new[] { "--demo" },
                w => Dumped("Verdict: Likely weak or dead (confidence high: 3 resets to a default date)")
                     && Dumped("Power-ons (21):") && Dumped("Hibernate bootType=2"));
        }

        [Fact]
        public void CheckingThisPcShowsTheSampleMachineAndAllItsEntries()
        {
            // The sample machine is a desktop with two strong signs. After Show all that button is
            // gone and Date & time settings is among the controls.
            Run(Sample(), new string[0],
                w => Dumped("PC: MSI B550-A PRO (MS-7C56) (Desktop)") && Dumped("Verdict: Likely weak or dead (confidence medium: 2 strong signs)"),
                w => Click(w, "Show all"),
                w => Button(w, "Show all") == null && Button(w, "Date & time settings") != null);
        }

        [Fact]
        public void RefreshCopyReportAndDemoRerunOrReportTheCheck()
        {
            Run(Sample(), new string[0],
                w => Dumped("Verdict:"),
                w => Again(() => (bool)typeof(MainWindow).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)
                                     .Invoke(w, new object[] { new Message(), Keys.F5 })),
                w => Dumped("Verdict:"),
                w => Again(() => Click(w, "Refresh")),
                w => Dumped("Verdict:"),
                w => Click(w, "Copy report"),
                w => Clipboard.GetText().Contains("Verdict: Likely weak or dead"),
                w => Again(() => Click(w, "Demo")),
                w => Dumped("(demo data)") && Button(w, "My PC") != null,
                w => Again(() => Click(w, "My PC")),
                w => Dumped("Verdict:") && !Dumped("(demo data)"));
        }

        [Fact]
        public void PrivacyLinksAndTimeSettingsOpenOrSayWhyNot()
        {
            // An xdg-open first on PATH records the address each link hands it.
            string bin = Path.Combine(host, "bin"), opened = Path.Combine(host, "opened.txt"), path = Environment.GetEnvironmentVariable("PATH");
            Directory.CreateDirectory(bin);
            // A shell script that appends its first argument to a file, so each link's address can
            // be checked without opening anything.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> '" + opened + "'\n");
            // The script must be executable for a PATH lookup to run it.
            using (var chmod = System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(bin, "xdg-open") + "\"")) chmod.WaitForExit();
            Func<string, bool> got = url => File.Exists(opened) && File.ReadAllLines(opened).Contains(url);
            // Placed first on PATH so it is found before any other opener; the finally block
            // restores PATH.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            try
            {
                Run(Sample(), new string[0],
                    w => Dumped("Verdict:"),
                    w => Click(w, "Privacy"),
                    w => Dialog(w, "Privacy · " + AppInfo.ProductName),
                    w => Click(w, "Website"),
                    w => got("https://lanmelio.com/apps/cmos-battery-checker"),
                    w => Click(w, "Open the CMOS battery guide"),
                    w => got("https://lanmelio.com/guide?topic=cmos-battery"),
                    w => Click(w, "All apps"),
                    w => got("https://lanmelio.com/apps"),
                    w => Click(w, "Date & time settings"),
                    w => Dialog(w, AppInfo.ProductName));
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void AnUnreadableLogOrAFailedCheckOffersTheDemo()
        {
            // With STUB_HOST unset the log can't be read, yet a verdict still renders and the demo
            // is offered.
            Run(null, new string[0],
                w => Dumped("Verdict:") && Button(w, "Show demo") != null,
                w => Again(() => Click(w, "Show demo")),
                w => Dumped("(demo data)"));

            Directory.CreateDirectory(host);
            // The truncated XML makes the check fail, which shows as a message card with Try again
            // and the demo offer.
            File.WriteAllText(Path.Combine(host, "wmi.xml"), "<Wmi><Namespace");
            Run(host, new string[0],
                w => All(w).OfType<MessageCard>().Any() && Button(w, "Try again") != null,
                w => Again(() => Click(w, "Show demo")),
                w => Dumped("(demo data)"));
        }
    }
}
