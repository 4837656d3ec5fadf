using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuanoDor.Controls.Win32
{
	/// <summary>
	/// The window change a DetectPopupWindow reports.
	/// </summary>
	public enum WindowEvent
	{
		/// <summary>A window was opened.</summary>
		Created,
		/// <summary>A window became visible.</summary>
		ShowWindow
	}

	/// <summary>
	/// Handles DetectPopupWindow.WindowChange.
	/// </summary>
	public delegate void WindowChangeEventHandler(object sender, WindowChangeEventArgs e);

	/// <summary>
	/// Describes the window that changed.
	/// </summary>
	public class WindowChangeEventArgs : EventArgs
	{
		#region Members
		private string title;
		private WindowEvent type;
		private bool isDialog;
		#endregion

		#region Constructors
		public WindowChangeEventArgs(string title, WindowEvent type, bool isDialog)
		{
			this.title = title;
			this.type = type;
			this.isDialog = isDialog;
		}
		#endregion

		#region Properties
		/// <summary>
		/// The window title.
		/// </summary>
		public string Title
		{
			get { return title; }
		}

		/// <summary>
		/// What happened to the window.
		/// </summary>
		public WindowEvent Type
		{
			get { return type; }
		}

		/// <summary>
		/// True when the window is shown as a modal dialog.
		/// </summary>
		public bool IsDialog
		{
			get { return isDialog; }
		}
		#endregion
	}

	/// <summary>
	/// Watches this process's open forms for windows whose title starts with a prefix. The forms
	/// are polled on a timer while watching, so events arrive on the UI thread, also while a modal
	/// dialog runs its own message loop.
	/// </summary>
	public class DetectPopupWindow
	{
		#region Members
		private const int PollInterval = 100;
		private string titlePrefix;
		private WindowEvent windowEvent;
		private Timer timer;
		/// <summary>
		/// The forms open at the previous tick, each with whether it was visible then.
		/// </summary>
		private Dictionary<Form, bool> knownForms = new Dictionary<Form, bool>();
		#endregion

		#region Events
		/// <summary>
		/// Raised for each matching window that is created or shown while watching.
		/// </summary>
		public event WindowChangeEventHandler WindowChange;
		#endregion

		#region Constructors
		/// <summary>
		/// Creates a watcher; call StartWatching to start it.
		/// </summary>
		/// <param name="titlePrefix">Only windows whose title starts with this are reported.</param>
		/// <param name="windowEvent">The change to report.</param>
		public DetectPopupWindow(string titlePrefix, WindowEvent windowEvent)
		{
			this.titlePrefix = titlePrefix;
			this.windowEvent = windowEvent;
			timer = new Timer();
			timer.Interval = PollInterval;
			timer.Tick += new EventHandler(timer_Tick);
		}
		#endregion

		#region Methods
		/// <summary>
		/// Starts watching. Forms already open now are not reported as created, and forms already
		/// visible now are not reported as shown.
		/// </summary>
		public void StartWatching()
		{
			knownForms = OpenForms();
			timer.Start();
		}

		/// <summary>
		/// Stops watching.
		/// </summary>
		public void StopWatching()
		{
			timer.Stop();
		}

		/// <summary>
		/// The open forms and whether each is visible.
		/// </summary>
		private static Dictionary<Form, bool> OpenForms()
		{
			Dictionary<Form, bool> forms = new Dictionary<Form, bool>();
			foreach(Form form in Application.OpenForms)
			{
				forms[form] = form.Visible;
			}
			return forms;
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			Dictionary<Form, bool> currentForms = OpenForms();
			List<Form> changedForms = new List<Form>();
			foreach(KeyValuePair<Form, bool> entry in currentForms)
			{
				if(!entry.Key.Text.StartsWith(titlePrefix))
				{
					continue;
				}
				bool wasVisible;
				bool known = knownForms.TryGetValue(entry.Key, out wasVisible);
				if(windowEvent == WindowEvent.Created && !known)
				{
					changedForms.Add(entry.Key);
				}
				else if(windowEvent == WindowEvent.ShowWindow && entry.Value && !(known && wasVisible))
				{
					changedForms.Add(entry.Key);
				}
			}
			// Stored before raising, so a tick run from inside a handler does not report the same
			// forms again.
			knownForms = currentForms;

			foreach(Form form in changedForms)
			{
				// A handler may stop the watch; nothing more is reported after that.
				if(!timer.Enabled)
				{
					break;
				}
				if(WindowChange != null)
				{
					WindowChange(this, new WindowChangeEventArgs(form.Text, windowEvent, form.Modal));
				}
			}
		}
		#endregion
	}
}
