using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// إزالة البرنامج: الاختصارات، التشغيل التلقائي، إذن جدار الحماية، والملفات.
/// </summary>
static class Remover
{
    const string AppName = "غلّتي";

    /// <summary>مجلد بيانات المحل داخل مجلد التثبيت، وفيه waqt-allaebeen.db.</summary>
    public static string DataDir(string dir)
    {
        return Path.Combine(dir, "data");
    }

    /// <summary>مجلد البيانات على الخادم المشترك، من السطر الأول في data-path.txt؛ وإلا null.</summary>
    public static string ExternalDataDir(string dir)
    {
        string file = Path.Combine(DataDir(dir), "data-path.txt");
        if (!File.Exists(file)) return null;
        string line;
        using (StreamReader r = new StreamReader(file)) line = r.ReadLine();
        return string.IsNullOrWhiteSpace(line) ? null : line.Trim();
    }

    /// <summary>إيقاف البرنامج ومحرك Node الخاص به إن كانا يعملان.</summary>
    public static void StopApp(string dir)
    {
        foreach (Process p in Process.GetProcessesByName("AccountingApp"))
        {
            try { p.Kill(); p.WaitForExit(5000); } catch { }
        }
        // The trailing backslash keeps a sibling folder whose name starts the same (for
        // example "dir2") from matching the install folder.
        string nodePrefix = dir.TrimEnd('\\').ToLowerInvariant() + "\\";
        foreach (Process p in Process.GetProcessesByName("node"))
        {
            // MainModule can throw for processes of other users or other bitness; those
            // processes are skipped and left running.
            try { if (p.MainModule.FileName.ToLowerInvariant().StartsWith(nodePrefix)) { p.Kill(); p.WaitForExit(5000); } } catch { }
        }
        // Gives the killed processes a short time to release their file handles before their
        // files are copied or deleted.
        Thread.Sleep(500);
    }

    public static void Run(string dir, bool deleteData, bool stopApp, Action<string, int> progress)
    {
        if (stopApp)
        {
            progress("جارٍ إيقاف البرنامج...", 10);
            StopApp(dir);
        }

        progress("جارٍ حذف الاختصارات...", 30);
        foreach (Environment.SpecialFolder f in new Environment.SpecialFolder[] {
            Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory,
            Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms })
        {
            string folder = Environment.GetFolderPath(f);
            if (folder.Length == 0) continue;   // مجلد غير موجود في هذا النظام
            string lnk = Path.Combine(folder, AppName + ".lnk");
            if (File.Exists(lnk)) File.Delete(lnk);
        }

        progress("جارٍ إلغاء التشغيل التلقائي مع الويندوز...", 45);
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
        {
            if (run != null) run.DeleteValue(AppName, false);
        }

        progress("جارٍ حذف إذن جدار الحماية...", 60);
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo("netsh", "advfirewall firewall delete rule name=\"" + AppName + "\"");
            psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process p = Process.Start(psi)) p.WaitForExit(30000);
        }
        catch { }   // لا يوجد netsh: لا يمنع الإزالة

        progress("جارٍ حذف ملفات البرنامج...", 75);
        if (Directory.Exists(dir))
        {
            string data = DataDir(dir);
            foreach (string f in Directory.GetFiles(dir)) File.Delete(f);
            foreach (string d in Directory.GetDirectories(dir))
                if (deleteData || !string.Equals(d, data, StringComparison.OrdinalIgnoreCase)) Directory.Delete(d, true);
            if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
        }
        progress("تمت الإزالة", 100);
    }

    /// <summary>هل تعمل هذه النسخة من مجلد الملفات المؤقتة؟</summary>
    public static bool RunsFromTemp()
    {
        string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
        return string.Equals(Path.GetDirectoryName(Path.GetFullPath(Application.ExecutablePath)), temp, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>حذف نسخة أداة الإزالة المؤقتة بعد انتهائها.</summary>
    public static void ScheduleSelfDelete()
    {
        if (!RunsFromTemp()) return;
        string exe = Application.ExecutablePath;
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            File.Delete(exe);   // النظام يسمح بحذف ملف قيد التشغيل
            return;
        }
        // Windows can't delete a running exe: a hidden cmd waits a moment, then deletes it.
        ProcessStartInfo psi = new ProcessStartInfo("cmd", "/c ping -n 3 localhost > nul & del /f /q \"" + exe + "\"");
        psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.WindowStyle = ProcessWindowStyle.Hidden;
        Process.Start(psi);
    }
}
