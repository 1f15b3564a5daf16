using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

static class Program
{
    /// <summary>
    /// يبدأ أداة الإزالة لمجلد التثبيت (الوسيط الأول، وإلا مجلد الأداة نفسها).
    /// الإزالة تحذف مجلد التثبيت، فتعمل الأداة من نسخة في مجلد الملفات المؤقتة تُحذف عند الإغلاق.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        string exe = Application.ExecutablePath;
        string installDir = args.Length > 0 ? args[0] : Path.GetDirectoryName(exe);
        if (!Remover.RunsFromTemp())
        {
            string copy = Path.Combine(Path.GetTempPath(), "Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(exe, copy);
            Process.Start(copy, "\"" + installDir + "\"");
            return;
        }
        Application.EnableVisualStyles();
        Application.Run(new UninstallForm(installDir));
    }
}
