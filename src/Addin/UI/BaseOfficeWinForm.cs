using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LanbeLio.OfficeFormula.UI.Windows.Forms
{
    /// <summary>
    /// The base of the add-in's forms.
    /// </summary>
    public class BaseOfficeWinForm : Form
    {
        /// <summary>
        /// True while an add-in form is open.
        /// </summary>
        public static bool CheckActiveForm()
        {
            return Application.OpenForms.OfType<BaseOfficeWinForm>().Any();
        }

        /// <summary>
        /// Shows the form as a dialog, moved by x and y from the middle of the screen.
        /// </summary>
        public DialogResult ShowOfficeDialog(int x, int y)
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(area.Left + (area.Width - Width) / 2 + x, area.Top + Math.Max(0, (area.Height - Height) / 2 + y));
            return ShowDialog();
        }
    }
}
