/*
 * Drives the connection dialog as a user would: Save fills its text boxes and password checkbox by
 * control name and clicks OK, and a fresh dialog shown afterwards must load the same values back
 * from DbConnection.config.
 */
using System.IO;
using System.Windows.Forms;
using DbCommon;
using Xunit;

public class ConnectionDialogTests
{
    static T Find<T>(Form form, string name) where T : Control
    {
        // Searches nested containers too; indexing the first match throws if no control has that
        // name.
        return (T)form.Controls.Find(name, true)[0];
    }

    static void Save(string server, string db, string user, string pwd, bool blank)
    {
        using (var dialog = new ConnectionStringGenerater())
        {
            dialog.Show();
            Find<TextBox>(dialog, "txtServerName").Text = server;
            Find<TextBox>(dialog, "txtDBName").Text = db;
            Find<TextBox>(dialog, "txtUserName").Text = user;
            Find<TextBox>(dialog, "txtPWD").Text = pwd;
            Find<CheckBox>(dialog, "chkBlankPWD").Checked = blank;
            Find<Button>(dialog, "btnOK").PerformClick();
        }
    }

    [Fact]
    public void OkSavesSettingsThatLoadGivesBack()
    {
        Db.WriteConfig("old", "old", "old", "old");
        Save("srv,1433", "sales", "sa", "secret", false);
        // The saved file must not hold the password in plain text, yet the next dialog shows it
        // decrypted.
        Assert.DoesNotContain("secret", File.ReadAllText("DbConnection.config"));
        using (var dialog = new ConnectionStringGenerater())
        {
            dialog.Show();
            Assert.Equal("srv,1433", Find<TextBox>(dialog, "txtServerName").Text);
            Assert.Equal("sales", Find<TextBox>(dialog, "txtDBName").Text);
            Assert.Equal("sa", Find<TextBox>(dialog, "txtUserName").Text);
            Assert.Equal("secret", Find<TextBox>(dialog, "txtPWD").Text);
            Assert.False(Find<CheckBox>(dialog, "chkBlankPWD").Checked);
        }
        Save("srv", "sales", "sa", "", true);
        using (var dialog = new ConnectionStringGenerater())
        {
            dialog.Show();
            Assert.True(Find<CheckBox>(dialog, "chkBlankPWD").Checked);
            // With the blank-password box saved as checked, the password box comes back disabled.
            Assert.False(Find<TextBox>(dialog, "txtPWD").Enabled);
        }
    }
}
