/*
 * Runs SwatToolsForm as the application's main window after enabling visual styles.
 */
using System;
using System.Windows.Forms;

namespace SMPDiag
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // An exception that escapes the message loop is shown only as its message text in a
            // box, and then Main returns.
            try
            {
                Application.Run(new SwatToolsForm());
            }
            catch (Exception ex)
             {
                MessageBox.Show(ex.Message);
             }
        }
    }
}
