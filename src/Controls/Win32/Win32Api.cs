using System.Windows.Forms;

namespace QuanoDor.Controls.Win32
{
	/// <summary>
	/// Keyboard helpers.
	/// </summary>
	public class Win32Api
	{
		#region Methods
		/// <summary>
		/// Sends one key to the active window and waits for it to be processed.
		/// </summary>
		/// <param name="key">The key to send.</param>
		public static void SendKey(Keys key)
		{
			string text;
			if(key >= Keys.A && key <= Keys.Z)
			{
				text = ((char)('a' + (key - Keys.A))).ToString();
			}
			else if(key >= Keys.D0 && key <= Keys.D9)
			{
				text = ((char)('0' + (key - Keys.D0))).ToString();
			}
			else
			{
				switch(key)
				{
					// Keys.Return has the same value as Keys.Enter.
					case Keys.Enter:
						text = "{ENTER}";
						break;
					case Keys.Escape:
						text = "{ESC}";
						break;
					case Keys.Tab:
						text = "{TAB}";
						break;
					default:
						text = "{" + key.ToString().ToUpper() + "}";
						break;
				}
			}
			SendKeys.SendWait(text);
		}
		#endregion
	}
}
