using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using GameVaultX;
using ValriVex.Core;

namespace ValriVex.UI;

/// <summary>
/// ValriVex start: license login through GameVault X's license client, then GameVault X's main window.
/// </summary>
internal static class Program
{
    /// <summary>The signed-in license and this machine's HWID; null until a key is accepted.</summary>
    internal sealed class User
    {
        public GvxAuth Auth = null!;
        public string Hwid = "";
    }

    public static User? AuthUser;

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var cfg = new AuthConfig();
        using (var login = new LoginForm(cfg, GvxAuth.Load().Key))
            if (login.ShowDialog() != DialogResult.OK || AuthUser == null) return;
        Application.Run(new MainForm(AuthUser.Auth));
    }

    /// <summary>Checks the key with the license server at cfg.ApiUrl; ok sets AuthUser, otherwise message says why.</summary>
    public static async Task<(bool ok, string message)> AuthLogin(string key, AuthConfig cfg)
    {
        GvxAuth.ApiUrl = cfg.ApiUrl;
        var auth = new GvxAuth();
        var err = await auth.LicenseAsync(key);
        AuthUser = err == "" ? new User { Auth = auth, Hwid = GvxAuth.Hwid() } : null;
        return (err == "", err);
    }
}
