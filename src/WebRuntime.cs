/*
 * Probes and prepares the process's web environment. Detect first widens the enabled TLS protocols
 * and writes per-user browser emulation registry values. It then looks for an installed Edge
 * executable and searches the registry for a WebView2 runtime version. The findings are collected
 * in WebRuntimeInfo, whose Summary formats them as one line.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using Microsoft.Win32;

namespace IxdeVio
{
    public sealed class WebRuntimeInfo
    {
        public bool HasWebView2;
        public string WebView2Version = "";
        public string EdgeExePath = "";
        public bool Tls12Enabled;
        public int EmulationDword;

        public string Summary()
        {
            // An EmulationDword of 0 here means the emulation write did not complete.
            return "WebView2=" + (HasWebView2 ? WebView2Version : "none") +
                   ", Edge=" + (EdgeExePath.Length > 0 ? "yes" : "no") +
                   ", IE_Emul=" + EmulationDword.ToString(CultureInfo.InvariantCulture) +
                   ", TLS12=" + (Tls12Enabled ? "on" : "off");
        }
    }

    public static class WebRuntimeProbe
    {
        private const string EdgeWv2ClientKey = @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        private const string WowWv2ClientKey = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        private const string FeatureEmulKey = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";

        public static void EnsureTls12()
        {
            try
            {
                // OR-ing adds the three protocols without removing any already enabled. The
                // setting is process-wide, so it affects later connections made through
                // ServicePointManager.
                ServicePointManager.SecurityProtocol |=
                    SecurityProtocolType.Tls |
                    SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
            }
            catch (Exception) { }
        }

        public static int EnsureBrowserFeatureEmulation()
        {
            // Despite its name, previous ends up as the value just written, or 0 when the key
            // could not be opened or a write threw; no earlier registry value is read.
            int previous = 0;
            try
            {
                string name = Path.GetFileName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(FeatureEmulKey))
                {
                    if (k != null)
                    {
                        if (!string.IsNullOrEmpty(name)) k.SetValue(name, 11001, RegistryValueKind.DWord);
                        // The value is written under both the running file name and the fixed name
                        // Launcher.exe, so both entries exist when the process runs under another
                        // file name.
                        k.SetValue("Launcher.exe", 11001, RegistryValueKind.DWord);
                        previous = 11001;
                    }
                }
            }
            catch (Exception) { }
            return previous;
        }

        public static string FindEdgeExe()
        {
            // Folder lookups come first and the literal paths are tried as fallbacks. A candidate
            // whose check throws is skipped, and an empty string is returned when none exists.
            string[] candidates = new string[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe"),
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe"
            };
            foreach (string c in candidates)
            {
                try
                {
                    if (!string.IsNullOrEmpty(c) && File.Exists(c)) return c;
                }
                catch (Exception) { }
            }
            return "";
        }

        public static WebRuntimeInfo Detect()
        {
            // TLS is widened before Tls12Enabled is read, so the flag reflects the state after the
            // change.
            EnsureTls12();
            WebRuntimeInfo info = new WebRuntimeInfo();
            info.EmulationDword = EnsureBrowserFeatureEmulation();
            info.Tls12Enabled = (ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) != 0;
            info.EdgeExePath = FindEdgeExe();
            try
            {
                RegistryKey[] hives = new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser };
                string[] clients = new string[] { WowWv2ClientKey, EdgeWv2ClientKey };
                foreach (RegistryKey hive in hives)
                {
                    foreach (string ck in clients)
                    {
                        using (RegistryKey k = hive.OpenSubKey(ck))
                        {
                            if (k == null) continue;
                            object pv = k.GetValue("pv");
                            string s = pv != null ? pv.ToString().Trim() : "";
                            if (s.Length > 0 && s != "0.0.0.0")
                            {
                                info.HasWebView2 = true;
                                info.WebView2Version = s;
                                return info;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            return info;
        }
    }
}
