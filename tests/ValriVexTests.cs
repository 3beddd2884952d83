using System.Linq;
using System.Windows.Forms;
using ValriVex.Core;
using ValriVex.UI;
using Xunit;

[Collection("license")]
public class ValriVexTests
{
    [Fact]
    public void LoginStaysOpenOnEmptyRefusedAndUnreachable()
    {
        using var server = GameVaultXTests.StandIn(out var url);
        using var form = new LoginForm(new AuthConfig { ApiUrl = url }, "SAVED-1");
        form.Show();
        var box = form.Controls.OfType<TextBox>().Single();
        var auth = form.Controls.OfType<Button>().First();
        var status = form.Controls[4];
        Assert.Equal("SAVED-1", box.Text);
        box.Text = "  ";
        auth.PerformClick();
        Assert.Equal("Please paste your license key.", status.Text);
        box.Text = "KEY-1";
        auth.PerformClick();
        GameVaultXTests.Pump(() => box.Enabled);
        Assert.Equal("license key not valid for GameVault X", status.Text);
        server.Close();
        auth.PerformClick();
        GameVaultXTests.Pump(() => box.Enabled);
        Assert.StartsWith("license server unreachable", status.Text);
        Assert.True(form.Visible);
        Assert.Equal(DialogResult.None, form.DialogResult);
    }
}
