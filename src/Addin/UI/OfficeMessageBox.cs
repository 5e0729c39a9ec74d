/*
 * Shows an information message with a single OK button and returns the user's result.
 */
using System.Windows.Forms;

namespace LanbeLio.OfficeFormula.UI.Windows.Forms
{
    public static class OfficeMessageBox
    {
        public static DialogResult Show(string text, string caption)
        {
            return MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
