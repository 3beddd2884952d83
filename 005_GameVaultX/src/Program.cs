/*
 * Starts the Windows Forms app with the result of GvxAuth.Load handed to MainForm; Entry holds one
 * library item's settings, all strings defaulting to empty.
 */
namespace GameVaultX;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(GvxAuth.Load()));
    }
}

internal sealed class Entry
{
    public bool Elevate;
    public string Name = "", Path = "", WorkDir = "", Args = "";
    public string GameProcess = "", WaitProcess = "", AlsoLaunch = "", Image = "", Note = "";
    public string Badge = "", Menu = "";
}
