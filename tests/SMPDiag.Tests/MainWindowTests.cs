/*
 * Builds the main window to check what its constructor loads, drives its command keys through
 * ProcessCmdKey, and saves database settings through the dialog. It then reads back the static
 * connection string and flags that the checks use.
 */
using System.Data.SqlClient;
using System.Windows.Forms;
using Xunit;

namespace SMPDiag.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void MainWindowIsBuiltWithItsResources()
        {
            // The form is never shown here, so the title, background image and icon must already
            // be set by construction alone.
            SwatToolsForm form = new SwatToolsForm();
            Assert.Equal(SwatToolsForm.getTitle(), form.Text);
            Assert.NotNull(form.BackgroundImage);
            Assert.NotNull(form.Icon);
            Assert.NotNull(Properties.Resources.StatusModified);
            form.Dispose();
        }

        [Fact]
        public void F1OpensTheAboutBoxWithTheTitleAndF2TheSettingsDialog()
        {
            SwatToolsForm form = Helpers.OpenMainWindow();
            Message message = new Message();
            // ShownModally closes the About box as soon as it is visible, so the modal call
            // returns and the title label can be read afterwards.
            AboutBox about = Helpers.ShownModally<AboutBox>(() => Helpers.Call(form, "ProcessCmdKey", message, Keys.F1));
            Assert.Equal(SwatToolsForm.getTitle(), about.titleLabel.Text);
            Helpers.ShownModally<DatabaseSettings>(() => Helpers.Call(form, "ProcessCmdKey", message, Keys.F2));
            Helpers.CloseMainWindow(form);
        }

        [Fact]
        public void SavedSettingsGiveTheConnectionStringThatTheChecksUse()
        {
            // SaveSettings fills in the user name smpdiag and the password secret; savePassword is
            // left false on this call.
            Helpers.SaveSettings("SMPSQL01", "Symantec_CMDB", true);
            SqlConnectionStringBuilder sql = new SqlConnectionStringBuilder(DatabaseSettings.getFullConnectionString());
            Assert.Equal("SMPSQL01", sql.DataSource);
            Assert.Equal("Symantec_CMDB", sql.InitialCatalog);
            Assert.False(sql.IntegratedSecurity);
            Assert.Equal("smpdiag", sql.UserID);
            Assert.Equal("secret", sql.Password);
            Assert.Equal(string.Empty, Properties.Settings.Default.password); // not saved unless asked
            Assert.True(DatabaseSettings.isDatabaseSelected());

            // Set to true beforehand so the assertion after the next save shows that saving a
            // different server clears it.
            DatabaseSettings.checkedIfParent = true;
            Helpers.SaveSettings("SMPSQL02", "Symantec_CMDB", false, true);
            SqlConnectionStringBuilder windows = new SqlConnectionStringBuilder(DatabaseSettings.getFullConnectionString());
            Assert.Equal("SMPSQL02", windows.DataSource);
            Assert.True(windows.IntegratedSecurity);
            Assert.Equal(string.Empty, windows.UserID);
            Assert.Equal("secret", Properties.Settings.Default.password);
            Assert.False(DatabaseSettings.checkedIfParent); // another database is checked again for parent status

            // A server name of a single space counts as no server; below, an empty database name
            // likewise counts as no database.
            Helpers.SaveSettings(" ", "Symantec_CMDB", false);
            Assert.False(DatabaseSettings.isDatabaseSelected());
            Helpers.SaveSettings("SMPSQL01", "", false);
            Assert.False(DatabaseSettings.isDatabaseSelected());
        }
    }
}
