using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace QuanoDor.Controls
{
	/// <summary>
	/// The border drawn around a PopupBox.
	/// </summary>
	public enum PopupBoxBorderStyle
	{
		/// <summary>No border.</summary>
		NoBorder,
		/// <summary>A single-line border.</summary>
		FixedSingle,
		/// <summary>A three-dimensional border.</summary>
		Fixed3D
	}

	/// <summary>
	/// A text box with a drop-down button. The button, or Alt+Down in the text box, raises
	/// DropDown and then lists the Items under the box. Picking an item changes SelectedIndex
	/// only; the text is left for the owner to set.
	/// </summary>
	public class PopupBox : UserControl
	{
		#region Members
		private const int ButtonWidth = 16;
		private const int DefaultMaxDropDownItems = 8;
		// Created by field initializers, before the base constructor can call the overridden
		// properties that read them.
		private TextBox textBox = new TextBox();
		private DropDownButton dropDownButton = new DropDownButton();
		private ListBox listBox = new ListBox();
		private Form dropDownForm = new Form();
		private int maxDropDownItems = DefaultMaxDropDownItems;
		private PopupBoxBorderStyle borderStyle = PopupBoxBorderStyle.NoBorder;
		/// <summary>
		/// True while the text box's validation is being raised as this control's own.
		/// </summary>
		private bool forwardingValidation;
		/// <summary>
		/// The area the mouse may move in after a left press before a drag starts; empty when no
		/// drag can start.
		/// </summary>
		private Rectangle dragBox = Rectangle.Empty;
		#endregion

		#region Events
		/// <summary>
		/// Raised when the list is asked for, before it is shown.
		/// </summary>
		public event EventHandler DropDown;

		/// <summary>
		/// Raised when SelectedIndex changes.
		/// </summary>
		public event EventHandler SelectedIndexChanged;

		/// <summary>
		/// Raised when the user drags the text with the left mouse button.
		/// </summary>
		public event ItemDragEventHandler ItemDrag;
		#endregion

		#region Constructors
		/// <summary>
		/// Creates an empty PopupBox.
		/// </summary>
		public PopupBox()
		{
			textBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
			textBox.Dock = DockStyle.Fill;
			textBox.KeyPress += new KeyPressEventHandler(textBox_KeyPress);
			textBox.KeyDown += new KeyEventHandler(textBox_KeyDown);
			textBox.KeyUp += new KeyEventHandler(textBox_KeyUp);
			textBox.TextChanged += new EventHandler(textBox_TextChanged);
			textBox.Validating += new CancelEventHandler(textBox_Validating);
			textBox.Validated += new EventHandler(textBox_Validated);
			textBox.MouseDown += new MouseEventHandler(textBox_MouseDown);
			textBox.MouseUp += new MouseEventHandler(textBox_MouseUp);
			textBox.MouseMove += new MouseEventHandler(textBox_MouseMove);
			textBox.MouseEnter += new EventHandler(textBox_MouseEnter);
			textBox.MouseLeave += new EventHandler(textBox_MouseLeave);
			textBox.MouseHover += new EventHandler(textBox_MouseHover);

			dropDownButton.Dock = DockStyle.Right;
			dropDownButton.Width = ButtonWidth;
			dropDownButton.BackColor = SystemColors.Control;
			dropDownButton.Click += new EventHandler(dropDownButton_Click);

			// The text box is added first so the button docks at the right before it fills the rest.
			Controls.Add(textBox);
			Controls.Add(dropDownButton);

			listBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			listBox.IntegralHeight = false;
			listBox.Dock = DockStyle.Fill;
			listBox.SelectedIndexChanged += new EventHandler(listBox_SelectedIndexChanged);
			listBox.Click += new EventHandler(listBox_Click);
			listBox.KeyDown += new KeyEventHandler(listBox_KeyDown);

			dropDownForm.FormBorderStyle = FormBorderStyle.None;
			dropDownForm.ShowInTaskbar = false;
			dropDownForm.StartPosition = FormStartPosition.Manual;
			dropDownForm.Controls.Add(listBox);
			dropDownForm.Deactivate += new EventHandler(dropDownForm_Deactivate);
		}
		#endregion

		#region List properties
		/// <summary>
		/// The items shown in the drop-down list.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ListBox.ObjectCollection Items
		{
			get { return listBox.Items; }
		}

		/// <summary>
		/// The index of the selected item, or -1.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int SelectedIndex
		{
			get { return listBox.SelectedIndex; }
			set { listBox.SelectedIndex = value; }
		}

		/// <summary>
		/// The selected item, or null.
		/// </summary>
		[Browsable(false)]
		public object SelectedItem
		{
			get { return listBox.SelectedItem; }
		}

		/// <summary>
		/// The most rows the drop-down list shows before it scrolls.
		/// </summary>
		[DefaultValue(DefaultMaxDropDownItems), Category("Behavior")]
		public int MaxDropDownItems
		{
			get { return maxDropDownItems; }
			set { maxDropDownItems = value; }
		}
		#endregion

		#region Text box properties
		/// <summary>
		/// The text in the box.
		/// </summary>
		public override string Text
		{
			get { return textBox.Text; }
			set { textBox.Text = value; }
		}

		/// <summary>
		/// True when the text cannot be edited.
		/// </summary>
		[DefaultValue(false), Category("Behavior")]
		public bool ReadOnly
		{
			get { return textBox.ReadOnly; }
			set { textBox.ReadOnly = value; }
		}

		/// <summary>
		/// The selected text.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string SelectedText
		{
			get { return textBox.SelectedText; }
			set { textBox.SelectedText = value; }
		}

		/// <summary>
		/// The start of the selected text.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int SelectionStart
		{
			get { return textBox.SelectionStart; }
			set { textBox.SelectionStart = value; }
		}

		/// <summary>
		/// The length of the selected text.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int SelectionLength
		{
			get { return textBox.SelectionLength; }
			set { textBox.SelectionLength = value; }
		}

		/// <summary>
		/// True when the selection is hidden while the box does not have the focus.
		/// </summary>
		[DefaultValue(true), Category("Behavior")]
		public bool HideSelection
		{
			get { return textBox.HideSelection; }
			set { textBox.HideSelection = value; }
		}

		/// <summary>
		/// The text box's shortcut menu.
		/// </summary>
		public override ContextMenu ContextMenu
		{
			get { return textBox.ContextMenu; }
			set { textBox.ContextMenu = value; }
		}

		/// <summary>
		/// The text box's background colour.
		/// </summary>
		public override Color BackColor
		{
			get { return textBox.BackColor; }
			set { textBox.BackColor = value; }
		}

		/// <summary>
		/// The text box's text colour.
		/// </summary>
		public override Color ForeColor
		{
			get { return textBox.ForeColor; }
			set { textBox.ForeColor = value; }
		}

		/// <summary>
		/// The border drawn around the whole control.
		/// </summary>
		[DefaultValue(PopupBoxBorderStyle.NoBorder), Category("Appearance")]
		public new PopupBoxBorderStyle BorderStyle
		{
			get { return borderStyle; }
			set
			{
				borderStyle = value;
				switch(value)
				{
					case PopupBoxBorderStyle.FixedSingle:
						base.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
						break;
					case PopupBoxBorderStyle.Fixed3D:
						base.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
						break;
					default:
						base.BorderStyle = System.Windows.Forms.BorderStyle.None;
						break;
				}
			}
		}
		#endregion

		#region List methods
		/// <summary>
		/// The index of the first item after startIndex that starts with s, or -1.
		/// </summary>
		public int FindString(string s, int startIndex)
		{
			return listBox.FindString(s, startIndex);
		}

		/// <summary>
		/// The index of the first item that equals s, or -1.
		/// </summary>
		public int FindStringExact(string s)
		{
			return listBox.FindStringExact(s);
		}

		/// <summary>
		/// The index of the first item after startIndex that equals s, or -1.
		/// </summary>
		public int FindStringExact(string s, int startIndex)
		{
			return listBox.FindStringExact(s, startIndex);
		}
		#endregion

		#region Drop-down list
		/// <summary>
		/// Raises DropDown, then shows the list under the box when it has items.
		/// </summary>
		private void ShowDropDown()
		{
			if(DropDown != null)
			{
				DropDown(this, EventArgs.Empty);
			}
			if(listBox.Items.Count == 0 || dropDownForm.Visible)
			{
				return;
			}

			int rows = Math.Min(listBox.Items.Count, maxDropDownItems);
			// The 2 pixels are the list's single-line border.
			dropDownForm.Bounds = new Rectangle(PointToScreen(new Point(0, ClientSize.Height)),
				new Size(Width, rows * listBox.ItemHeight + 2));
			dropDownForm.Show(FindForm());
			listBox.Focus();
		}

		/// <summary>
		/// Hides the list and gives the focus back to the text box.
		/// </summary>
		private void CloseDropDown()
		{
			dropDownForm.Hide();
			textBox.Focus();
		}

		private void dropDownButton_Click(object sender, EventArgs e)
		{
			ShowDropDown();
		}

		private void listBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			if(SelectedIndexChanged != null)
			{
				SelectedIndexChanged(this, e);
			}
		}

		private void listBox_Click(object sender, EventArgs e)
		{
			CloseDropDown();
		}

		private void listBox_KeyDown(object sender, KeyEventArgs e)
		{
			if(e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape)
			{
				e.Handled = true;
				CloseDropDown();
			}
		}

		private void dropDownForm_Deactivate(object sender, EventArgs e)
		{
			dropDownForm.Hide();
		}
		#endregion

		#region Text box events
		private void textBox_KeyPress(object sender, KeyPressEventArgs e)
		{
			OnKeyPress(e);
		}

		private void textBox_KeyDown(object sender, KeyEventArgs e)
		{
			// Marked handled before it is raised, so owners do not also act on Alt+Down.
			if(e.Alt && e.KeyCode == Keys.Down)
			{
				e.Handled = true;
				ShowDropDown();
			}
			OnKeyDown(e);
		}

		private void textBox_KeyUp(object sender, KeyEventArgs e)
		{
			OnKeyUp(e);
		}

		private void textBox_TextChanged(object sender, EventArgs e)
		{
			OnTextChanged(e);
		}

		private void textBox_Validating(object sender, CancelEventArgs e)
		{
			forwardingValidation = true;
			try
			{
				OnValidating(e);
			}
			finally
			{
				forwardingValidation = false;
			}
		}

		private void textBox_Validated(object sender, EventArgs e)
		{
			forwardingValidation = true;
			try
			{
				OnValidated(e);
			}
			finally
			{
				forwardingValidation = false;
			}
		}

		/// <summary>
		/// Raised only for the text box's validation. The control's own validation follows the
		/// text box's when the focus leaves, so it is not raised a second time.
		/// </summary>
		protected override void OnValidating(CancelEventArgs e)
		{
			if(forwardingValidation)
			{
				base.OnValidating(e);
			}
		}

		/// <summary>
		/// Raised only for the text box's validation, like OnValidating.
		/// </summary>
		protected override void OnValidated(EventArgs e)
		{
			if(forwardingValidation)
			{
				base.OnValidated(e);
			}
		}

		private void textBox_MouseDown(object sender, MouseEventArgs e)
		{
			if(e.Button == MouseButtons.Left)
			{
				Size dragSize = SystemInformation.DragSize;
				dragBox = new Rectangle(new Point(e.X - dragSize.Width / 2, e.Y - dragSize.Height / 2), dragSize);
			}
			else
			{
				dragBox = Rectangle.Empty;
			}
			OnMouseDown(e);
		}

		private void textBox_MouseMove(object sender, MouseEventArgs e)
		{
			if(e.Button == MouseButtons.Left && dragBox != Rectangle.Empty && !dragBox.Contains(e.X, e.Y))
			{
				// One drag per press.
				dragBox = Rectangle.Empty;
				if(ItemDrag != null)
				{
					ItemDrag(this, new ItemDragEventArgs(MouseButtons.Left, textBox.Text));
				}
			}
			OnMouseMove(e);
		}

		private void textBox_MouseUp(object sender, MouseEventArgs e)
		{
			dragBox = Rectangle.Empty;
			OnMouseUp(e);
		}

		private void textBox_MouseEnter(object sender, EventArgs e)
		{
			OnMouseEnter(e);
		}

		private void textBox_MouseLeave(object sender, EventArgs e)
		{
			OnMouseLeave(e);
		}

		private void textBox_MouseHover(object sender, EventArgs e)
		{
			OnMouseHover(e);
		}
		#endregion

		#region Disposal
		/// <summary>
		/// Disposes the drop-down list with the control.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				dropDownForm.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Drop-down button
		/// <summary>
		/// A button with a down arrow that never takes the focus, so pressing it does not
		/// validate the text box.
		/// </summary>
		private class DropDownButton : Button
		{
			public DropDownButton()
			{
				SetStyle(ControlStyles.Selectable, false);
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				base.OnPaint(e);
				int x = Width / 2;
				int y = Height / 2;
				Point[] arrow = new Point[] { new Point(x - 3, y - 1), new Point(x + 4, y - 1), new Point(x, y + 3) };
				e.Graphics.FillPolygon(SystemBrushes.ControlText, arrow);
			}
		}
		#endregion
	}
}
