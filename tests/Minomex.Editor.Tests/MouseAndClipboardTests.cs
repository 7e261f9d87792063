/*
 * Tests that drive the editor inside EditorHost and check its caret, selection and text. Mouse and
 * wheel input is sent as raw window messages, and keys and clipboard calls go through the host.
 * Private fields are read through host.Field, so a test can place clicks by row height and check
 * the scroll position. The asserts expect one-based Line and Column and a trailing line break on
 * Text, and SelectedText joins lines with CRLF.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace Minomex.Editor.Tests
{
	public class MouseTests
	{
		/// <summary>
		/// These are the Win32 mouse message codes, and Mouse sends them with the given button and
		/// point.
		/// </summary>
		private const int MouseMove = 0x0200, LeftDown = 0x0201, LeftUp = 0x0202, RightDown = 0x0204;

		[Fact]
		public void PressAndMoveSelectAcrossLines()
		{
			using (EditorHost host = new EditorHost("abcdef\nghijkl\nmnopqr"))
			{
				// A point at lineHeight + 2 falls in the second row, and x = 300 lies past the
				// line's end, so the caret lands after "ghijkl" at column 7.
				int lineHeight = (int)host.Field("lineHeight");
				host.Mouse(LeftDown, MouseButtons.Left, 300, lineHeight + 2);
				Assert.Equal(new int[] { 2, 7 }, new int[] { host.Editor.Line, host.Editor.Column });
				// Dragging up to the first row at the same x runs the selection from the end of
				// line one to the end of line two.
				host.Mouse(MouseMove, MouseButtons.Left, 300, 2);
				host.Mouse(LeftUp, MouseButtons.Left, 300, 2);
				Assert.Equal("\r\nghijkl", host.Editor.SelectedText);

				// A right click must leave the selection as it was.
				host.Mouse(RightDown, MouseButtons.Right, 2, 2);
				Assert.Equal("\r\nghijkl", host.Editor.SelectedText);

				// A point below the text puts the caret on the empty line after the last line.
				host.Mouse(LeftDown, MouseButtons.Left, 2, 250);
				Assert.Equal(new int[] { 4, 1 }, new int[] { host.Editor.Line, host.Editor.Column });
				host.Mouse(MouseMove, MouseButtons.Left, 2, lineHeight * 2 + 2);
				Assert.Equal("mnopqr\r\n", host.Editor.SelectedText);
			}
		}

		[Fact]
		public void HoldingTheButtonAboveTheBoxScrollsAndExtendsTheSelection()
		{
			using (EditorHost host = new EditorHost("0\n1\n2\n3\n4\n5\n6\n7\n8\n9\n10\n11\n12\n13\n14\n15\n16\n17\n18\n19\n20\n21\n22\n23\n24"))
			{
				host.Editor.SetCaretLocation(24, 0);
				int startLine = (int)host.Field("startLine");
				Assert.True(startLine > 2);
				host.Mouse(LeftDown, MouseButtons.Left, 2, 2);
				// y = -10 is above the box, and the loop pumps messages for 400 ms so the held
				// drag can scroll upward.
				host.Mouse(MouseMove, MouseButtons.Left, 2, -10);
				DateTime end = DateTime.Now.AddMilliseconds(400);
				while (DateTime.Now < end)
				{
					Application.DoEvents();
				}
				host.Mouse(LeftUp, MouseButtons.Left, 2, -10);
				Assert.True((int)host.Field("startLine") < startLine - 1);
				// The caret sits on the top visible row, and each line's text is its zero-based
				// index, so Line - 1 is that row's text.
				Assert.Equal((int)host.Field("startLine") + 1, host.Editor.Line);
				Assert.StartsWith((host.Editor.Line - 1) + "\r\n", host.Editor.SelectedText);
			}
		}

		[Fact]
		public void WheelScrollsThroughTheScrollBar()
		{
			using (EditorHost host = new EditorHost("0\n1\n2\n3\n4\n5\n6\n7\n8\n9\n10\n11\n12\n13\n14\n15\n16\n17\n18\n19\n20\n21\n22\n23\n24"))
			{
				VScrollBar bar = (VScrollBar)host.Editor.Controls[0].Controls[1];
				// 0x020A is WM_MOUSEWHEEL: -120 in the high word of wParam is one notch down, and
				// lParam packs x = 10 and y = 10.
				Message message = Message.Create(host.Box.Handle, 0x020A, (IntPtr)(-120 << 16), (IntPtr)(10 | (10 << 16)));
				host.Box.WindowTarget.OnMessage(ref message);
				Assert.Equal(SystemInformation.MouseWheelScrollLines, bar.Value);
				Assert.Equal(bar.Value, (int)host.Field("startLine"));
			}
		}
	}

	public class ClipboardTests
	{
		[Fact]
		public void CutThenPasteSeveralLinesRestoresTheText()
		{
			using (EditorHost host = new EditorHost("ab\ncd\nef"))
			{
				// With the caret after "a", Shift+Down selects "b", the break and "c", so the cut
				// leaves "ad".
				host.Editor.SetCaretLocation(0, 1);
				host.Key(Keys.Down | Keys.Shift);
				host.Key(Keys.X | Keys.Control);
				Assert.Equal("ad\nef\n", host.Editor.Text);
				host.Key(Keys.V | Keys.Control);
				Assert.Equal("ab\ncd\nef\n", host.Editor.Text);
				Assert.Equal(new int[] { 2, 2 }, new int[] { host.Editor.Line, host.Editor.Column });
			}
		}

		[Fact]
		public void PasteKeepsLineBreaksAndOneLineStaysOnItsLine()
		{
			using (EditorHost host = new EditorHost("ab\ncd"))
			{
				host.Key(Keys.Down | Keys.Shift);
				host.Editor.Copy();
				// Home goes to the start of line two, so the pasted whole line lands above "cd"
				// and the caret ends at the start of line three.
				host.Key(Keys.Home);
				host.Editor.Paste();
				Assert.Equal("ab\nab\ncd\n", host.Editor.Text);
				host.Key(Keys.Right | Keys.Shift);
				host.Key(Keys.C | Keys.Control);
				host.Key(Keys.Home);
				host.Key(Keys.Right);
				host.Key(Keys.V | Keys.Control);
				Assert.Equal(new int[] { 3, 3 }, new int[] { host.Editor.Line, host.Editor.Column });
				Assert.Equal("ab\nab\nccd\n", host.Editor.Text);
			}
		}

		[Fact]
		public void ReadOnlyCutCopiesAndPasteChangesNothing()
		{
			using (EditorHost host = new EditorHost("abc"))
			{
				host.Editor.ReadOnly = true;
				host.Key(Keys.Right | Keys.Shift);
				// The test name says Cut still copies "a" while read-only, which the final paste
				// after "abc" confirms.
				host.Editor.Cut();
				host.Key(Keys.End);
				host.Editor.Paste();
				Assert.Equal("abc\n", host.Editor.Text);
				host.Editor.ReadOnly = false;
				host.Editor.Paste();
				Assert.Equal("abca\n", host.Editor.Text);
			}
		}

		[Fact]
		public void ContextMenuItemsActOnTheSelection()
		{
			using (EditorHost host = new EditorHost("abc"))
			{
				ContextMenu menu = (ContextMenu)host.Field("contextMenu");
				Assert.Equal(3, ((ImageList)host.Field("menuImages")).Images.Count);
				host.Key(Keys.Right | Keys.Shift);
				// Item 0 cuts, item 2 pastes and item 1 copies.
				menu.MenuItems[0].PerformClick();
				Assert.Equal("bc\n", host.Editor.Text);
				host.Key(Keys.End);
				menu.MenuItems[2].PerformClick();
				host.Key(Keys.Left | Keys.Shift);
				menu.MenuItems[1].PerformClick();
				host.Key(Keys.Home);
				menu.MenuItems[2].PerformClick();
				Assert.Equal("abca\n", host.Editor.Text);
			}
		}
	}
}
