using System.Windows.Forms;

namespace Custom
{
	/// <summary>
	/// Shows a message box owned by a topmost window, so it stays above the installer's dialogs.
	/// </summary>
	internal static class TopmostMessageBox
	{
		public static DialogResult Show(string text)
		{
			return Show(text, string.Empty);
		}

		public static DialogResult Show(string text, string caption)
		{
			return Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.None);
		}

		public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			using (var owner = new Form { TopMost = true })
			{
				return MessageBox.Show(owner, text, caption, buttons, icon);
			}
		}
	}
}
