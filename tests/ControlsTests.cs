using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Sony.Vegas;
using QuanoDor.Controls;
using Xunit;

namespace QuanoDor.SoltaDor.Tests
{
	public class ControlsTests : EditorTest
	{
		/// <summary>
		/// Looks up a non-public instance method by name; if a handler is renamed, GetMethod
		/// returns null and the test fails with a null reference rather than an assertion.
		/// </summary>
		private static object Call(object target, string name, params object[] args)
		{
			return target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
		}

		private static void Key(TimecodePicker picker, Keys keys)
		{
			// Assumes the popup box is Controls[0] of the picker; the same assumption holds in
			// every helper below.
			Call(picker, "popupBox_KeyDown", picker.Controls[0], new KeyEventArgs(keys));
		}

		/// <summary>
		/// Returns Cancel, so true means the text was refused and false means it was accepted.
		/// </summary>
		private static bool Validate(TimecodePicker picker, string text)
		{
			((PopupBox)picker.Controls[0]).Text = text;
			CancelEventArgs e = new CancelEventArgs();
			Call(picker, "popupBox_Validating", picker.Controls[0], e);
			return e.Cancel;
		}

		/// <summary>
		/// Handled set to true means the picker blocked the character.
		/// </summary>
		private static bool Refused(TimecodePicker picker, char c)
		{
			KeyPressEventArgs e = new KeyPressEventArgs(c);
			Call(picker, "popupBox_KeyPress", picker.Controls[0], e);
			return e.Handled;
		}

		private static string Texts(TreeNodeCollection nodes)
		{
			return string.Join(",", nodes.Cast<TreeNode>().Select(n => n.Text));
		}

		[Fact]
		public void TimecodePickerShowsEditsAndStepsTheTime()
		{
			// Set before the picker is built, so the picker starts on the project's ruler format,
			// as the SelectedItem check shows.
			Vegas.Project.Ruler.Format = RulerFormat.Audio_Samples;
			TimecodePicker picker = new TimecodePicker();
			int changed = 0;
			picker.TimecodeChanged += delegate { changed++; };
			Assert.Equal(2, picker.Items.Count);
			Assert.Equal("Audio_Samples", picker.SelectedItem);

			// One second shows as 48000 samples, and typing 96000 reads back as exactly two
			// seconds.
			picker.Timecode = Seconds(1);
			Assert.Equal("48000", picker.Text);
			picker.Text = "96000";
			Assert.Equal(Seconds(2).Nanos, picker.Timecode.Nanos);
			picker.SelectedIndex = 1;
			Assert.Equal(RulerFormat.SecondsWithFraction, picker.SelectedRulerFormat);
			Assert.Equal("2.000", picker.Text);

			// Up adds one frame, and Shift with Down takes off ten, so from frame f the steps give
			// f+1 and then f+1-10 = f-9.
			long frame = picker.Timecode.FrameCount;
			Key(picker, Keys.Up);
			Assert.Equal(frame + 1, picker.Timecode.FrameCount);
			Key(picker, Keys.Down | Keys.Shift);
			Assert.Equal(frame - 9, picker.Timecode.FrameCount);

			// Negative input is clamped to zero until AllowNegativeValue is set; after that it is
			// kept and shown in the current format.
			picker.Text = "-1";
			Assert.Equal("0.000", picker.Text);
			picker.AllowNegativeValue = true;
			picker.Text = "-1";
			Assert.Equal("-1.000", picker.Text);

			Assert.True(Validate(picker, "abc"));
			Assert.False(Validate(picker, "3.5"));
			Assert.Equal(Seconds(3.5).Nanos, picker.Timecode.Nanos);
			// ReadOnly makes the Up key do nothing, so the text stays 3.500.
			picker.ReadOnly = true;
			Key(picker, Keys.Up);
			Assert.Equal("3.500", picker.Text);
			Assert.Equal(7, changed);
		}

		[Fact]
		public void TimecodePickerRulesForKeysDropDownAndUnknownFormats()
		{
			TimecodePicker picker = new TimecodePicker();
			int changed = 0;
			picker.TimecodeChanged += delegate { changed++; };
			// On a new picker, Control with Up moves from zero to frame 30, a larger step than the
			// one frame of plain Up.
			Key(picker, Keys.Up | Keys.Control);
			Assert.Equal(30, picker.Timecode.FrameCount);
			((PopupBox)picker.Controls[0]).Text = "4";
			// The drop-down handler, called here with a null sender, commits the typed "4" as four
			// seconds. Validating "4.000" afterwards gives the same time, so the count stays at
			// two changes: the Control step and the drop-down.
			Call(picker, "popupBox_DropDown", null, EventArgs.Empty);
			Assert.Equal(Seconds(4).Nanos, picker.Timecode.Nanos);
			Assert.False(Validate(picker, "4.000"));
			Assert.Equal(2, changed);
			((PopupBox)picker.Controls[0]).Text = "x";
			Call(picker, "popupBox_DropDown", null, EventArgs.Empty);
			Assert.Equal(Seconds(4).Nanos, picker.Timecode.Nanos);

			// Letters are blocked. In seconds format, one decimal point is allowed but a second
			// point is refused. In the sample format every point is refused, while digits still
			// pass.
			Assert.True(Refused(picker, 'a'));
			Assert.False(Refused(picker, '.'));
			((PopupBox)picker.Controls[0]).Text = "4.5";
			Assert.True(Refused(picker, '.'));
			picker.SelectedRulerFormat = RulerFormat.Audio_Samples;
			Assert.True(Refused(picker, '.'));
			Assert.False(Refused(picker, '5'));

			// An item that names no known ruler format gives Ruler_Format_UNKNOWN; the text is
			// then kept as typed and validation accepts it.
			picker.Items.Add("Frames");
			picker.SelectedIndex = 2;
			Assert.Equal(RulerFormat.Ruler_Format_UNKNOWN, picker.SelectedRulerFormat);
			picker.Text = "1:00";
			Assert.False(Validate(picker, "1:00"));
			Assert.Equal("1:00", picker.Text);
		}

		[Fact]
		public void TransitionPickerListsSelectsAndWritesBackTheTransition()
		{
			PopupBox box = new PopupBox();
			box.Text = "Dissolve<Fast>";
			TransitionPicker picker = new TransitionPicker(box);
			TreeView tree = picker.PopupTree;
			Call(picker, "OnLoad", EventArgs.Empty);
			Assert.Equal("Fade,Wipe,Dissolve,Push", Texts(tree.Nodes));
			// Each plug-in node starts with one "Dummy" child, which is replaced by its presets
			// when the node is expanded.
			Assert.Equal("Dummy", Texts(tree.Nodes[1].Nodes));
			tree.Nodes[1].Expand();
			Assert.Equal("Soft,Hard", Texts(tree.Nodes[1].Nodes));

			// Activation selects the node named by the box text, here the preset Fast under
			// Dissolve.
			Call(picker, "OnActivated", EventArgs.Empty);
			Assert.Equal("Fast", tree.SelectedNode.Text);
			Assert.Equal("Dissolve", tree.SelectedNode.Parent.Text);
			tree.SelectedNode = tree.Nodes[1].Nodes[1];
			// Deactivation writes the selected preset back as plug-in name followed by the preset
			// in angle brackets.
			Call(picker, "OnDeactivate", EventArgs.Empty);
			Assert.Equal("Wipe<Hard>", box.Text);

			// FormatTransition and ParseText round-trip a plug-in and preset pair.
			TransitionPicker.Transition t = TransitionPicker.ParseText(TransitionPicker.FormatTransition("Push", "Left"));
			Assert.Equal("Push/Left", t.PlugIn + "/" + t.Preset);
		}

		[Fact]
		public void TransitionPickerHandlesFadePlugInNodesAndOddText()
		{
			PopupBox box = new PopupBox();
			box.Text = "Fade";
			TransitionPicker picker = new TransitionPicker(box);
			TreeView tree = picker.PopupTree;
			Call(picker, "OnLoad", EventArgs.Empty);
			Call(picker, "OnActivated", EventArgs.Empty);
			Assert.Same(tree.Nodes[0], tree.SelectedNode);
			// Expanding, collapsing and expanding again still lists each preset once.
			tree.Nodes[2].Expand();
			tree.Nodes[2].Collapse();
			tree.Nodes[2].Expand();
			Assert.Equal("Default,Fast", Texts(tree.Nodes[2].Nodes));
			// A plug-in node with no preset chosen is not written back, so the box keeps "Fade".
			tree.SelectedNode = tree.Nodes[2];
			Call(picker, "OnDeactivate", EventArgs.Empty);
			Assert.Equal("Fade", box.Text);

			// A plain TextBox with empty text gives no selection, and a double click with nothing
			// selected leaves the tree without one.
			TransitionPicker loose = new TransitionPicker(new TextBox());
			Call(loose, "OnLoad", EventArgs.Empty);
			Call(loose, "OnActivated", EventArgs.Empty);
			Call(loose, "treeView_DoubleClick", loose.PopupTree, EventArgs.Empty);
			Assert.Null(loose.PopupTree.SelectedNode);

			// Spaces around the names and the brackets are trimmed.
			TransitionPicker.Transition t = TransitionPicker.ParseText(" Wipe < Soft > ");
			Assert.Equal("Wipe/Soft", t.PlugIn + "/" + t.Preset);
			// Null, empty text, a name without a preset and a second opening bracket all parse to
			// an empty plug-in name.
			foreach (string text in new[] { null, "", "Wipe", "a<b<c>" })
				Assert.Equal("", TransitionPicker.ParseText(text).PlugIn);
			Assert.True(TransitionPicker.ParseText("Fade").IsDefault);
		}
	}
}
