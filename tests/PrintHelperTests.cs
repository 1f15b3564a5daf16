/*
 * Tests PrintHelper.exe end to end: each test runs it under mono as a child process and checks its
 * exit code, output and error text. Every test instance writes a hand-built three-page PDF into
 * its own temp folder and deletes that folder afterwards. The expected codes are 0 for success, 1
 * for a missing or unreadable file and for bad usage, 2 for an unknown printer and 3 for an
 * offline one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// Runs the built PrintHelper.exe against the CUPS queues that setup.sh makes: Office (the default)
// and Paused (disabled).
public class PrintHelperTests : IDisposable {
    readonly string dir = Path.Combine(Path.GetTempPath(), "printhelper-" + Guid.NewGuid().ToString("N"));

    public PrintHelperTests() {
        Directory.CreateDirectory(dir);
        // Three pages of 612x792, 595x842 and 792x612 points.
        var objs = new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R 4 0 R 5 0 R] /Count 3 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>", "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 792 612] >>" };
        var pdf = new StringBuilder("%PDF-1.4\n");
        // All the text is ASCII and is written as UTF-8, so a StringBuilder length equals a byte
        // offset; each object's offset is taken before it is appended, the first being 9, just
        // after "%PDF-1.4\n".
        var offsets = objs.Select((o, i) => { int at = pdf.Length; pdf.Append(i + 1 + " 0 obj\n" + o + "\nendobj\n"); return at; }).ToList();
        int xref = pdf.Length;
        // The table covers objects 0 to 5: entry 0 is the free-list head, then there is one
        // 20-byte entry per object, its offset padded to ten digits, as 9 becoming 0000000009.
        pdf.Append("xref\n0 6\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => o.ToString("D10") + " 00000 n \n")));
        pdf.Append("trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        File.WriteAllText(Path.Combine(dir, "doc.pdf"), pdf.ToString());
    }
    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// Standard error is read asynchronously while standard output is read to its end, so a child
    /// that fills either pipe can't block waiting on the other.
    /// </summary>
    static string Tool(string exe, string args, out int exit, out string err) {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var p = Process.Start(psi)) {
            var e = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(); exit = p.ExitCode; err = e.Result;
            return output;
        }
    }
    string PrintHelper(string args, out int exit, out string err) {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintHelper.exe");
        // Every "doc.pdf" in the arguments becomes the quoted full path of the test's PDF; other
        // names, such as missing.pdf, stay relative.
        return Tool("mono", "\"" + exe + "\" " + args.Replace("doc.pdf", "\"" + Path.Combine(dir, "doc.pdf") + "\""), out exit, out err);
    }

    [Fact]
    public void ListPrintsDefaultAndOfflineFlags() {
        int exit; string err;
        var lines = PrintHelper("list", out exit, out err).Split('\n');
        Assert.Equal(0, exit);
        // Each line holds the name, the default flag and the offline flag, separated by tabs.
        Assert.Contains("Office\t1\t0", lines);
        Assert.Contains("Paused\t0\t1", lines);
    }

    [Fact]
    public void PrintToDisabledQueueExitsOffline() {
        int exit; string err;
        PrintHelper("print Paused doc.pdf", out exit, out err);
        Assert.Equal(3, exit);
        Assert.Equal("printer offline", err.Trim());
    }

    [Fact]
    public void PreviewWritesEachPageOncePerCopy() {
        int exit; string err;
        var preview = Path.Combine(dir, "out");
        PrintHelper("print Office doc.pdf 2 Job \"preview:" + preview + "\"", out exit, out err);
        Assert.Equal(0, exit);
        var names = Directory.GetFiles(preview).Select(Path.GetFileName).OrderBy(n => n.Length).ThenBy(n => n);
        // Two copies of three pages give six files. The sizes are points × 100 / 72 with the
        // fraction dropped, as 612 × 792 → 850 × 1100 and 595 × 842 → 826 × 1169. Ordering by
        // length before name would keep a two-digit page after page9.
        Assert.Equal(new[] { "page1-850x1100.png", "page2-826x1169.png", "page3-1100x850.png",
            "page4-850x1100.png", "page5-826x1169.png", "page6-1100x850.png" }, names);
    }

    [Fact]
    public void PrintToFileWritesPostScript() {
        int exit; string err;
        var ps = Path.Combine(dir, "job.ps");
        PrintHelper("print Office doc.pdf 1 Job \"" + ps + "\"", out exit, out err);
        Assert.Equal(0, exit);
        Assert.StartsWith("%!PS", File.ReadAllText(ps));
    }

    [Fact]
    public void PrintSendsJobToQueue() {
        int exit; string err;
        // CUPS numbers jobs upwards; its history drops old jobs, so the newest number is compared.
        Func<int> newest = () => Tool("lpstat", "-W all -o Office", out exit, out err).Split('\n')
            .Where(l => l.StartsWith("Office-")).Select(l => int.Parse(l.Split(' ')[0].Substring(7))).DefaultIfEmpty(0).Max();
        int before = newest();
        // The queue name is given in lower case, so the test also requires PrintHelper to match
        // Office regardless of case.
        PrintHelper("print office doc.pdf 1 Job", out exit, out err);
        Assert.Equal(0, exit);
        Assert.True(newest() > before);
    }

    [Fact]
    public void ErrorsExitWithTheirMessages() {
        int exit; string err;
        PrintHelper("print Nowhere doc.pdf", out exit, out err);
        Assert.Equal(2, exit);
        Assert.Equal("printer not found", err.Trim());
        PrintHelper("print Office missing.pdf", out exit, out err);
        Assert.Equal(1, exit);
        Assert.Contains("missing.pdf", err);
        File.WriteAllText(Path.Combine(dir, "doc.pdf"), "not a pdf");
        // doc.pdf now holds plain text, so this call checks the message for a file that is not a
        // PDF.
        PrintHelper("print Office doc.pdf", out exit, out err);
        Assert.Equal(1, exit);
        Assert.Contains("PDF", err);
        PrintHelper("", out exit, out err);
        Assert.Equal(1, exit);
        Assert.StartsWith("usage:", err);
    }
}
