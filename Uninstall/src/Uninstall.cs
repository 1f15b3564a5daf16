/*
 * Runs a right-to-left Windows Forms dialog that removes the installed program from this machine,
 * and optionally the shop's data. The form gathers the user's choice, checks administrator
 * credentials through AdminCheck, asks for confirmation and takes an automatic desktop backup of
 * local data. It then hands the removal to Remover.Run on a background thread and reports progress
 * back through BeginInvoke. The busy and done flags tie these steps together: busy blocks closing
 * while removal runs, and done turns the remove button into a close button. When
 * Remover.ExternalDataDir reports an outside data location, data deletion and the automatic backup
 * are both switched off.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// إزالة برنامج غلّتي من الجهاز بالكامل.
/// - تحذف ملفات البرنامج وجميع الاختصارات.
/// - لا تحذف بيانات المحل (قاعدة البيانات) إلا إذا حدّد المستخدم ذلك صراحة.
/// </summary>
class UninstallForm : Form
{
    readonly string dir;               // مجلد التثبيت (قد يكون محذوفاً جزئياً)
    CheckBox chkData;
    Label lblWarn, lblStatus;
    Button btnRemove, btnCancel, btnBackup;
    ProgressBar progress;
    Icon appIcon;                      // أيقونة البرنامج
    Image logo;                        // شعار الرأس

    /// <summary>
    /// Every message box passes these flags so the Arabic text aligns right and reads right to
    /// left.
    /// </summary>
    static readonly MessageBoxOptions Rtl = MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading;
    /// <summary>
    /// busy is true only while the removal thread runs, and it makes FormClosing cancel any close;
    /// done is set after a successful removal so the next click on the remove button just closes
    /// the form.
    /// </summary>
    bool busy = false, done = false;
    string external;                       // مسار بيانات محل "في الخادم" إن وُجد
    /// <summary>
    /// Counts wrong entries across every AskAdmin call for the life of the form and is never reset,
    /// so five wrong entries in total, even spread over several clicks, close the tool.
    /// </summary>
    int failedAttempts = 0;                // كلمات مرور خاطئة متتالية

    public UninstallForm(string installDir)
    {
        dir = installDir;
        logo = UninstallLogo.Load();
        Text = "إزالة برنامج غلّتي";
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 390);
        Font = new Font("Segoe UI", 10.0f);
        BackColor = Color.White;
        // If the icon cannot be extracted, appIcon stays null and the header uses only the logo,
        // or no image at all.
        try { appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); Icon = appIcon; } catch { }

        // ---- شريط الرأس: الشعار مع تدرّج بنفسجي→تركواز ----
        Panel header = new Panel(); header.Bounds = new Rectangle(0, 0, 560, 90);
        header.Paint += PaintHeader;
        Controls.Add(header);

        Label notice = new Label(); notice.Bounds = new Rectangle(24, 104, 512, 66);
        notice.Text = "سيتم إيقاف البرنامج وحذفه من هذا الجهاز بالكامل: ملفات البرنامج، أيقونة سطح المكتب، قائمة ابدأ، التشغيل التلقائي مع الويندوز، وإذن جدار الحماية.\nالمجلد: " + dir;
        Controls.Add(notice);

        chkData = new CheckBox(); chkData.Bounds = new Rectangle(24, 178, 512, 26);
        chkData.Text = "حذف بيانات المحل أيضاً نهائياً (الفواتير، الأصناف، العملاء، النسخ الاحتياطية)";
        chkData.Font = new Font("Segoe UI", 10.0f, FontStyle.Bold);
        chkData.CheckedChanged += delegate { UpdateWarn(); };
        Controls.Add(chkData);

        lblWarn = new Label(); lblWarn.Bounds = new Rectangle(44, 206, 492, 44);
        Controls.Add(lblWarn);

        btnBackup = new Button(); btnBackup.Text = "حفظ نسخة من البيانات على سطح المكتب";
        btnBackup.Bounds = new Rectangle(24, 254, 300, 32);
        btnBackup.Click += delegate { SaveBackup(); };
        btnBackup.Enabled = HasData();
        Controls.Add(btnBackup);

        progress = new ProgressBar(); progress.Bounds = new Rectangle(24, 300, 512, 16);
        progress.RightToLeftLayout = true; Controls.Add(progress);
        lblStatus = new Label(); lblStatus.Bounds = new Rectangle(24, 320, 512, 22);
        Controls.Add(lblStatus);

        btnRemove = new Button(); btnRemove.Text = "إزالة البرنامج";
        btnRemove.Bounds = new Rectangle(406, 344, 130, 34);
        btnRemove.BackColor = Color.FromArgb(220, 38, 38); btnRemove.ForeColor = Color.White;
        btnRemove.FlatStyle = FlatStyle.Flat; btnRemove.FlatAppearance.BorderSize = 0;
        btnRemove.Font = new Font("Segoe UI", 10.0f, FontStyle.Bold);
        btnRemove.Click += OnRemove;
        Controls.Add(btnRemove);

        btnCancel = new Button(); btnCancel.Text = "إلغاء";
        btnCancel.Bounds = new Rectangle(296, 344, 100, 34);
        btnCancel.Click += delegate { Close(); };
        Controls.Add(btnCancel);

        FormClosing += delegate (object s, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
        // ScheduleSelfDelete is called after every close of the form, whether or not anything was
        // removed.
        FormClosed += delegate { Remover.ScheduleSelfDelete(); };
        // Sets the default warning, and it must run before the external check below, which
        // overwrites lblWarn. Setting Checked to false there leaves an already unchecked box
        // unchanged, so CheckedChanged does not fire and UpdateWarn cannot replace the external
        // text.
        UpdateWarn();

        external = Remover.ExternalDataDir(dir);
        if (external != null)
        {
            // بيانات المحل في مكان خارجي (خادم مشترك): لا تُحذف
            chkData.Checked = false;
            chkData.Enabled = false;
            chkData.Text = "بيانات المحل محفوظة على السيرفر ولن تُحذف";
            lblWarn.ForeColor = Color.FromArgb(4, 120, 87);
            lblWarn.Text = "مكان البيانات: " + external + "\nإزالة البرنامج من هذا الجهاز لا تؤثر عليها.";
            // With external data, the backup button depends on the database in that folder rather
            // than on the local folder that HasData checks.
            btnBackup.Enabled = File.Exists(Path.Combine(external, "waqt-allaebeen.db"));
        }
    }

    bool HasData()
    {
        // Looks only in the local data folder from Remover.DataDir; external data is not
        // considered here.
        return File.Exists(Path.Combine(Remover.DataDir(dir), "waqt-allaebeen.db"));
    }

    void UpdateWarn()
    {
        if (chkData.Checked)
        {
            lblWarn.ForeColor = Color.FromArgb(185, 28, 28);
            lblWarn.Text = "تحذير: سيتم حذف كل بيانات المحل نهائياً ولا يمكن استرجاعها. احفظ نسخة أولاً إذا كنت قد تحتاجها.";
        }
        else
        {
            lblWarn.ForeColor = Color.FromArgb(4, 120, 87);
            lblWarn.Text = "سيتم الاحتفاظ ببيانات المحل، وإذا ثبّتّ البرنامج مرة أخرى تعود كما هي.";
        }
    }

    // رأس بتدرّج بنفسجي عميق → تركواز، مع الشعار
    void PaintHeader(object sender, PaintEventArgs e)
    {
        Panel pnl = (Panel)sender;
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (LinearGradientBrush b = new LinearGradientBrush(pnl.ClientRectangle, Color.FromArgb(76, 29, 149), Color.FromArgb(14, 116, 144), 0f))
            g.FillRectangle(b, pnl.ClientRectangle);
        if (logo != null)
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // For the 560-pixel header, x = 560 - 24 - 56 = 480, so the 56-pixel square ends 24
            // pixels from the right edge, and y = 17 centres it in the 90-pixel height (17 + 56 +
            // 17).
            g.DrawImage(logo, new Rectangle(pnl.Width - 24 - 56, 17, 56, 56));
        }
        else if (appIcon != null)
        {
            using (Icon big = new Icon(appIcon, 56, 56))
                g.DrawIcon(big, new Rectangle(pnl.Width - 24 - 56, 17, 56, 56));
        }
        // العنوان والوصف بالعربية (محاذاة يمين، والشعار على اليمين)
        using (StringFormat sfr = new StringFormat(StringFormatFlags.DirectionRightToLeft))
        using (Font title = new Font("Segoe UI", 17.0f, FontStyle.Bold))
        using (Font sub = new Font("Segoe UI", 10.0f))
        using (SolidBrush dim = new SolidBrush(Color.FromArgb(220, 225, 255)))
        {
            // The text box spans x 20 to 20 + (560 - 110) = 470, stopping just left of the logo at
            // 480 so the right-aligned title does not overlap it.
            g.DrawString("إزالة غلّتي", title, Brushes.White, new RectangleF(20, 14, pnl.Width - 110, 38), sfr);
            g.DrawString("حذف البرنامج من هذا الجهاز", sub, dim, new RectangleF(20, 52, pnl.Width - 110, 24), sfr);
        }
    }

    /// <summary>حفظ نسخة من مجلد بيانات البرنامج في مجلد على سطح المكتب. في الوضع الصامت تُرجع اسم المجلد المُنشأ، وإلا (أو عند الفشل) null.</summary>
    string SaveBackup(bool quiet = false)
    {
        // Only quiet mode returns the folder name; the interactive path returns null even on
        // success, so null means failure only when quiet is true. Any exception from stopping,
        // copying or renaming lands in the catch below, which shows a message only when not quiet.
        try
        {
            // External data, when present, is the source; otherwise the local data folder is used.
            string src = external ?? Remover.DataDir(dir);
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The invariant culture keeps Latin digits and the Gregorian calendar in the folder
            // name. The stamp goes down to the minute; a later backup in the same minute gets
            // " (2)", " (3)" and so on.
            string target = Path.Combine(desktop, "نسخة احتياطية - غلّتي - " + DateTime.Now.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture));
            string first = target;
            // Each candidate is built from the first name, so the numeric suffixes never stack.
            for (int n = 2; Directory.Exists(target); n++) target = first + " (" + n + ")";

            // نوقف التطبيق إن كان شغّالاً حتى تكون قاعدة البيانات غير مقفلة (AccountingApp + محرك Node الداخلي)
            Remover.StopApp(dir);

            // CopyDir throws on the first file it cannot copy, which sends control to the catch
            // and reports failure.
            CopyDir(src, target);
            // ملف الإكمال (-wal) قد يحتوي عمليات غير مدموجة: ندمجه داخل النسخة عبر محرك Node، ثم نحذف ملفات الإكمال إن فرغت
            string tgtDb = Path.Combine(target, "waqt-allaebeen.db");
            string nodeExe = Path.Combine(dir, "runtime", "node.exe");
            if (File.Exists(nodeExe) && File.Exists(tgtDb + "-wal"))
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo(nodeExe, "--wal-merge \"" + tgtDb + "\"");
                    psi.CreateNoWindow = true; psi.UseShellExecute = false;
                    // Waits at most 60000 ms (60 seconds); if the process is still running, the
                    // code goes on to check the file anyway.
                    using (Process wp = Process.Start(psi)) wp.WaitForExit(60000);
                    // When the -wal file still holds data, both companion files are kept and
                    // renamed with the database below, so the copy stays complete. A failure in
                    // starting or checking is swallowed, so the backup itself still succeeds.
                    if (new FileInfo(tgtDb + "-wal").Length == 0) // مدموج بالكامل: نحذف ملفات الإكمال
                        foreach (string ext in new string[] { "-wal", "-shm" }) try { File.Delete(tgtDb + ext); } catch { }
                }
                catch { }
            }

            // نعيد تسمية ملف القاعدة باسم عربي، وملفات الإكمال (إن وُجدت) بنفس الاسم
            foreach (string ext in new string[] { "", "-wal", "-shm" })
            {
                string f = Path.Combine(target, "waqt-allaebeen.db" + ext);
                // Each companion keeps its suffix, so "waqt-allaebeen.db-wal" becomes "بيانات
                // المحل.db-wal" and stays paired with the renamed database.
                if (File.Exists(f)) File.Move(f, Path.Combine(target, "بيانات المحل.db" + ext));
            }

            if (quiet) return Path.GetFileName(target);
            MessageBox.Show(this,
                "تم حفظ نسخة كاملة من البيانات في سطح المكتب، في المجلد:\n" + Path.GetFileName(target) +
                "\n\nلاستعادتها لاحقاً: ثبّت البرنامج، ثم في شاشة البداية اضغط «استعادة بياناتي من نسخة احتياطية» (أو من الإعدادات ← استعادة نسخة احتياطية) واختر الملف «بيانات المحل.db» من هذا المجلد.",
                "غلّتي", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, Rtl);
            return null;
        }
        catch (Exception ex)
        {
            if (!quiet) MessageBox.Show(this, "تعذر حفظ النسخة: " + ex.Message, "غلّتي", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, Rtl);
            return null;
        }
    }

    static void CopyDir(string src, string dst)
    {
        // Copies recursively, overwriting existing files in dst, and copies each subfolder depth
        // first by calling itself with the matching child path.
        Directory.CreateDirectory(dst);
        foreach (string f in Directory.GetFiles(src))
            File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
        foreach (string d in Directory.GetDirectories(src))
            CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    // يطلب كلمة مرور مدير النظام قبل الإزالة.
    // يُرجع true إذا سُمح بالمتابعة. بدون كلمة مرور: إذا لم يوجد مستخدمون أو قاعدة بيانات، أو
    // تعذّر التحقق (وعندها تُسمح الإزالة مع الإبقاء على بيانات المحل فقط).
    bool AskAdmin(out bool keepDataOnly)
    {
        keepDataOnly = false;
        // Probes with an empty user name and password to learn whether protection exists.
        // "NOUSERS" or "NODB" lets removal go ahead freely, "BAD" means credentials are required,
        // and any other result is treated as a failed check.
        string err = AdminCheck.Verify(dir, "", "");
        if (err == "NOUSERS" || err == "NODB") return true;                 // لا يوجد نظام مركب للحماية
        if (err != "BAD")
        {
            // تعذّر التحقق: الإزالة مسموحة لكن بدون حذف بيانات المحل
            keepDataOnly = true;
            MessageBox.Show(this, "تعذّر التحقق من كلمة مرور المدير (" + err + ").\nيمكن إزالة البرنامج مع الإبقاء على بيانات المحل فقط.", "غلّتي", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, Rtl);
            return true;
        }
        using (AdminPrompt dlg = new AdminPrompt("للحماية من الحذف بالغلط: اكتب اسم مستخدم مدير النظام وكلمة المرور (نفس الدخول للبرنامج)."))
        {
            for (;;)
            {
                // Clears only the password before each showing, so the user name typed last time
                // stays filled in.
                dlg.Pass.Text = "";
                if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                err = AdminCheck.Verify(dir, dlg.User.Text, dlg.Pass.Text);
                if (err == "OK") return true;
                failedAttempts++;
                if (failedAttempts >= 5)
                {
                    MessageBox.Show(this, "محاولات خاطئة كثيرة. تم إغلاق أداة الإزالة.\nإذا نسيت كلمة المرور: افتح البرنامج ← «نسيت كلمة المرور؟».", "غلّتي", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, Rtl);
                    // This close happens while busy is still false, so FormClosing lets it through
                    // and FormClosed still calls ScheduleSelfDelete.
                    Close();
                    return false;
                }
                // Shows the reason inside the prompt and loops to show it again; cancelling the
                // prompt ends the loop with false.
                dlg.Err.Text = err == "BAD" ? "اسم المستخدم أو كلمة المرور غير صحيحة (أو المستخدم ليس مدير النظام)" : "تعذّر التحقق: " + err;
            }
        }
    }

    void OnRemove(object sender, EventArgs e)
    {
        if (done) { Close(); return; }
        bool keepDataOnly;
        if (!AskAdmin(out keepDataOnly)) return;
        // A failed check forces the data to be kept by unticking and locking the box before the
        // confirmation text is chosen.
        if (keepDataOnly) { chkData.Checked = false; chkData.Enabled = false; }
        string msg = chkData.Checked
            ? "سيتم حذف البرنامج وكل بيانات المحل نهائياً. هل أنت متأكد؟"
            : "سيتم حذف البرنامج مع الاحتفاظ بالبيانات. متابعة؟";
        // The default button is No, so pressing Enter does not confirm.
        if (MessageBox.Show(this, msg, "غلّتي", MessageBoxButtons.YesNo,
                chkData.Checked ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2, Rtl) != DialogResult.Yes) return;

        // قبل الإزالة: أخذ نسخة احتياطية تلقائياً على سطح المكتب
        string autoBackup = null;
        // The automatic backup is skipped for external data, which is never deleted here, and when
        // no local database exists.
        if (external == null && HasData())
        {
            lblStatus.Text = "جارٍ حفظ نسخة من البيانات على سطح المكتب...";
            // Refresh paints the status text now, because SaveBackup runs on this UI thread and
            // blocks painting until it returns.
            Refresh();
            autoBackup = SaveBackup(true);
            if (autoBackup == null && MessageBox.Show(this, "تعذّر حفظ نسخة من البيانات على سطح المكتب. متابعة الإزالة بدون نسخة؟", "غلّتي", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2, Rtl) != DialogResult.Yes) { lblStatus.Text = ""; return; }
        }

        busy = true;
        btnRemove.Enabled = btnCancel.Enabled = btnBackup.Enabled = chkData.Enabled = false;
        // Read on the UI thread before the worker starts, since the worker only reaches controls
        // through BeginInvoke.
        bool del = chkData.Checked;
        Thread th = new Thread(delegate ()
        {
            Action<string, int> p = delegate (string s, int pct)
            {
                // Each update is posted to the UI thread, and pct must fall within the progress
                // bar's default range of 0 to 100 or setting Value throws there.
                BeginInvoke((Action)(() => { lblStatus.Text = s; progress.Value = pct; }));
            };
            string err = null;
            try { Remover.Run(dir, del, true, p); }
            catch (Exception ex) { err = ex.Message; }
            BeginInvoke((Action)(() =>
            {
                busy = false;
                // On failure the remove button stays disabled and only cancel is re-enabled, so
                // the user can close but not retry.
                if (err != null)
                {
                    lblStatus.Text = "حدث خطأ: " + err;
                    btnCancel.Enabled = true;
                    return;
                }
                done = true;
                // The data counts as kept only if deletion was not chosen and the install folder
                // still exists after Run.
                bool keptData = Directory.Exists(dir) && !del;
                lblStatus.Text = (keptData ? "تمت إزالة البرنامج. البيانات محفوظة في: " + Remover.DataDir(dir) : "تمت إزالة البرنامج من الجهاز بالكامل ✔")
                    + (autoBackup != null ? "\nونسخة من البيانات على سطح المكتب: " + autoBackup : "");
                btnRemove.Text = "إغلاق";
                btnRemove.BackColor = Color.FromArgb(124, 58, 237);
                btnRemove.Enabled = true;
            }));
        });
        // A background thread does not keep the process alive once the form closes.
        th.IsBackground = true; th.Start();
    }
}

static class UninstallLogo
{
    public static Image Load()
    {
        try
        {
            using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
            {
                // A missing resource or a failed decode yields null, and PaintHeader then draws
                // the application icon instead.
                if (s == null) return null;
                using (Image img = Image.FromStream(s))
                    return new Bitmap(img); // نسخة مستقلة (الصورة الأصلية مرتبطة بالـstream)
            }
        }
        catch { return null; }
    }
}
