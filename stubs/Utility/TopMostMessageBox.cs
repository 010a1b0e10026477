// Replacement of Utility.TopMostMessageBox from Millewin's helper library: a Windows Forms message box shown
// over every other window.
using System.Drawing;
using System.Windows.Forms;

namespace Utility
{
    public static class TopMostMessageBox
    {
        public static DialogResult Show(string text, string caption)
        {
            return Show(text, caption, MessageBoxButtons.OK);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons)
        {
            return Show(text, caption, buttons, MessageBoxIcon.None);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (Form topMostOwner = new Form())
            {
                topMostOwner.TopMost = true;
                topMostOwner.ShowInTaskbar = false;
                topMostOwner.StartPosition = FormStartPosition.Manual;
                topMostOwner.Location = new Point(-10000, -10000);
                topMostOwner.Size = new Size(1, 1);
                topMostOwner.Show();
                return MessageBox.Show(topMostOwner, text, caption, buttons, icon);
            }
        }
    }
}
