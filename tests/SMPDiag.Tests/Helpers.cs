using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SqlServerStandIn;
using Xunit;

// The program keeps its settings, its chosen database and its log text in static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SMPDiag.Tests
{
    static class Helpers
    {
        // Starts the SQL Server stand-in in this process on a free loopback port, answering from
        // the data, and points SMP Diag at it through the settings dialog.
        internal static TdsServer StartStandIn(string data)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, data);
            // Port 0 lets the system choose a free port. Port is read only after Start, so the
            // saved settings name the port that is actually listening.
            TdsServer server = new TdsServer(file, 0);
            server.Start();
            // "address,port" is how SQL Server writes a data source with a port. true selects SQL
            // authentication with the dialog's fixed user and password.
            SaveSettings("127.0.0.1," + server.Port, "Symantec_CMDB", true);
            return server;
        }

        // Fills the database settings dialog as a user would and presses OK.
        internal static void SaveSettings(string server, string database, bool sqlAuthentication, bool savePassword = false)
        {
            using (DatabaseSettings dialog = new DatabaseSettings())
            {
                // Show raises Load before the boxes are filled, so whatever the dialog fills in on
                // loading is replaced by these values, not the other way round.
                dialog.Show();
                dialog.serverNameTextBox.Text = server;
                dialog.databaseTextBox.Text = database;
                dialog.SQLAuthenticationCheckBox.Checked = sqlAuthentication;
                dialog.userNameTextBox.Text = "smpdiag";
                dialog.passwordTextBox.Text = "secret";
                dialog.savePasswordCheckBox.Checked = savePassword;
                dialog.okButton.PerformClick();
            }
        }

        // The main window, shown and activated as the window manager activates it.
        internal static SwatToolsForm OpenMainWindow()
        {
            SwatToolsForm form = new SwatToolsForm();
            form.Show();
            Call(form, "SwatToolsForm_Activated", form, EventArgs.Empty);
            return form;
        }

        internal static void CloseMainWindow(SwatToolsForm form)
        {
            Set(form, "testExported", true); // no "Save the test results?" question
            form.Close();
            form.Dispose();
        }

        internal static void Set(object target, string field, object value)
        {
            // Only non-public instance fields declared on the runtime type are found. Any other
            // name gives null and a NullReferenceException here.
            target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        internal static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        internal static object Call(object target, string method, params object[] arguments)
        {
            // An overloaded name throws AmbiguousMatchException, and an exception thrown inside
            // the method arrives wrapped in TargetInvocationException.
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, arguments);
        }

        // Runs open, which shows a dialog of type T modally; the dialog is closed once it shows and is returned.
        // Forms that were already shown before open are passed over.
        internal static T ShownModally<T>(Action open) where T : Form
        {
            T shown = null;
            // Forms already visible, such as the main window, are left out so that a search for
            // plain Form or a nested call does not catch them.
            List<Form> before = Application.OpenForms.Cast<Form>().Where(form => form.Visible).ToList();
            // A Windows Forms timer ticks on this thread, including inside the modal loop that
            // open starts, so it has to be started before open blocks.
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        if (form is T && form.Visible && !before.Contains(form))
                        {
                            // Stopped first so that no later tick closes a second form.
                            timer.Stop();
                            shown = (T)form;
                            // Closing ends the modal loop and lets open return.
                            form.Close();
                            return;
                        }
                    }
                };
                timer.Start();
                open();
            }
            // If open returned without showing a T, shown is still null and the test fails here.
            Assert.NotNull(shown);
            return shown;
        }
    }
}
