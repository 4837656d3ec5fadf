using Sony.Vegas;
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using QuanoDor.Controls;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace QuanoDor.SoltaDor
{	
	/// <summary>
	/// A control that allows selection of Vegas's units for displaying
	/// a Vegas timecode.
	/// </summary>
	public class TimecodePicker : UserControl
	{
		/// <summary>
		/// Owns only designer-added components; the popup box is disposed through the Controls
		/// collection.
		/// </summary>
		private System.ComponentModel.Container components = null;
        private PopupBox popupBox;
        private bool allowNegativeValue;
        private Label scrubLabel;
        /// <summary>
        /// Stays null until the constructor runs with VegasInfo.Vegas set. After that it is never
        /// null, because the Timecode setter turns null into zero.
        /// </summary>
        private Timecode timecode;
        private RulerFormat selectedRulerFormat;
        private EventHandler timecodeChanged;
        private EventHandler textChanged;
        private EventHandler selectedIndexChanged;
        private System.Windows.Forms.ItemDragEventHandler itemDrag;
        /// <summary>
        /// Last pointer X on the scrub label, in the label's own client coordinates. Each MouseMove
        /// measures its step from here.
        /// </summary>
        private int initialX;
        /// <summary>
        /// Holds the scrub label while the control is disabled, so it can be reattached when the
        /// control is enabled again.
        /// </summary>
        private Label disabledLabel;

		/// <summary>
		/// Create a new TimecodePicker control.
		/// </summary>
		public TimecodePicker()
		{
            components = null;
            allowNegativeValue = false;
            timecode = null;

            initialX = 0;
			//
			// Required for Windows.Forms Class Composition Designer support
			//
			InitializeComponent();
            // The format list is only filled when a VegasInfo has been created with the running
            // editor. Otherwise, as in the designer, the list stays empty and timecode stays null,
            // so members that format or step the time need VegasInfo first.
            if (VegasInfo.Vegas != null)
            {
                // The picker opens in the same units as the project's ruler.
                selectedRulerFormat = VegasInfo.Vegas.Project.Ruler.Format;
                timecode = new VegasTimecode();
                popupBox.Items.Clear();
                // Items are the enum member names. popupBox_SelectedIndexChanged maps an item back
                // with Enum.Parse, so the entries must keep these exact names.
                popupBox.Items.AddRange(Enum.GetNames(typeof(RulerFormat)));
                // this is not a valid value to use as a ruler format...
                popupBox.Items.RemoveAt(popupBox.FindStringExact(RulerFormat.Ruler_Format_UNKNOWN.ToString()));
                // Must come after timecode is assigned. Any SelectedIndexChanged raised by this
                // assignment formats this.timecode through SelectedRulerFormat.
                popupBox.SelectedIndex = popupBox.FindStringExact(selectedRulerFormat.ToString());
                // The drop-down is tall enough to show every format without scrolling.
                popupBox.MaxDropDownItems = popupBox.Items.Count;
            }
		}

        #region Design Time Designated Properties

        /// <summary>
        /// Border style of the control.
        /// </summary>
        [DefaultValue(PopupBoxBorderStyle.NoBorder)]
        [Description("The border style for the control."), 
        Category("Appearance")]
        public PopupBoxBorderStyle BorderStyle
        {
            get { return this.popupBox.BorderStyle; }

            set
            {
                this.popupBox.BorderStyle = value;
            }
        }

        /// <summary>
        /// If true, allow the timecode to have negative values.
        /// The default value is false, meaning the control will keep timecode greater than zero.
        /// </summary>
        /// <value>true if timecode can be less than 0.0; false if the timecode will be forced to equal or greater than 0.0.</value>
        [DefaultValue(false)]
        [Description("If true, allow the timecode to have negative values.")]
        [Category("Behaviour")]
        public bool AllowNegativeValue
        {
            get { return this.allowNegativeValue; }

            set { this.allowNegativeValue = value; }
        }

        /// <summary>
        /// Gets/sets the read-only setting of this instance.
        /// </summary>
        /// <value>True if the timecode is read-only (not editable), false otherwise.</value>
        [DefaultValue(false)]
        [Description("True if the timecode is editable.")]
        [RefreshProperties(RefreshProperties.All)]
        [Category("Behavior")]
        public virtual bool ReadOnly
        {
            get { return this.popupBox.ReadOnly; }
            set
            {
                this.popupBox.ReadOnly=value;
                // Only the cursor is reset. Any scrub handlers stay attached, and each one checks
                // ReadOnly before acting.
                if (value && this.scrubLabel != null)
                {
                    this.scrubLabel.Cursor = Cursors.Default;
                }
            }
        }        

        /// <summary>
        /// Accesses to a scrub label control.
        /// Select and drag the scrub label slider to adjust the timecode.
        /// </summary>
        [DefaultValue(null),
        Description("A Windows Forms Label to use for a scrub control. The time code will be adjusted when the user scrubs the label with the mouse."),
        Category("Behaviour")]
        public Label ScrubLabel
        {
            get { return scrubLabel; }
            set
            {
                // Detach from the previous label first so it stops scrubbing this control.
                // Assigning the same label again does not subscribe its handlers twice.
                if (scrubLabel != null)
                {
                    scrubLabel.MouseMove -= new MouseEventHandler(ScrubLabelMouseMove);
                    scrubLabel.MouseDown -= new MouseEventHandler(ScrubLabelMouseDown);
                    scrubLabel.Cursor = Cursors.Default;
                }
                scrubLabel = value;
                // Handlers are attached only if the control is not ReadOnly at the moment the
                // label is assigned.
                if (scrubLabel != null && !this.ReadOnly)
                {
                    scrubLabel.MouseMove += new MouseEventHandler(ScrubLabelMouseMove);
                    scrubLabel.MouseDown += new MouseEventHandler(ScrubLabelMouseDown);
                    scrubLabel.Cursor = Cursors.SizeWE;
                }

            }
        }

        /// <summary>
        /// The timecode to be displayed.  In valid Vegas timecode format.
        /// </summary>
        public override string Text
        {
            get { return popupBox.Text; }

            set
            {
                // In the designer the text is stored as typed, so no Vegas types are touched.
                if (this.DesignMode)
                {
                    this.popupBox.Text = value;
                    return;
                }
                // With a known format the text is parsed and goes through the Timecode setter,
                // which clamps it, reformats the display and raises TimecodeChanged. Parse
                // failures are not caught here.
                if (this.selectedRulerFormat != RulerFormat.Ruler_Format_UNKNOWN)
                {
                    Timecode = Timecode.FromString(value, this.selectedRulerFormat);
                }
                else
                {
                    this.popupBox.Text = value;
                }
            }
        }

        #endregion
        
        #region Programmer Accessed Control Properties
        
        /// <summary>
        /// The timecode to be displayed (Vegas.Timecode).
        /// </summary>
        [Browsable(false)]
        public Timecode Timecode
        {
            get { return this.timecode; }
            set
            {
                if (this.DesignMode)
                {
                    return;
                }
                // Null becomes zero so later members can read timecode without a null check.
                if (value != null)
                {
                    timecode = value;
                }
                else
                {
                    timecode = new Sony.Vegas.Timecode(0);
                }

                // With AllowNegativeValue false, any value at or below zero is stored as frame 0.
                // For example, stepping down 10 from frame 3 gives -7, which is stored as 0.
                if (!this.allowNegativeValue && this.timecode <= new Sony.Vegas.Timecode(0))
                {
                    this.timecode.FrameCount = 0;
                }
                // With an unknown format the displayed text is left alone, but TimecodeChanged
                // still fires.
                if (this.selectedRulerFormat != RulerFormat.Ruler_Format_UNKNOWN)
                {
                    this.popupBox.Text = this.timecode.ToString(this.selectedRulerFormat);
                }
                // Fires on every assignment, including one with an unchanged value.
                OnTimecodeChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// The timecode format used for display (Vegas.RulerFormat)
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
        Browsable(false)]
        public RulerFormat SelectedRulerFormat
        {
            get { return this.selectedRulerFormat; }

            set
            {
                // Ignored in the designer, like the Timecode setter.
                if (this.DesignMode)
                {
                    return;
                }
                
                // Storing Ruler_Format_UNKNOWN leaves the text and the list selection unchanged.
                // Typed text is then neither parsed on drop-down nor validated.
                this.selectedRulerFormat = value;
                if (this.selectedRulerFormat != RulerFormat.Ruler_Format_UNKNOWN)
                {
                    // Redraws the current time in the new units. This needs timecode to be
                    // non-null, which holds once the constructor has run with Vegas available.
                    this.popupBox.Text = this.timecode.ToString(this.selectedRulerFormat);
                    this.popupBox.SelectedIndex = this.popupBox.FindStringExact(value.ToString());
                }
            }
        }

        #region PopupBox accessors
        /// <summary>
        /// Method of accessing the PopupBox.SelectedIndex property
        /// </summary>
        [Browsable(false),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual int SelectedIndex
        {
            get { return this.popupBox.SelectedIndex; }

            set { popupBox.SelectedIndex = value; }
        }

        /// <summary>
        /// Method of accessing the PopupBox.SelectedItem property
        /// </summary>
        [Browsable(false),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public object SelectedItem
        {
            get { return popupBox.SelectedItem; }
        }

        /// <summary>
        /// Method of accessing the PopupBox.Items
        /// </summary>
        [Browsable(false),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public System.Windows.Forms.ListBox.ObjectCollection Items
        {
            get { return popupBox.Items; }
        }

        /// <summary>
        /// Method of accessing the PopupBox.ContextMenu
        /// </summary>
        public override ContextMenu ContextMenu
        {
            get { return popupBox.ContextMenu; }
            set { popupBox.ContextMenu = value; }
        }

        /// <summary>
        /// Method of accessing the PopupBox.BackColor
        /// </summary>
        public override Color BackColor
        {
            get { return base.BackColor; }
            set
            {
                base.BackColor = value;
                popupBox.BackColor = value;
            }
        }

        /// <summary>
        /// Method of accessing the PopupBox.ForeColor
        /// </summary>
        public override Color ForeColor
        {
            get { return base.ForeColor; }
            set
            {
                base.ForeColor = value;
                popupBox.ForeColor = value;
            }
        }

        /// <summary>
        /// Method of accessing the PopupBox.SelectedText
        /// </summary>
        [Browsable(false),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual string SelectedText
        {
            get { return popupBox.SelectedText; }
            set { popupBox.SelectedText = value; }
        }

        /// <summary>
        /// Method of accessing the PopupBox.SelectionLength
        /// </summary>
        [Browsable(false),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual int SelectionLength
        {
            get { return popupBox.SelectionLength; }
            set { popupBox.SelectionLength = value; }
        }

        /// <summary>
        /// Method of accessing the PopupBox.SelectionStart
        /// </summary>
        [Browsable(false),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual int SelectionStart
        {
            get { return popupBox.SelectionStart; }
            set { popupBox.SelectionStart = value; }
        }

        /// <summary>
        /// Method of accessing the PopupBox.HideSelection
        /// </summary>
        [DefaultValue(true),
        Description("Gets or sets a value indicating whether the selected text in the text box control remains highlighted when the control loses focus."),
        Category("Behavior")]
        public virtual bool HideSelection
        {
            get { return popupBox.HideSelection; }
            set
            {
                popupBox.HideSelection = value;
            }
        }
        #endregion

        #endregion

        #region Disposal

        /// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
                if (this.components != null)
                {
                    this.components.Dispose();
                }
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Designer Generated Code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.popupBox = new QuanoDor.Controls.PopupBox();
            this.SuspendLayout();
            // 
            // popupBox
            // 
            this.popupBox.BackColor = System.Drawing.SystemColors.Window;
            this.popupBox.Location = new System.Drawing.Point(0, 0);
            this.popupBox.MaxDropDownItems = 16;
            this.popupBox.Name = "popupBox";
            this.popupBox.Size = new System.Drawing.Size(100, 20);
            this.popupBox.TabIndex = 0;
            this.popupBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.popupBox_KeyPress);
            this.popupBox.DropDown += new System.EventHandler(this.popupBox_DropDown);
            this.popupBox.Validating += new System.ComponentModel.CancelEventHandler(this.popupBox_Validating);
            this.popupBox.TextChanged += new System.EventHandler(this.popupBox_TextChanged);
            this.popupBox.MouseUp += new System.Windows.Forms.MouseEventHandler(this.popupBox_MouseUp);
            this.popupBox.MouseEnter += new System.EventHandler(this.popupBox_MouseEnter);
            this.popupBox.MouseHover += new System.EventHandler(this.popupBox_MouseHover);
            this.popupBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.popupBox_KeyUp);
            this.popupBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.popupBox_KeyDown);
            this.popupBox.Validated += new System.EventHandler(this.popupBox_Validated);
            this.popupBox.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.popupBox_ItemDrag);
            this.popupBox.MouseMove += new System.Windows.Forms.MouseEventHandler(this.popupBox_MouseMove);
            this.popupBox.MouseLeave += new System.EventHandler(this.popupBox_MouseLeave);
            this.popupBox.MouseDown += new System.Windows.Forms.MouseEventHandler(this.popupBox_MouseDown);
            this.popupBox.SelectedIndexChanged += new System.EventHandler(this.popupBox_SelectedIndexChanged);
            // 
            // TimecodePicker
            // 
            this.Controls.Add(this.popupBox);
            this.Name = "TimecodePicker";
            this.Size = new System.Drawing.Size(100, 20);
            this.ResumeLayout(false);
		}
		#endregion

        /// <summary>
        /// Same as PopupBox.FindStringExact
        /// </summary>
        /// <param name="s">The list item to search for.</param>
        /// <returns>The zero-based index of the first occurrence of value if it is found; otherwise, -1.</returns>
        public virtual int FindStringExact(string s)
        {
            return FindStringExact(s, 0);
        }

        /// <summary>
        /// Same as PopupBox.FindStringExact
        /// </summary>
        /// <param name="s">The list item to search for.</param>
        /// <param name="startIndex">The zero-based index of the item before the first item to be searched. Set to -1 to search from the beginning of the control.</param>
        /// <returns>The zero-based index of the first occurrence of value if it is found; otherwise, -1.</returns>
        public virtual int FindStringExact(string s, int startIndex)
        {
            return popupBox.FindStringExact(s, startIndex);
        }

        /// <summary>
        /// Same as PopupBox.FindString
        /// </summary>
        /// <param name="s">The list item to search for.</param>
        /// <returns>The zero-based index of the first occurrence of value if it is found; otherwise, -1.</returns>
        public virtual int FindString(string s)
        {
            return FindString(s, 0);
        }

        /// <summary>
        /// Same as PopupBox.FindString
        /// </summary>
        /// <param name="s">The list item to search for.</param>
        /// <param name="startIndex">The zero-based index of the item before the first item to be searched. Set to -1 to search from the beginning of the control.</param>        
        /// <returns>The zero-based index of the first occurrence of value if it is found; otherwise, -1.</returns>
        public virtual int FindString(string s, int startIndex)
        {
            return popupBox.FindString(s, startIndex);
        }

        /// <summary>
        /// Raises the <see cref="Control.Resize"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the 
        /// event data.</param>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize (e);
            // The inner box always fills the picker, so the box is sized by resizing the picker.
            popupBox.Width = Width;
            popupBox.Height = Height;
        }

        /// <summary>
        /// Handle PopupBox DropDown - validate text as a Vegas time.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void popupBox_DropDown(object sender, EventArgs e)
        {
            // With no usable format there is nothing to parse against.
            if (this.selectedRulerFormat == RulerFormat.Ruler_Format_UNKNOWN)
            {
                return;
            }

            // Commits typed text before the list opens. A parse error is swallowed: the previous
            // timecode stays, and the typed text stays on screen.
            try
            {
                Timecode = Timecode.FromString(popupBox.Text, this.SelectedRulerFormat);
            }
            catch (Exception)
            {
            }
        }

        #region Events

        /// <summary>
        /// Fires whenever the value of timecode property changes, including a change that
        /// was requested in the display filed.
        /// </summary>
        /// <value>An EventHandler to be called.</value>
        [Category("Property Changed"),
        Description("Occurs when the Timecode property changes")]
        public event EventHandler TimecodeChanged
        {
            // Add and remove lock on this instance. Raising the event reads the field without
            // taking the lock.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.timecodeChanged = (EventHandler)Delegate.Combine(this.timecodeChanged, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.timecodeChanged = (EventHandler)Delegate.Remove(this.timecodeChanged, value);
            }
        }

        /// <summary>
        /// Called when the Timecode property changes.
        /// </summary>
        /// <param name="e">An EventArgs event.</param>
        protected virtual void OnTimecodeChanged(EventArgs e)
        {
            if (this.timecodeChanged != null)
            {
                this.timecodeChanged(this, e);
            }
        }

        /// <summary>
        /// Fires whenever the Text property changes, including a change
        /// that was requested in the display filed.
        /// </summary>
        /// <value>An EventHandler to be called.</value>
        [Category("Property Changed"),
        Description("Occurs when the Text property changes"),
        Browsable(true)]
        new public event EventHandler TextChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.textChanged = (EventHandler)Delegate.Combine(this.textChanged, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.textChanged = (EventHandler)Delegate.Remove(this.textChanged, value);
            }
        }

        /// <summary>
        /// Called when the Text property changes.
        /// </summary>
        /// <param name="e">An EventArgs event.</param>
        override protected void OnTextChanged(EventArgs e)
        {
            // base.OnTextChanged is not called, so only handlers added through this class's
            // TextChanged run.
            if (this.textChanged != null)
            {
                this.textChanged(this, e);
            }
        }

        /// <summary>
        /// Process PopupBox TextChanged event.
        /// </summary>
        private void popupBox_TextChanged(object sender, EventArgs e)
        {
            this.OnTextChanged(e);
        }

        /// <summary>
        /// Fires whenever the SelectedIndex property changes.
        /// </summary>
        [Category("Property Changed"),
        Description("Occurs when the SelectedIndex property changes")]
        public event EventHandler SelectedIndexChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.selectedIndexChanged = (EventHandler)Delegate.Combine(this.selectedIndexChanged, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.selectedIndexChanged = (EventHandler)Delegate.Remove(this.selectedIndexChanged, value);
            }
        }

        /// <summary>
        /// Called when the SelectedIndex property changes.
        /// </summary>
        /// <param name="e">An EventArgs event.</param>
        protected virtual void OnSelectedIndexChanged(EventArgs e)
        {
            if (this.selectedIndexChanged != null)
            {
                this.selectedIndexChanged(this, e);
            }
        }
        /// <summary>
        /// Set the timecode display format.
        /// </summary>
        /// <param name="sender">The origiation of the event.</param>
        /// <param name="e">An EventArgs event.</param>
        private void popupBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // Maps the list item name back to the enum. A null SelectedItem (no selection) or
                // a name that is not in the enum ends in the catch.
                this.SelectedRulerFormat = (RulerFormat)Enum.Parse(typeof(RulerFormat), popupBox.SelectedItem.ToString());
            }
            catch (Exception)
            {
                // Failed to map this name to an enum
                this.selectedRulerFormat = RulerFormat.Ruler_Format_UNKNOWN;
            }
            
            // Raised after the format has been applied, including when the mapping failed.
            OnSelectedIndexChanged(EventArgs.Empty);
        }

        /// <summary>
        /// Similar to PopupBox.KeyPress event handler but
        /// only allows valid timecode characters for the current ruler format.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void popupBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // always allow backspace
            string validChars = "\b";

            // Audio samples are a plain count, so only digits are allowed. '-' is in neither set,
            // so a negative time cannot be typed even when AllowNegativeValue is true.
            switch (this.selectedRulerFormat)
            {
                case RulerFormat.Audio_Samples:
                    validChars = validChars + "0123456789";
                    break;
                default:
                    validChars = validChars + "0123456789:;.,+";
                    break;
            }

            if (validChars.IndexOf(e.KeyChar) >= 0)
            {
                // Only allow one decimal point.
                if ((e.KeyChar == '.') & ( this.popupBox.SelectedText.IndexOf('.') < 0) & (this.Text.IndexOf('.') >= 0))
                {
                    e.Handled = true;
                    return;
                }             
            }
            else
            {
                // supress invalid characters.
                e.Handled = true;
            }
            // Forwarded even for suppressed keys, so outer KeyPress handlers see e.Handled already
            // set to true.
            this.OnKeyPress(e);
        }

        /// <summary>
        /// PopupBox KeyUp handling
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void popupBox_KeyUp(object sender, KeyEventArgs e)
        {
            this.OnKeyUp(e);
        }        
        #endregion

        /// <summary>
        /// Handles the validating event for the popupBox.
        /// </summary>
        /// <param name="sender">The origiation of the event.</param>
        /// <param name="e">A validating event.</param>
        private void popupBox_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // This shouldn't happen but if we failed in OnSelectedChanged to set selectedRulerFormat,
            // don't let the user edit.
            if (this.selectedRulerFormat == RulerFormat.Ruler_Format_UNKNOWN)
            {
                return;
            }

            // Honour a cancel already set by an earlier handler.
            if (e.Cancel)
            {
                return;
            }

            try
            {
                // An unparsable entry cancels validation, so focus stays in the box until the text
                // parses.
                VegasTimecode newTimecode = new VegasTimecode(Timecode.FromString(popupBox.Text, this.SelectedRulerFormat));
                // Assigning only when != reports a difference avoids raising TimecodeChanged each
                // time focus just leaves the box.
                if (newTimecode != this.timecode)
                {
                    Timecode = newTimecode;
                }
            }
            catch (Exception)
            {
                e.Cancel = true;
            }

            // Outer Validating handlers run after the internal parse and see its Cancel result.
            this.OnValidating(e);            
        }

        /// <summary>
        /// Process up a PopupBox Validated event.
        /// </summary>
        /// <param name="sender">The origiation of the event.</param>
        /// <param name="e">A validated event.</param>
        private void popupBox_Validated(object sender, EventArgs e)
        {
            // Raises this control's own Validated event for outer handlers.
            base.OnValidated(e);            
        }

        /// <summary>
        /// Fires whenever an item is selected for drag and drop operations.
        /// </summary>
        [Category("Action"),
        Description("Occurs when a item drag has started. The user should do the DoDragDrop in this event.")]

        public event ItemDragEventHandler ItemDrag
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.itemDrag = (ItemDragEventHandler)Delegate.Combine(this.itemDrag, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.itemDrag = (ItemDragEventHandler)Delegate.Remove(this.itemDrag, value);
            }
        }

        /// <summary>
        /// Handle PopupBox ItemDrag events.
        /// </summary>
        private void popupBox_ItemDrag(object sender, ItemDragEventArgs e)
        {
            if (this.itemDrag != null)
            {
                this.itemDrag(this, e);
            }
        }

        /// <summary>
        /// Handle PopupBox MouseDown events.
        /// </summary>
        private void popupBox_MouseDown(object sender, MouseEventArgs e)
        {
            this.OnMouseDown (e);
        }

        /// <summary>
        /// Handle PopupBox MouseEnter events.
        /// </summary>
        private void popupBox_MouseEnter(object sender, EventArgs e)
        {
            this.OnMouseEnter (e);
        }

        /// <summary>
        /// Handle PopupBox MouseHover events.
        /// </summary>
        private void popupBox_MouseHover(object sender, EventArgs e)
        {
            this.OnMouseHover (e);
        }

        /// <summary>
        /// Handle PopupBox MouseLeave events.
        /// </summary>
        private void popupBox_MouseLeave(object sender, EventArgs e)
        {
            this.OnMouseLeave (e);
        }

        /// <summary>
        /// Handle PopupBox MouseMove events.
        /// </summary>
        private void popupBox_MouseMove(object sender, MouseEventArgs e)
        {
            this.OnMouseMove (e);
        }

        /// <summary>
        /// Handle PopupBox MouseUp events.
        /// </summary>
        private void popupBox_MouseUp(object sender, MouseEventArgs e)
        {
            this.OnMouseUp (e);
        }

        /// <summary>
        /// Handle up and down arrows to advance time text.
        /// </summary>
        private void popupBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Up and Down step by 1 frame, by 10 with Shift, or by about one second with Control.
            // Shift wins when both are held. The step is always counted in frames, whatever units
            // are displayed.
            if (!e.Handled)
            {
                if (!ReadOnly)
                {
                    if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
                    {
                        // Marked handled before forwarding, so outer KeyDown handlers see the key
                        // as consumed.
                        e.Handled = true;
                        int advanceValue = 1;
                        if (e.KeyCode == Keys.Down)
                        {
                            advanceValue = -1;
                        }

                        // shift by 10 frames
                        if (e.Shift)
                        {
                            advanceValue = 10 * advanceValue;
                        }
                        else if (e.Control)
                        {
                            // shift by 1 second
                            int framesPerSecond = System.Convert.ToInt32(Math.Round(VegasInfo.Vegas.Project.Video.FrameRate));
                            advanceValue = framesPerSecond * advanceValue;
                        }
                        // A new Timecode goes through the setter, so clamping and TimecodeChanged
                        // apply. It can only go below zero when AllowNegativeValue is true.
                        Timecode newTimecode = new Timecode();
                        newTimecode.FrameCount = this.timecode.FrameCount + advanceValue;
                        this.Timecode = newTimecode;
                    }
                }
            }
            // Forwarded even when Up or Down was consumed above.
            this.OnKeyDown(e);
        }

        /// <summary>
        /// Handle up a MouseDown for a scrub event.
        /// </summary>
        private void ScrubLabelMouseDown(object sender, MouseEventArgs e)
        {
            if (this.ReadOnly)
            {
                return;
            }

            // Records the press position; the first drag step is measured from here.
            this.initialX = e.X;
            if (!this.Focused)
            {
                this.Focus();
            }
        }

        /// <summary>
        /// Handle up a MouseMove for a scrub event.
        /// </summary>
        private void ScrubLabelMouseMove(object sender, MouseEventArgs e)
        {
            if (this.ReadOnly)
            {
                return;
            }

            if (e.Button == MouseButtons.Left)
            {
                // One frame per pixel moved since the last MouseMove, and two with Control alone
                // held. Control+Shift does not equal Keys.Control, so it gives one. For example, 5
                // px to the right is +5 frames, or +10 with Control.
                int offset = e.X - this.initialX;
                offset = (Control.ModifierKeys == Keys.Control) ? offset * 2 : offset;
                Timecode newTimecode = new Timecode();
                newTimecode.FrameCount = this.timecode.FrameCount + offset;
                this.Timecode = newTimecode;
            }
            // Updated even when no button is down, so a later drag measures from the latest
            // pointer position rather than from an old press.
            this.initialX = e.X;            
        }

        /// <summary>
        /// Handle disabled event.
        /// </summary>
        override protected void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // While disabled, the scrub label is detached and parked in disabledLabel, and
            // ScrubLabel reads null. Enabling reattaches the parked label.
            if (this.scrubLabel != null || this.disabledLabel != null)
            {
                if (!this.Enabled)
                {
                    this.disabledLabel = this.scrubLabel;
                    this.ScrubLabel = null;
                }
                else
                {
                    if (this.disabledLabel != null)
                    {
                        this.ScrubLabel = this.disabledLabel;
                        this.disabledLabel = null;
                    }
                }
            }
        }
    }
}
