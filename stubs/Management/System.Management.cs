// Stand-in for System.Management (WMI), which Mono leaves unimplemented: only the members that
// PrintHelper calls. It answers the Win32_Printer query from the CUPS server, read with lpstat.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace System.Management {
    public class ManagementObject {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public object this[string name] { get { return props[name]; } set { props[name] = value; } }
    }

    public class ManagementObjectSearcher : IDisposable {
        public ManagementObjectSearcher(string query) { }

        // One Win32_Printer object a CUPS queue: WorkOffline when the queue is disabled,
        // PrinterStatus 7 (offline) when it rejects jobs, else 3 (idle).
        public List<ManagementObject> Get() {
            var psi = new ProcessStartInfo("lpstat", "-p -a") { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["LC_ALL"] = "C";
            string text;
            using (var p = Process.Start(psi)) { text = p.StandardOutput.ReadToEnd(); p.WaitForExit(); }
            var printers = new List<ManagementObject>();
            foreach (Match m in Regex.Matches(text, @"^printer (\S+) (.*)$", RegexOptions.Multiline)) {
                var o = new ManagementObject();
                o["Name"] = m.Groups[1].Value;
                o["WorkOffline"] = m.Groups[2].Value.StartsWith("disabled");
                o["PrinterStatus"] = Regex.IsMatch(text, "^" + Regex.Escape(m.Groups[1].Value) + " not accepting", RegexOptions.Multiline) ? 7 : 3;
                printers.Add(o);
            }
            return printers;
        }
        public void Dispose() { }
    }
}
