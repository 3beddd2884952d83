/*
 * A launcher window. Reload reads the entries file into _all, and Fill rebuilds the cards that
 * match the search box. Pick sets _sel and refills the detail pane. A two-second timer polls
 * processes for the running ring and the selected entry's state. PLAY runs LaunchAsync on _sel,
 * which, for entries with a menu, gets sign-in and a menu check from GvxAuth, optionally waits for
 * a process, and then starts the entry's programs.
 */
using System.Diagnostics;
using System.Reflection;

namespace GameVaultX;

/// <summary>Launcher window: the entries of the entries file as cards, a search box, and PLAY for the picked one.</summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Cover resolves image names against the folder of whichever entries file is in use.
    /// </summary>
    public static readonly string DefaultEntries = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "entries.ini");

    private static readonly Color Bg = Color.FromArgb(11, 10, 20), PanelBg = Color.FromArgb(18, 16, 32), Card = Color.FromArgb(24, 21, 40),
        Dim = Color.FromArgb(154, 147, 184), Fg = Color.FromArgb(243, 240, 255), Accent = Color.FromArgb(167, 139, 250);

    private readonly GvxAuth _auth;
    private readonly string _file;
    private List<Entry> _all = new();
    private Entry? _sel;

    internal readonly TextBox Search;
    internal readonly FlowLayoutPanel Cards;
    internal readonly Label Status;
    private readonly Label _name, _badge, _note, _state, _lic;
    private readonly GradientBtn _play;
    private readonly Bar _bar;
    private readonly RingBar _ring;
    private readonly StatBox _count;

    public MainForm(GvxAuth auth, string? entriesFile = null)
    {
        _auth = auth;
        _file = entriesFile ?? DefaultEntries;
        Text = "GameVault X";
        ClientSize = new Size(860, 520);
        BackColor = Bg;
        ForeColor = Fg;
        Font = new Font("Segoe UI", 9.5f);
        StartPosition = FormStartPosition.CenterScreen;

        var side = new RoundPanel { Location = new Point(12, 12), Size = new Size(180, 496), BackColor = PanelBg };
        var library = new NavBtn(UiGlyph.Grid, "Library") { Location = new Point(10, 56), Size = new Size(160, 40), Selected = true };
        var license = new NavBtn(UiGlyph.Shield, "License") { Location = new Point(10, 100), Size = new Size(160, 40) };
        // Refreshes the sidebar licence label after the dialog closes, whether or not sign-in
        // succeeded.
        license.Click += (_, _) => { using (var f = new LoginForm(_auth)) f.ShowDialog(this); ShowLicence(); };
        _lic = new Label { Location = new Point(16, 148), Size = new Size(150, 20), ForeColor = Dim };
        _count = new StatBox { Location = new Point(16, 330), Size = new Size(150, 44), Caption = "entries" };
        _ring = new RingBar { Location = new Point(16, 384), Size = new Size(90, 90) };
        side.Controls.AddRange(new Control[] { new Label { Text = "GAMEVAULT X", Font = new Font("Segoe UI", 12, FontStyle.Bold), ForeColor = Accent, Location = new Point(16, 16), AutoSize = true },
            library, license, _lic, _count, _ring, new Label { Text = "running", ForeColor = Dim, Location = new Point(110, 420), AutoSize = true } });

        var searchHost = new RoundPanel { Location = new Point(204, 12), Size = new Size(548, 40), BackColor = PanelBg, Radius = 12 };
        Search = new TextBox { Location = new Point(42, 11), Width = 490, BorderStyle = BorderStyle.None, BackColor = PanelBg, ForeColor = Fg };
        Search.TextChanged += (_, _) => Fill();
        searchHost.Controls.Add(Search);
        Ui.PlaceSearchGlyph(searchHost);
        var reload = new IconBtn(UiGlyph.Bolt, "Reload entries") { Location = new Point(760, 12), Size = new Size(40, 40) };
        reload.Click += (_, _) => Reload();
        var quit = new IconBtn(UiGlyph.Power, "Quit") { Location = new Point(808, 12), Size = new Size(40, 40) };
        quit.Click += (_, _) => Close();

        Cards = new FlowLayoutPanel { Location = new Point(204, 64), Size = new Size(404, 444), AutoScroll = true, BackColor = Bg };

        var detail = new RoundPanel { Location = new Point(620, 64), Size = new Size(228, 444), BackColor = PanelBg };
        _name = new Label { Location = new Point(16, 16), Size = new Size(196, 26), Font = new Font("Segoe UI", 12, FontStyle.Bold), Text = "pick an entry" };
        _badge = new Label { Location = new Point(16, 46), Size = new Size(196, 20), ForeColor = Accent };
        _state = new Label { Location = new Point(16, 70), Size = new Size(196, 20), ForeColor = Dim };
        _note = new Label { Location = new Point(16, 96), Size = new Size(196, 170), ForeColor = Dim };
        _bar = new Bar { Location = new Point(16, 290), Size = new Size(196, 8), Value = 0 };
        _play = new GradientBtn("PLAY", UiGlyph.Play) { Location = new Point(16, 310), Size = new Size(196, 48) };
        _play.Click += async (_, _) => await LaunchAsync();
        Status = new Label { Location = new Point(16, 366), Size = new Size(196, 64), ForeColor = Color.FromArgb(200, 195, 230) };
        detail.Controls.AddRange(new Control[] { _name, _badge, _state, _note, _bar, _play, Status });

        Controls.AddRange(new Control[] { side, searchHost, reload, quit, Cards, detail });
        // Every 2000 ms ShowRunning re-counts processes. The timer is disposed when the form
        // closes.
        var timer = new System.Windows.Forms.Timer { Interval = 2000, Enabled = true };
        timer.Tick += (_, _) => ShowRunning();
        FormClosed += (_, _) => timer.Dispose();
        // Called last so that every control it fills already exists.
        Reload();
    }

    /// <summary>Entries file: a [Name] line starts an entry, then Field=value lines (Entry's fields); # or ; start comments.</summary>
    internal static List<Entry> ReadEntries(string file)
    {
        var list = new List<Entry>();
        foreach (var raw in File.ReadAllLines(file))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
            // "[ My Game ]" starts a new entry named "My Game". Later field lines apply to the
            // last entry started.
            if (line[0] == '[' && line.EndsWith("]")) { list.Add(new Entry { Name = line.Substring(1, line.Length - 2).Trim() }); continue; }
            int eq = line.IndexOf('=');
            // A field line needs text before its '=' and an entry already started. Lines before
            // the first section, or lines naming no public instance field of Entry, are skipped.
            // The field lookup ignores case, and a repeated field keeps its last value.
            var f = eq > 0 && list.Count > 0 ? typeof(Entry).GetField(line.Substring(0, eq).Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) : null;
            if (f == null) continue;
            var v = line.Substring(eq + 1).Trim();
            // Bool fields become true only for "1" or "true" in any case. Every other field
            // receives the trimmed text as it is.
            f.SetValue(list[list.Count - 1], f.FieldType == typeof(bool) ? v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) : v);
        }
        return list;
    }

    private void Reload()
    {
        var found = File.Exists(_file);
        // A missing file leaves an empty list and shows the path in Status.
        _all = found ? ReadEntries(_file) : new List<Entry>();
        Fill();
        Say(found ? "" : "no entries file: " + _file);
        ShowLicence();
    }

    /// <summary>Cards for the entries whose name holds the search text.</summary>
    private void Fill()
    {
        var q = Search.Text.Trim();
        var old = Cards.Controls.Cast<Control>().ToList();
        Cards.Controls.Clear();
        // The old cards are detached first and then disposed with their cover image. Controls[0]
        // is the PictureBox because Fill adds it first.
        foreach (var c in old) { (c.Controls[0] as PictureBox)?.Image?.Dispose(); c.Dispose(); }
        // An empty search matches every entry, because IndexOf of an empty string returns 0.
        foreach (var e in _all.Where(x => x.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
        {
            var card = new RoundPanel { Size = new Size(186, 132), BackColor = Card, Radius = 12, Tag = e, Margin = new Padding(0, 0, 8, 8), Cursor = Cursors.Hand };
            var pic = new PictureBox { Location = new Point(6, 6), Size = new Size(174, 78), Image = Cover(e) };
            card.Controls.AddRange(new Control[] { pic,
                new Label { Text = e.Name, Location = new Point(10, 88), Size = new Size(170, 20), Font = new Font("Segoe UI", 10, FontStyle.Bold) },
                new Label { Text = e.Badge, Location = new Point(10, 108), Size = new Size(170, 18), ForeColor = Accent } });
            // Handlers also go on the child controls, because a click on a child is not raised on
            // the card panel.
            foreach (Control c in card.Controls) c.Click += (_, _) => Pick(e);
            card.Click += (_, _) => Pick(e);
            Cards.Controls.Add(card);
        }
        _count.Value = Cards.Controls.Count.ToString();
        _count.Invalidate();
        // Keeps the selection only while its card, matched by Tag reference, is still shown.
        // Otherwise Pick(null) clears the detail pane.
        Pick(_sel != null && Cards.Controls.Cast<Control>().Any(c => c.Tag == _sel) ? _sel : null);
    }

    private Image? Cover(Entry e)
    {
        // An empty Image field gives no cover. A file that fails to load or scale also yields
        // null.
        if (e.Image == "") return null;
        try
        {
            // The source image is disposed on return, so only the bitmap from Ui.Cover is kept.
            using var src = Image.FromFile(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_file))!, e.Image));
            return Ui.Cover(src, 174, 78);
        }
        catch { return null; }
    }

    internal void Pick(Entry? e)
    {
        _sel = e;
        // Highlights only the card whose Tag is the picked entry. Picking null clears every
        // border.
        foreach (RoundPanel c in Cards.Controls) { c.BorderCol = c.Tag == e ? Accent : Color.Transparent; c.Invalidate(); }
        _name.Text = e?.Name ?? "pick an entry";
        _badge.Text = e?.Badge ?? "";
        _note.Text = e == null ? "" : e.Note + (e.Menu != "" ? "\nlicensed menu: " + e.Menu : "");
        Say("");
        Step(0);
        ShowRunning();
    }

    private static bool Running(string name) => name != "" && Process.GetProcessesByName(name).Length > 0;

    private void ShowRunning()
    {
        var games = _all.Where(e => e.GameProcess != "").ToList();
        int run = games.Count(e => Running(e.GameProcess));
        // The fraction of entries with a GameProcess that are running, e.g. 1 of 4 gives 0.25.
        // With no such entries it is 0.
        _ring.Value = games.Count == 0 ? 0 : run / (float)games.Count;
        _ring.CenterText = run.ToString();
        _ring.Invalidate();
        _state.Text = _sel == null || _sel.GameProcess == "" ? "" : _sel.GameProcess + (Running(_sel.GameProcess) ? ": running" : ": not running");
    }

    private void ShowLicence() => _lic.Text = _auth.Authed ? "license: signed in" : "license: not signed in";

    private void Say(string s) => Status.Text = s;

    private void Step(float v) { _bar.Value = v; _bar.Invalidate(); }

    /// <summary>Menu entries need the license server's yes; then wait for WaitProcess, start Path and AlsoLaunch.</summary>
    internal async Task LaunchAsync()
    {
        var e = _sel;
        if (e == null) { Say("pick an entry first."); return; }
        // PLAY stays disabled until the finally block re-enables it, on every path, including the
        // early returns.
        _play.Enabled = false;
        try
        {
            if (e.Menu != "")
            {
                if (!_auth.Authed)
                {
                    using (var f = new LoginForm(_auth))
                        if (f.ShowDialog(this) != DialogResult.OK) { ShowLicence(); Say(e.Menu + " needs a license key."); return; }
                    ShowLicence();
                }
                Say("checking license for " + e.Menu + "...");
                var (ok, msg) = await _auth.MenuCheckAsync(e.Menu);
                // A failed check shows the server's message, and nothing is started.
                if (!ok) { Say(msg); return; }
            }
            Step(0.33f);
            if (e.WaitProcess != "")
            {
                Say("waiting for " + e.WaitProcess + "...");
                for (int i = 0; !Running(e.WaitProcess); i++)
                {
                    // Polls every 500 ms. After 240 failed checks, about 120 seconds, it gives up.
                    if (i == 240) { Say(e.WaitProcess + " did not start."); return; }
                    await Task.Delay(500);
                }
            }
            Step(0.66f);
            // Path starts with Args and AlsoLaunch starts with no arguments, both in the entry's
            // WorkDir. An exception from either start lands in the catch below.
            Start(e, e.Path, e.Args);
            if (e.AlsoLaunch != "") Start(e, e.AlsoLaunch, "");
            Step(1);
            Say("launched " + e.Name + ".");
        }
        catch (Exception ex) { Say("could not start " + e.Name + ": " + ex.Message); }
        finally { _play.Enabled = true; }
    }

    /// <summary>
    /// With Elevate set, the shell runs the file with the "runas" verb. The Process object is
    /// disposed at once, which leaves the started program running.
    /// </summary>
    private static void Start(Entry e, string file, string args) =>
        Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = e.WorkDir, UseShellExecute = e.Elevate, Verb = e.Elevate ? "runas" : "" })?.Dispose();
}
