/*
 * Keeps one colour per skeleton kind in a dictionary seeded with defaults, which LoadConfig then
 * overwrites from the file. Picking a kind pushes its colour into the wheel and the brightness
 * slider. Wheel changes write back into the dictionary and the preview, and a wheel commit or a
 * slider move rewrites the whole file from the dictionary. The _showing flag keeps the slider
 * update made while displaying a kind from counting as an edit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GameVaultXControl
{
    // Main window: edits the ESP colour of each skeleton kind in CMZESP.config at Program.DefaultPath.
    // The file is plain key=value text, one colour a line as R,G,B; the keys are CMZESP's SkeletonKind
    // names and the defaults match the mod's.
    internal class ControlForm : Form
    {
        /// <summary>
        /// Kinds fixes both the combo order and the line order Save writes. ShowKind and Save index
        /// _colors directly, so every name here needs a key there.
        /// </summary>
        private static readonly string[] Kinds = { "Humanoid", "Quadruped" };
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color> {
            { "Humanoid", Color.FromArgb(255, 64, 64) }, { "Quadruped", Color.FromArgb(64, 255, 64) } };

        private readonly ComboBox _kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 12, Top = 12, Width = 200 };
        private readonly ColorWheel _wheel = new ColorWheel { Left = 12, Top = 44, Width = 200, Height = 200 };
        private readonly TrackBar _bright = new TrackBar { Left = 12, Top = 252, Width = 200, Maximum = 100, TickStyle = TickStyle.None };
        private readonly Panel _preview = new Panel { Left = 12, Top = 296, Width = 48, Height = 24 };
        private readonly Label _rgb = new Label { Left = 68, Top = 300, Width = 144, ForeColor = Color.Gainsboro };
        // set while a kind's colour is put into the controls, so the slider's change is no edit
        private bool _showing;

        public ControlForm() {
            Text = "GameVaultX Control";
            ClientSize = new Size(224, 332);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.FromArgb(28, 33, 38);
            Controls.AddRange(new Control[] { _kind, _wheel, _bright, _preview, _rgb });
            // Runs before the handlers are attached and before SelectedIndex is set, so the first
            // displayed colour is already the loaded one.
            LoadConfig();
            _kind.Items.AddRange(Kinds);
            _kind.SelectedIndexChanged += delegate { ShowKind(); };
            _wheel.WheelChanged += delegate { Apply(); };
            _wheel.WheelCommitted += delegate { Save(); };
            // Turns the slider's 0 to 100 into a scale factor, e.g. 50 becomes 0.5, then stores,
            // previews and saves the result.
            _bright.ValueChanged += delegate { if (_showing) return; _wheel.ScaleValue(_bright.Value / 100f); Apply(); Save(); };
            // Setting the index raises SelectedIndexChanged, and that event makes the first
            // ShowKind call.
            _kind.SelectedIndex = 0;
        }

        private void ShowKind() {
            Color c = _colors[(string)_kind.SelectedItem];
            _showing = true;
            _wheel.FromRgb(c.R, c.G, c.B);
            // Mirrors the wheel's value as a percentage, e.g. 0.75 becomes 75.
            _bright.Value = (int)Math.Round(_wheel.Value * 100f);
            _showing = false;
            ShowPreview(c);
        }

        private void Apply() {
            // Only the in-memory colour and the preview change here. The file is written on commit
            // or on a slider move.
            _colors[(string)_kind.SelectedItem] = _wheel.CurrentScaled;
            ShowPreview(_wheel.CurrentScaled);
        }

        private void ShowPreview(Color c) {
            _preview.BackColor = c;
            _rgb.Text = c.R + "," + c.G + "," + c.B;
        }

        // A missing file keeps the defaults; it is written at the first commit.
        private void LoadConfig() {
            try {
                if (!File.Exists(Program.DefaultPath)) return;
                foreach (string line in File.ReadAllLines(Program.DefaultPath)) {
                    if (line.Trim().Length == 0) continue;
                    // A line must split into exactly two parts, so a second '=' rejects it. For
                    // example, "Humanoid=255,64,64" gives r=255, g=64, b=64.
                    string[] kv = line.Split('=');
                    string[] rgb = kv.Length == 2 ? kv[1].Split(',') : new string[0];
                    byte r, g, b;
                    // Unknown keys, a wrong component count, or values outside 0 to 255 such as
                    // 300 are logged and leave that kind's colour unchanged.
                    if (rgb.Length == 3 && _colors.ContainsKey(kv[0].Trim()) && byte.TryParse(rgb[0], out r)
                        && byte.TryParse(rgb[1], out g) && byte.TryParse(rgb[2], out b))
                        _colors[kv[0].Trim()] = Color.FromArgb(r, g, b);
                    else Program.DebugLog("bad config line: " + line);
                }
            } catch (Exception ex) { Program.DebugLog("config load failed: " + ex.Message); }
        }

        private void Save() {
            var lines = new List<string>();
            // Writes one "Kind=R,G,B" line per kind. If the write fails, the colours stay in
            // memory and are written again at the next save.
            foreach (string k in Kinds) { Color c = _colors[k]; lines.Add(k + "=" + c.R + "," + c.G + "," + c.B); }
            try { File.WriteAllLines(Program.DefaultPath, lines); }
            catch (Exception ex) { Program.DebugLog("config save failed: " + ex.Message); }
        }
    }
} // namespace GameVaultXControl
