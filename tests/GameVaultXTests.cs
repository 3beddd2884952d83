/*
 * Tests MainForm, the launcher, against entries.ini files written to temp folders: listing,
 * search, launching a free entry with an extra script, and menu entries that need a license. Menu
 * checks go through GvxAuth to the license server from stubs/LicenseServer, started in-process on
 * a loopback port. The tests drive the UI on the test thread and call LaunchAsync. Pump then runs
 * the WinForms message loop until the returned task completes, so that awaited continuations and
 * timers get to run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GameVaultX;
using Xunit;

[Collection("license")]
public class GameVaultXTests
{
    /// <summary>The license-server stand-in on a free 127.0.0.1 port; url is its API address.</summary>
    internal static HttpListener StandIn(out string url)
    {
        // Continuations posted by awaits on this thread then run only when Pump calls
        // Application.DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Binding port 0 makes the OS pick a free port; the listener is stopped straight away so
        // that HttpListener can take that port.
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        int port = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        // Answer reads only the query string, so the /api/1.2/ path just matches what the clients
        // use.
        url = "http://127.0.0.1:" + port + "/api/1.2/";
        return LicenseServer.Server.Start(port);
    }

    internal static void Pump(Func<bool> done)
    {
        // Events are processed every 10 ms for up to 15 s; the final assert fails the test if the
        // condition is still false.
        for (var sw = Stopwatch.StartNew(); !done() && sw.ElapsedMilliseconds < 15000; Thread.Sleep(10)) Application.DoEvents();
        Assert.True(done());
    }

    static MainForm Launcher(GvxAuth auth, out string dir)
    {
        dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "also.sh"), "#!/bin/sh\ntouch also.done\n");
        // The script gets the execute bit so that it can be started as a program rather than
        // through a shell.
        Process.Start("chmod", "+x " + Path.Combine(dir, "also.sh")).WaitForExit();
        // Paid Menu's Menu=CMZESP is the line that makes the launcher ask for a license; Other is
        // a third entry for the list and search checks.
        File.WriteAllText(Path.Combine(dir, "entries.ini"), $@"# test entries
[Free Game]
Path=/bin/sh
Args=-c ""touch game.done""
WorkDir={dir}
WaitProcess={Process.GetCurrentProcess().ProcessName}
AlsoLaunch={dir}/also.sh
[Paid Menu]
Path=/bin/sh
Args=-c ""touch menu.done""
WorkDir={dir}
Menu=CMZESP
[Other]
Path=/bin/true
");
        var form = new MainForm(auth, Path.Combine(dir, "entries.ini"));
        form.Show();
        return form;
    }

    /// <summary>
    /// Each card control carries its Entry in Tag; Single throws unless exactly one card has the
    /// name.
    /// </summary>
    static Entry Card(MainForm f, string name) => f.Cards.Controls.Cast<Control>().Select(c => (Entry)c.Tag).Single(e => e.Name == name);

    [Fact]
    public void ListsSearchesAndLaunchesAFreeEntryWithAlsoLaunch()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using var form = Launcher(new GvxAuth(), out var dir);
        Assert.Equal(new[] { "Free Game", "Paid Menu", "Other" }, form.Cards.Controls.Cast<Control>().Select(c => ((Entry)c.Tag).Name));
        // Upper-case "GAME" still matches "Free Game" and nothing else, so the search ignores
        // case.
        form.Search.Text = "GAME";
        Assert.Equal(new[] { "Free Game" }, form.Cards.Controls.Cast<Control>().Select(c => ((Entry)c.Tag).Name));
        form.Pick(Card(form, "Free Game"));
        var t = form.LaunchAsync();
        Pump(() => t.IsCompleted);
        Assert.Equal("launched Free Game.", form.Status.Text);
        Pump(() => File.Exists(Path.Combine(dir, "game.done")) && File.Exists(Path.Combine(dir, "also.done")));
    }

    [Fact]
    public void MenuEntryAsksForAKeyWhichTheServerRefuses()
    {
        // The out argument writes the server's address straight into the static GvxAuth.ApiUrl.
        using var server = StandIn(out GvxAuth.ApiUrl);
        using var form = Launcher(new GvxAuth(), out var dir);
        form.Pick(Card(form, "Paid Menu"));
        var seen = new List<string>();
        // The test thread is busy inside Pump while the launch runs, so a timer fired by DoEvents
        // polls every 50 ms for the login form.
        var timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
        timer.Tick += async (_, _) =>
        {
            var login = Application.OpenForms.OfType<LoginForm>().FirstOrDefault();
            if (login == null) return;
            timer.Stop();
            var box = login.Controls.OfType<TextBox>().Single();
            var ok = login.Controls.OfType<Button>().Single();
            // There are three tries: a blank key, which the form rejects itself; a key the server
            // refuses; and the same key after the server is closed, so that the request fails.
            foreach (var key in new[] { " ", "ABCD-1234", "stop" })
            {
                if (key == "stop") server.Close();
                box.Text = key == "stop" ? "ABCD-1234" : key;
                ok.PerformClick();
                // OK stays disabled while a request is pending; the loop waits up to 500 × 20 ms =
                // 10 s for it to come back.
                for (int i = 0; i < 500 && !ok.Enabled; i++) await Task.Delay(20);
                // The message label is found by its position in the form's controls.
                seen.Add(login.Controls[4].Text);
            }
            login.Close();
        };
        var t = form.LaunchAsync();
        Pump(() => t.IsCompleted);
        timer.Dispose();
        Assert.Equal("paste your key first.", seen[0]);
        Assert.Equal("license key not valid for GameVault X", seen[1]);
        Assert.StartsWith("license server unreachable", seen[2]);
        Assert.Equal("CMZESP needs a license key.", form.Status.Text);
        Assert.False(File.Exists(Path.Combine(dir, "menu.done")));
    }

    [Fact]
    public void SignedInMenuEntryStaysClosedWhenMenuCheckRefuses()
    {
        using var server = StandIn(out GvxAuth.ApiUrl);
        // The preset session skips the login, so the launcher goes straight to menucheck; the
        // server's refusal message becomes the status text.
        using var form = Launcher(new GvxAuth { SessionId = "s1" }, out var dir);
        form.Pick(Card(form, "Paid Menu"));
        var t = form.LaunchAsync();
        Pump(() => t.IsCompleted);
        Assert.Equal("no session 's1': sign in again to use CMZESP", form.Status.Text);
        Assert.False(File.Exists(Path.Combine(dir, "menu.done")));
    }
}
