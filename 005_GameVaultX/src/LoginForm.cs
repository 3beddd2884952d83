/*
 * Modal license dialog that collects a key and hands it to a shared GvxAuth. The text box starts
 * with the stored key. Enter or the button runs ActivateAsync, which disables the button while
 * LicenseAsync runs. On success it closes with DialogResult.OK; otherwise it shows the returned
 * error in red. A link opens the store page in the default browser.
 */
using System.Diagnostics;

namespace GameVaultX;

/// <summary>License-key dialog; only purchased menus need a key.</summary>
internal sealed class LoginForm : Form
{
    private readonly GvxAuth _auth;
    private readonly TextBox _box;
    private readonly Label _status;
    private readonly Button _ok;

    public LoginForm(GvxAuth auth)
    {
        _auth = auth;
        Text = "GameVault X — License";
        Size = new Size(478, 268);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(11, 10, 20);
        Font = new Font("Segoe UI", 9.5f);

        var title = new Label { Text = "ENTER YOUR LICENSE KEY", ForeColor = Color.FromArgb(244, 63, 94), Font = new Font("Segoe UI", 12, FontStyle.Bold), Location = new Point(24, 20), AutoSize = true };
        var sub = new Label { Text = "your key unlocks only the menus you bought — free menus need no key", ForeColor = Color.FromArgb(154, 147, 184), Location = new Point(26, 50), AutoSize = true };
        // Prefilled with the key Load restored, or empty after a Clear.
        _box = new TextBox { Location = new Point(24, 78), Size = new Size(420, 26), BackColor = Color.FromArgb(18, 16, 32), ForeColor = Color.FromArgb(243, 240, 255), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 11), Text = auth.Key };
        _ok = new Button { Text = "ACTIVATE", Location = new Point(24, 118), Size = new Size(420, 42), BackColor = Color.FromArgb(124, 58, 237), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10, FontStyle.Bold), Cursor = Cursors.Hand };
        _ok.FlatAppearance.BorderColor = Color.FromArgb(167, 139, 250);
        // The event handler awaits ActivateAsync, which has no catch of its own. It depends on
        // LicenseAsync turning failures into message strings rather than throwing.
        _ok.Click += async (_, _) => await ActivateAsync();
        _status = new Label { Location = new Point(26, 168), Size = new Size(420, 44), ForeColor = Color.FromArgb(244, 63, 94), Font = new Font("Segoe UI", 8.5f) };

        // Purchase link — opens the storefront in the browser.
        var link = new LinkLabel
        {
            Text = "no key yet? buy at shop.example",
            LinkColor = Color.FromArgb(167, 139, 250),
            ActiveLinkColor = Color.FromArgb(167, 139, 250),
            Location = new Point(26, 214),
            AutoSize = true
        };
        link.LinkClicked += (_, _) =>
        {
            // UseShellExecute passes the URL to the shell, so the default browser opens it. Any
            // failure to launch is ignored.
            try { Process.Start(new ProcessStartInfo { FileName = "https://shop.example/", UseShellExecute = true }); } catch { }
        };

        Controls.AddRange(new Control[] { title, sub, _box, _ok, _status, link });
        // Pressing Enter anywhere in the dialog triggers ACTIVATE.
        AcceptButton = _ok;
    }

    private async Task ActivateAsync()
    {
        var key = _box.Text.Trim();
        // A blank box is rejected here without calling the server, so the stored session stays.
        // The status keeps whatever color it already had.
        if (key.Length == 0) { _status.Text = "paste your key first."; return; }
        // Disabling the button stops a second LicenseAsync call on the same GvxAuth from starting
        // while the first is still awaiting.
        _ok.Enabled = false;
        _ok.Text = "CHECKING...";
        _status.ForeColor = Color.FromArgb(154, 147, 184);
        _status.Text = "contacting license server...";
        // The await resumes on the UI thread, so the control updates below run there.
        var err = await _auth.LicenseAsync(key);
        _ok.Enabled = true;
        _ok.Text = "ACTIVATE";
        // An empty string from LicenseAsync means success. Any other value is the error text shown
        // in the status label.
        if (err == "") { DialogResult = DialogResult.OK; Close(); }
        else { _status.ForeColor = Color.FromArgb(244, 63, 94); _status.Text = err; }
    }
}
