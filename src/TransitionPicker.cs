using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using QuanoDor.Controls;
using QuanoDor.Controls.Diags;

namespace QuanoDor.SoltaDor
{
	/// <summary>
	/// A popup that lists the available transitions and their presets.
	/// </summary>
	public class TransitionPicker : System.Windows.Forms.Form
	{
        /// <summary>
        /// Fade is a top-level entry with no plug-in Tag and no presets. The text "Fade" on its own
        /// stands for it.
        /// </summary>
        private const string FADE = "Fade";
        private System.Windows.Forms.TreeView treeView;
        private PopupBox popupBox;
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Creates a new instance of TransitionPicker.
		/// </summary>
		public TransitionPicker(Control control)
		{
			InitializeComponent();
            // Only a PopupBox owner is kept. The popup reads that box's width, MaxDropDownItems
            // and text.
            if (control is PopupBox)
            {
                this.popupBox = (PopupBox)control;
            }
		}

        public TreeView PopupTree
        {
            get { return this.treeView; }
        }
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
                if (components != null)
                {
                    components.Dispose();
				}
            }
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.treeView = new System.Windows.Forms.TreeView();
            this.SuspendLayout();
            // 
            // treeView
            // 
            this.treeView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.treeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeView.ImageIndex = -1;
            this.treeView.Location = new System.Drawing.Point(0, 0);
            this.treeView.Name = "treeView";
            this.treeView.SelectedImageIndex = -1;
            this.treeView.Size = new System.Drawing.Size(292, 266);
            this.treeView.TabIndex = 0;
            this.treeView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.treeView_KeyDown);
            this.treeView.KeyUp += new System.Windows.Forms.KeyEventHandler(this.treeView_KeyUp);
            this.treeView.DoubleClick += new System.EventHandler(this.treeView_DoubleClick);
            this.treeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView_AfterSelect);
            this.treeView.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeView_BeforeExpand);
            // 
            // RenderPicker
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(292, 266);
            this.Controls.Add(this.treeView);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "RenderPicker";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "PopupBoxList";
            this.ResumeLayout(false);
        }
		#endregion

        protected override void OnLoad(EventArgs e)
        {
            Tracer.Entering();

            AddTransitions();
            
            // selected node comes up bold, in the same color as the background.
            treeView.SelectedNode = null;

            // Width follows the owning box so the popup lines up with it.
            base.OnLoad(e);
            if (this.popupBox != null)
            {
                this.Width = popupBox.Width;
            }
            Tracer.Exiting();
        }

        void AddTransitions()
        {
            Tracer.Entering();
            
            // clear the list.
            this.treeView.Nodes.Clear();
            
            // Needs VegasInfo.Vegas to be set.
            VegasPlugInNode[] plugIns = VegasPlugInNode.GetPlugIns(VegasInfo.Vegas.Transitions);
            this.treeView.Nodes.Add(FADE);
            TreeNode node;
            foreach (VegasPlugInNode plugIn in plugIns)
            {
                node = new TreeNode(plugIn.ToString());
                node.Tag = plugIn;
                this.treeView.Nodes.Add(node);
                // The placeholder child gives each plug-in an expand marker. Presets are loaded on
                // first expand, and the placeholder is removed then.
                node.Nodes.Add(new TreeNode("Dummy"));
            }
            
            Tracer.Exiting();
        }

        void AddPresets(TreeNode transitionNode)
        {
            // Fade has no Tag, so the cast below would fail.
            if (transitionNode.Text == FADE)
            {
                return;
            }

            string[] presets = ((VegasPlugInNode)transitionNode.Tag).GetPresets();
            
            // BeginUpdate and EndUpdate keep the tree from redrawing while the placeholder is
            // swapped for presets.
            treeView.BeginUpdate();
            // Plug-in nodes from AddTransitions always have at least one child, so Nodes[0]
            // exists.
            if (transitionNode.Nodes[0].Text == "Dummy")
            {
                transitionNode.Nodes.RemoveAt(0);
            }
            TreeNode presetNode;
            foreach (string preset in presets)
            {
                presetNode = new TreeNode(preset);
                transitionNode.Nodes.Add(presetNode);
            }
            transitionNode.Expand();
            treeView.EndUpdate();
        }

        // expand a list to show the children
        void treeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            e.Node.Expand();
        }

        // make sure plugin node is populated BEFORE rendering.
        void treeView_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            Tracer.Entering();
            // The Tag check skips Fade, and the placeholder check makes presets load only once per
            // node.
            if ((e.Node != null) && (e.Node.Tag is VegasPlugInNode) && e.Node.Nodes[0].Text == "Dummy")
            {
                AddPresets(e.Node);
            }
            Tracer.Exiting();
        }

        // Select a node given a string.
        void SelectNode(Transition transition)
        {
            Tracer.Entering();
            foreach (TreeNode nodePreset in this.treeView.Nodes)
            {
                // The top-level text must match the plug-in name exactly. Every other node is
                // collapsed, so only the match stays open.
                if (nodePreset.Text == transition.PlugIn)
                {
                    if (nodePreset.Text == FADE)
                    {
                        this.treeView.SelectedNode = nodePreset;
                    }
                    else
                    {
                        // Expanding fires BeforeExpand, which loads the presets before the loop
                        // below searches them.
                        nodePreset.Expand();
                        foreach (TreeNode nodeSubPreset in nodePreset.Nodes)
                        {
                            if (nodeSubPreset.Text == transition.Preset)
                            {
                                this.treeView.SelectedNode = nodeSubPreset;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    nodePreset.Collapse();
                }
            }
            Tracer.Exiting();
        }

        /// <summary>
        /// OnActivated
        /// <seealso cref="Form.OnActivated"/>
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            Tracer.Entering();
            // After the base call, a popup owned by a PopupBox is sized to MaxDropDownItems rows
            // plus 2 pixels. For example, 16 rows of 16 px give 258.
            base.OnActivated (e);

            // The node matching the box's current text is selected again each time the popup is
            // shown.
            if (this.popupBox != null)
            {
                // size the popup to show the maximum number of drop down items.
                this.Height = popupBox.MaxDropDownItems * treeView.ItemHeight + 2;

                SelectNode(ParseText(this.popupBox.Text));

            }
            
            Tracer.Exiting();
        }

        /// <summary>
        /// OnDeactivate is the last event called before the popup is hidden.
        /// </summary>
        protected override void OnDeactivate(EventArgs e)
        {
            Tracer.Entering();

            if (this.popupBox != null)
            {
                // Only a Fade or preset selection is written back. A bare plug-in node gives null
                // and leaves the text unchanged.
                string formatText = this.SelectedTransition();
                if (formatText != null)
                {
                    this.popupBox.Text = formatText;
                }
            }
            base.OnDeactivate(e);

            // Hidden rather than closed, so the form and any loaded presets are reused next time.
            this.Visible = false;
            Tracer.Exiting();
        }

        /// <summary>
        /// Get seleted transition.
        /// </summary>
        /// <returns>String representing the selected transition.</returns>
        string SelectedTransition()
        {
            if (this.treeView.SelectedNode == null)
            {
                return null;
            }

            string transition=  this.treeView.SelectedNode.Text;
            if (transition == FADE)
            {
                return transition;
            }
            
            // Top-level plug-in nodes have no parent, so selecting one yields no transition.
            if (this.treeView.SelectedNode.Parent != null)
            {
                return FormatTransition(this.treeView.SelectedNode.Parent.Text, transition);
            }
            
            return null;
        }

        /// <summary>
        /// Accept Enter or Escape to close.
        /// </summary>
        private void treeView_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter and Escape both just hide the popup.
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape)
            {
                this.Visible = false;
            }
        }

        /// <summary>
        /// Close on Alt+Up or Alt+Down.
        /// </summary>
        private void treeView_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
            {
                if (e.Alt)
                {
                    e.Handled = true;
                    this.Visible = false;
                }
            }
        }

        /// <summary>
        /// accept double clicks to close.
        /// </summary>
        private void treeView_DoubleClick(object sender, EventArgs e)
        {
            // Closes only on a Fade or preset node; double-clicking a plug-in node leaves the
            // popup open.
            if (this.treeView.SelectedNode != null && (this.treeView.SelectedNode.Text == FADE || this.treeView.SelectedNode.Parent != null))
            {
                this.Visible = false;
            }
        }
        
        #region Transition String

        /// <summary>
        /// Parse string into transition plug-in and preset strings
        /// </summary>
        /// <param name="text">Text to parse.</param>
        /// <returns><see cref="Transition"/></returns>
        public static Transition ParseText(string text)
        {
            if (text == null || text == string.Empty)
            {
                return new Transition();
            }

            if (text == FADE)
            {
                return new Transition(FADE, string.Empty);
            }
            // Inverse of FormatTransition. "Wipe<Soft> " becomes "Wipe<Soft" after the trim, then
            // splits into "Wipe" and "Soft". Text with no '<' or more than one gives a default
            // Transition.
            string[] pieces = text.TrimEnd(new char[] { '>', ' ' }).Split(new char[] { '<' });
            if (pieces.Length != 2)
            {
                return new Transition();
            }
            return new Transition(pieces[0].Trim(), pieces[1].Trim());
        }

        /// <summary>
        /// Return a formatted string for the specified values.
        /// </summary>
        /// <param name="plugIn">Transition PlugIn name.</param>
        /// <param name="preset">Preset name.</param>
        /// <returns>Formatted string.</returns>
        public static string FormatTransition(string plugIn, string preset)
        {
            // No spaces are added: ("Wipe", "Soft") gives "Wipe<Soft>".
            return plugIn + "<" + preset + ">";
        }

        #endregion

        /// <summary>
        /// A holder class for transition parts.
        /// </summary>
        public class Transition
        {
            private string plugIn;          // transition model name.
            private string preset = string.Empty;

            /// <summary>
            /// True if this is the default value.
            /// </summary>
            /// <value>True is this is the default value.</value>
            public bool IsDefault
            {
                // An empty plug-in name, from the default constructor or unparsable text, counts
                // as default just like Fade.
                get { return plugIn == FADE || plugIn == String.Empty; }
            }

            /// <summary>
            /// Transition plugin name.
            /// </summary>
            /// <value>plugin name.</value>
            public string PlugIn
            {
                get { return plugIn; }
                set { plugIn = value; }
            }

            /// <summary>
            /// Transition preset name.
            /// </summary>
            /// <value>Preset name.</value>
            public string Preset
            {
                get { return preset; }
                set { preset = value; }
            }

            /// <summary>
            /// Default constructor.
            /// </summary>
            public Transition()
            {
                this.plugIn = String.Empty;
                this.preset = String.Empty;
            }

            /// <summary>
            /// Create a Transition from the individual parts.
            /// </summary>
            /// <param name="plugIn">Transition plugin name.</param>
            /// <param name="preset">Transition preset name.</param>
            public Transition(string plugIn, string preset)
            {
                this.plugIn = plugIn;
                this.preset = preset;
            }
        }

    }
}
