/*
 * Shows a fixed-size dark dialog where the user enters a license key, prefilled from a saved key
 * when one is given. Clicking Authenticate or pressing Enter trims the key and passes it with the
 * stored configuration to Program.AuthLogin. While that call is awaited, the inputs are disabled
 * and a status label reports progress. A successful result closes the form with OK; a failure or
 * exception leaves the form open and shows the message.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ValriVex.Core;

namespace ValriVex.UI;

/// <summary>
/// GameVault X — license-key login form.
/// Closes with OK once the key has been accepted.
/// </summary>
public sealed class LoginForm : Form
{
    private readonly AuthConfig _cfg;
    private TextBox _txtKey = null!;
    private Label  _lblStatus = null!;
    private Button _btnAuth = null!;
    private Button _btnExit = null!;

    public LoginForm(AuthConfig cfg, string? savedKey)
    {
        _cfg = cfg;
        Text = "GameVault X — License";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 300);
        BackColor = Color.FromArgb(18, 18, 24);
        Font = new Font("Segoe UI", 10f);

        var heading = new Label
        {
            Text = "GAMEVAULT X",
            ForeColor = Color.FromArgb(120, 200, 255),
            Font = new Font("Segoe UI", 16f, FontStyle.Bold),
            AutoSize = true,
            Left = 26, Top = 20,
        };
        var sub = new Label
        {
            Text = "Enter your license key to continue",
            ForeColor = Color.FromArgb(170, 170, 180),
            AutoSize = true,
            Left = 28, Top = 54,
        };
        var lblKey = new Label
        {
            Text = "LICENSE KEY",
            ForeColor = Color.FromArgb(140, 140, 150),
            AutoSize = true,
            Left = 28, Top = 96,
        };
        _txtKey = new TextBox
        {
            Left = 28, Top = 120, Width = 366, Height = 30,
            BackColor = Color.FromArgb(30, 30, 38), ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Consolas", 11f),
        };
        // A prefilled key is selected when the form is first shown, so typing replaces it.
        if (!string.IsNullOrEmpty(savedKey)) _txtKey.Text = savedKey;
        _lblStatus = new Label
        {
            ForeColor = Color.FromArgb(255, 120, 120),
            AutoSize = true,
            Left = 28, Top = 158, MaximumSize = new Size(368, 60),
        };
        _btnAuth = new Button
        {
            Text = "AUTHENTICATE", Left = 28, Top = 230, Width = 176, Height = 38,
            BackColor = Color.FromArgb(30, 120, 200), ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
        };
        _btnExit = new Button
        {
            Text = "EXIT", Left = 218, Top = 230, Width = 176, Height = 38,
            BackColor = Color.FromArgb(50, 50, 60), ForeColor = Color.FromArgb(220, 220, 220),
            FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
        };

        Controls.AddRange(new Control[] { heading, sub, lblKey, _txtKey, _lblStatus, _btnAuth, _btnExit });
        // Enter activates Authenticate and Escape activates Exit.
        AcceptButton = _btnAuth;
        CancelButton = _btnExit;

        _btnAuth.Click += async (_, _) => await AuthAsync();
        // Setting Cancel lets the caller tell an exit apart from a successful login, which returns
        // OK.
        _btnExit.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        _txtKey.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) _ = AuthAsync(); };
        Shown += (_, _) => { _txtKey.Focus(); _txtKey.SelectAll(); };
    }

    private async Task AuthAsync()
    {
        // Trimming means a key of only spaces counts as empty and never reaches the server.
        var key = _txtKey.Text.Trim();
        if (key.Length == 0) { SetStatus("Please paste your license key."); return; }
        // Both inputs stay disabled while the request is awaited, so the button and the Enter key
        // cannot start another login.
        _btnAuth.Enabled = false; _txtKey.Enabled = false;
        SetStatus("Authenticating…", Color.FromArgb(200, 200, 210));
        try
        {
            var result = await Program.AuthLogin(key, _cfg);
            if (result.ok)
            {
                var hwid = Program.AuthUser?.Hwid ?? "";
                // Long hardware IDs are cut to their first eight characters plus an ellipsis, so
                // "ABCDEF1234" shows as "ABCDEF12…". An ID of eight characters or fewer is shown
                // whole, and a missing user shows nothing.
                var hwidShort = hwid.Length > 8 ? hwid.Substring(0, 8) + "…" : hwid;
                SetStatus($"License valid — starting. HWID {hwidShort}", Color.FromArgb(120, 255, 160));
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                // A rejected key shows the server's message and leaves the form open for another
                // try.
                SetStatus(result.message);
            }
        }
        catch (Exception ex) { SetStatus("Network / server error: " + ex.Message); }
        finally { _btnAuth.Enabled = true; _txtKey.Enabled = true; }
    }

    /// <summary>
    /// Reuses the label's current color, so the text keeps whatever color the last two-argument
    /// call set.
    /// </summary>
    private void SetStatus(string s) => SetStatus(s, _lblStatus.ForeColor);
    private void SetStatus(string s, Color c) { _lblStatus.Text = s; _lblStatus.ForeColor = c; }
}
