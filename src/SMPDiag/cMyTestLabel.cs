/*
 * A Windows Forms label that holds the diagnostic test passed to its constructor and hands it back
 * through getTest.
 */
using System.Windows.Forms;

namespace SMPDiag
{
    class cMyTestLabel : Label
    {
        private cAutoDiagnostic test = null;
        internal cMyTestLabel(cAutoDiagnostic test)
            : base()
        {
            this.test = test;
        }
        internal cAutoDiagnostic getTest()
        {
            return test;
        }
    }
}
