using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LanmeLio.Cmos.Tests
{
    public class MainWindowTests
    {
        /// <summary>The window as the program starts it with --demo --dump, shown until the dump appears (needs a display).</summary>
        [Fact]
        public void DemoRunWritesTheDump()
        {
            string file = Path.Combine(Path.GetTempPath(), "cmos-dump-" + Guid.NewGuid().ToString("N") + ".txt");
            var ui = new Thread(() =>
            {
                using (var w = new MainWindow(new[] { "--demo", "--dump", file }))
                using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    var until = DateTime.UtcNow.AddSeconds(60);
                    timer.Tick += delegate { if (File.Exists(file) || DateTime.UtcNow > until) { timer.Stop(); w.Close(); } };
                    timer.Start();
                    Application.Run(w);
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();
            string text = File.ReadAllText(file);
            File.Delete(file);
            Assert.Contains("Verdict: Likely weak or dead (confidence high: 3 resets to a default date)", text);
            Assert.Contains("Power-ons (21):", text);
            Assert.Contains("Hibernate bootType=2", text);
        }
    }
}
