/*
 * Drives the ColorWheel on ControlForm with mouse events, with Program.DefaultPath pointed at a
 * temp file. It checks that the committed colour is written to that file and that a new form reads
 * it back.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GameVaultXControl;
using Xunit;

public class GameVaultXControlTests
{
    /// <summary>
    /// OnMouseDown and OnMouseUp are protected, so reflection calls them with a left-button event
    /// at x,y in the wheel's own coordinates.
    /// </summary>
    static void Mouse(Control c, string on, int x, int y) =>
        typeof(Control).GetMethod(on, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });

    [Fact]
    public void CommittedColourIsWrittenAndShownOnNextStart()
    {
        Program.DefaultPath = Path.GetTempFileName();
        // Only the unique name is kept; removing the file makes the first form start with no
        // config.
        File.Delete(Program.DefaultPath);
        using (var form = new ControlForm())
        {
            form.Show();
            var wheel = form.Controls.OfType<ColorWheel>().Single();
            Assert.Equal(new[] { 255, 64, 64 }, new[] { wheel.R, wheel.G, wheel.B }); // missing file: Humanoid's default
            Mouse(wheel, "OnMouseDown", 100, 197); // straight below the centre, on the rim: hue 90
            Mouse(wheel, "OnMouseUp", 100, 197);
        }
        // By the end of the using block the file holds the picked Humanoid colour, while Quadruped
        // keeps its default 64,255,64.
        Assert.Equal(new[] { "Humanoid=128,255,0", "Quadruped=64,255,64" }, File.ReadAllLines(Program.DefaultPath));
        using (var form = new ControlForm())
        {
            var wheel = form.Controls.OfType<ColorWheel>().Single();
            Assert.Equal(new[] { 128, 255, 0 }, new[] { wheel.R, wheel.G, wheel.B });
        }
        File.Delete(Program.DefaultPath);
    }
}
