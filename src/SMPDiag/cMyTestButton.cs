/*
 * A Windows Forms button that keeps the diagnostic it was constructed with and hands it back
 * through getTest.
 */
using System.Windows.Forms;

namespace SMPDiag
{
    class cMyTestButton: Button
    {
        private cAutoDiagnostic test = null;

        public cMyTestButton(cAutoDiagnostic test)
        {
            this.test = test;
        }

        internal cAutoDiagnostic getTest()
        {
            return test;
        }

    }
}
