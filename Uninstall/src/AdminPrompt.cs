/*
 * Builds the modal sign-in dialog shown before removal: a message on top, user name and password
 * boxes, an error line and two buttons, laid out right to left. The form checks nothing itself;
 * its public User, Pass and Err fields are left for the code that shows it to read the entries and
 * write any error.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// نافذة دخول مدير النظام قبل الإزالة.
/// </summary>
class AdminPrompt : Form
{
    public TextBox User, Pass;
    public Label Err;

    public AdminPrompt(string message)
    {
        Text = "غلّتي";
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        // Bounds are laid out left to right, as in UninstallForm: RightToLeftLayout mirrors them.
        ClientSize = new Size(420, 236);
        Font = new Font("Segoe UI", 10.0f);
        BackColor = Color.White;

        Label msg = new Label(); msg.Bounds = new Rectangle(16, 12, 388, 44);
        msg.Text = message;
        Controls.Add(msg);

        Label lblUser = new Label(); lblUser.Bounds = new Rectangle(16, 66, 128, 24);
        lblUser.Text = "اسم المستخدم";
        Controls.Add(lblUser);
        User = new TextBox(); User.Bounds = new Rectangle(152, 64, 252, 26);
        Controls.Add(User);

        Label lblPass = new Label(); lblPass.Bounds = new Rectangle(16, 102, 128, 24);
        lblPass.Text = "كلمة المرور";
        Controls.Add(lblPass);
        Pass = new TextBox(); Pass.Bounds = new Rectangle(152, 100, 252, 26);
        Pass.UseSystemPasswordChar = true;
        Controls.Add(Pass);

        // Err starts empty and is filled only from outside the form; it is red and tall enough for
        // two lines at this font.
        Err = new Label(); Err.Bounds = new Rectangle(16, 134, 388, 44);
        Err.ForeColor = Color.FromArgb(185, 28, 28);
        Controls.Add(Err);

        Button ok = new Button(); ok.Text = "متابعة";
        ok.Bounds = new Rectangle(294, 190, 110, 32);
        // Clicking OK, or pressing Enter through AcceptButton, closes the dialog with
        // DialogResult.OK whatever the boxes hold; Escape or the cancel button gives
        // DialogResult.Cancel.
        ok.DialogResult = DialogResult.OK;
        Controls.Add(ok);

        Button cancel = new Button(); cancel.Text = "إلغاء";
        cancel.Bounds = new Rectangle(176, 190, 110, 32);
        cancel.DialogResult = DialogResult.Cancel;
        Controls.Add(cancel);

        AcceptButton = ok;
        CancelButton = cancel;
    }
}
