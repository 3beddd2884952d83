/*
 * Starts the control app as a single instance, chooses the config file path, then runs
 * ControlForm. Any exception escaping startup or the form is written to a log in the temp folder.
 */
using System;
using System.Windows.Forms;

namespace GameVaultXControl
{
    static class Program
    {
        public static string DefaultPath;

        [STAThread]
        static void Main(string[] args)
        {
            try {
            bool created;
            // created is false when another process already owns the named mutex. Run sits inside
            // the using block, so the mutex is held until the form's message loop ends.
            using (var mtx = new System.Threading.Mutex(true, "GameVaultXControl_Single", out created)) {
            if (!created) { MessageBox.Show("GameVaultX Control is already running.", "GameVaultX", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Runs before the form is built, so DefaultPath is already set when ControlForm is
            // constructed.
            ResolvePath();
            Application.Run(new ControlForm());
            } } catch (Exception ex) { DebugLog("FATAL: " + ex); }
        }

        static void ResolvePath()
        {
            const string staticPath =
                @"C:\Program Files (x86)\Steam\steamapps\common" +
                @"\CastleMiner Z\!Mods\CMZESP.config";

            string workingDirPath = System.IO.Path.Combine(
                System.Environment.CurrentDirectory, "CMZESP.config");

            // Order of choice: the existing file under the Steam mod folder, then an existing file
            // in the working directory, then the Steam path if its mod folder exists, and
            // otherwise the working directory.
            if (System.IO.File.Exists(staticPath)) DefaultPath = staticPath;
            else if (System.IO.File.Exists(workingDirPath)) DefaultPath = workingDirPath;
            else if (System.IO.Directory.Exists(
                @"C:\Program Files (x86)\Steam\steamapps\common" +
                @"\CastleMiner Z\!Mods")) DefaultPath = staticPath;
            else DefaultPath = workingDirPath;

            DebugLog("config target: " + DefaultPath);
        }

        public static void DebugLog(string msg)
        {
            // Every logging failure is swallowed, so DebugLog never throws.
            try { System.IO.File.AppendAllText(
                      System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gvx_control.log"),
                      System.DateTime.Now.ToString("HH:mm:ss") + " " + msg + "\r\n");
            } catch { }
        }
    }
} // namespace GameVaultXControl
