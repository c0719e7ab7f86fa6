// Stand-in for the LanmeLio UI kit (namespace LanmeLio.Kit), which is not in this repository and
// can't be had: a small working replacement written from its callers. The product's name and
// version, its site's addresses, opening links, and the command line and error log.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    public static class AppInfo
    {
        private static readonly Assembly Program = typeof(AppInfo).Assembly;

        public static string ProductName
        {
            get
            {
                var a = Program.GetCustomAttribute<AssemblyProductAttribute>();
                return a != null && !string.IsNullOrEmpty(a.Product) ? a.Product : Program.GetName().Name;
            }
        }

        public static string Version
        {
            get
            {
                var a = Program.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                return a != null ? a.InformationalVersion.Split('+')[0] : Program.GetName().Version.ToString();
            }
        }

        public static string SiteUrl(string path) { return "https://lanmelio.com" + path; }
    }

    public static class SiteLinks
    {
        public static KeyValuePair<string, string> P(string key, string value) { return new KeyValuePair<string, string>(key, value); }

        /// <summary>The site's page for target, with the query built from the pairs.</summary>
        public static string Go(string target, params KeyValuePair<string, string>[] query)
        {
            string q = string.Join("&", query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
            return AppInfo.SiteUrl("/" + target + "?" + q);
        }
    }

    public static class Links
    {
        /// <summary>Opens url in the browser; where that fails, a message box shows the address.</summary>
        public static void Open(IWin32Window owner, string url)
        {
            if (Start(new ProcessStartInfo(url) { UseShellExecute = true })) return;
            // Mono on Linux fails the shell start of an address even where xdg-open exists, so it is started directly.
            if (Environment.OSVersion.Platform == PlatformID.Unix && Start(new ProcessStartInfo("xdg-open", url) { UseShellExecute = false })) return;
            MessageBox.Show(owner, "Could not open the browser. The address is:\n\n" + url, AppInfo.ProductName,
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static bool Start(ProcessStartInfo info)
        {
            try
            {
                using (Process.Start(info)) { }
                return true;
            }
            catch (Win32Exception) { }
            catch (InvalidOperationException) { }
            catch (FileNotFoundException) { }
            return false;
        }
    }

    public static class KitProgram
    {
        public static bool HasFlag(string[] args, string flag)
        {
            return args.Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The value after the option, or null.</summary>
        public static string Option(string[] args, string option)
        {
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], option, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        /// <summary>Appends the error to a log file in the user's local application data.</summary>
        public static void LogError(Exception ex)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeLio", AppInfo.ProductName);
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "errors.log"), DateTime.Now.ToString("u") + " " + ex + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
