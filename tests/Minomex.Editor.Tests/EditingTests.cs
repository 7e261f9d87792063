/*
 * Exercises the editor's key handling through the test host, with characters typed as window
 * messages and keys sent through ProcessCmdKey. After each step the tests check Text, the 1-based
 * Line and Column, the selection and the undo state. Events raised by the editor are recorded into
 * a list or a flag, so the tests can check that each one fires with the editor as sender.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace Minomex.Editor.Tests
{
	public class EditingTests
	{
		[Fact]
		public void EditingKeysChangeTheTextAndReachTheHost()
		{
			using (EditorHost host = new EditorHost("\tab\ncd"))
			{
				List<string> seen = new List<string>();
				host.Editor.KeyPress += delegate(object sender, KeyPressEventArgs e) { seen.Add("press " + (sender == host.Editor)); };
				host.Editor.KeyDown += delegate(object sender, KeyEventArgs e) { seen.Add("down " + (sender == host.Editor)); };
				host.Editor.TextChanged += delegate(object sender, EventArgs e) { seen.Add("text " + (sender == host.Editor)); };
				host.Editor.OnPositionChanged += delegate(object sender, EventArgs e) { seen.Add("position " + (sender == host.Editor)); };
				host.Editor.OnModifiedChanged += delegate(object sender, EventArgs e) { seen.Add("modified " + host.Editor.Modified); };
				// Saving clears Modified, so the first edit below raises exactly one modified
				// change.
				host.Editor.Save("/dev/null");
				Assert.False(host.Editor.Modified);

				host.Editor.AutoIndent = true;
				// 0-based (0, 2) puts the caret after "\ta".
				host.Editor.SetCaretLocation(0, 2);
				host.Type("x");
				Assert.Contains("press True", seen);
				Assert.Contains("text True", seen);
				Assert.Contains("position True", seen);
				host.Key(Keys.Return);
				Assert.Single(seen.FindAll(delegate(string s) { return s == "modified True"; }));
				Assert.Contains("down True", seen);
				Assert.Equal("\tax\n\tb\ncd\n", host.Editor.Text);
				Assert.Equal(2, host.Editor.Line);
				Assert.Equal(2, host.Editor.Column);
				// Tab adds a second tab, and two Backspaces remove both, leaving "b" with the
				// caret at its start.
				host.Key(Keys.Tab);
				host.Key(Keys.Back);
				host.Key(Keys.Back);
				Assert.Equal("\tax\nb\ncd\n", host.Editor.Text);
				// Backspace at column 1 joins the line onto the one above it.
				host.Key(Keys.Back);
				Assert.Equal("\taxb\ncd\n", host.Editor.Text);
				host.Key(Keys.End);
				// Delete at the end of a line pulls the next line up; then Left and Delete remove
				// the b.
				host.Key(Keys.Delete);
				Assert.Equal("\taxbcd\n", host.Editor.Text);
				host.Key(Keys.Left);
				host.Key(Keys.Delete);
				Assert.Equal("\taxcd\n", host.Editor.Text);

				// Read-only blocks typing and every editing key tried here.
				host.Editor.ReadOnly = true;
				host.Type("z");
				host.Key(Keys.Back);
				host.Key(Keys.Return);
				host.Key(Keys.Tab);
				Assert.Equal("\taxcd\n", host.Editor.Text);
			}
		}

		[Fact]
		public void TabAndShiftTabIndentASelectionOfSeveralLines()
		{
			using (EditorHost host = new EditorHost("a\nb\nc"))
			{
				bool changed = false;
				host.Editor.TextChanged += delegate { changed = true; };
				host.Key(Keys.Down | Keys.Shift);
				host.Key(Keys.Tab);
				Assert.Equal("\ta\n\tb\nc\n", host.Editor.Text);
				Assert.True(changed);
				host.Key(Keys.Tab | Keys.Shift);
				Assert.Equal("a\nb\nc\n", host.Editor.Text);
			}
		}

		[Fact]
		public void ShiftTabLeavesTheBlockWhenALineHasNoLeadingTab()
		{
			using (EditorHost host = new EditorHost("\ta\nb"))
			{
				host.Editor.SelectAll();
				// Because "b" has no leading tab, Shift+Tab removes nothing at all, not even the
				// tab of the first line.
				host.Key(Keys.Tab | Keys.Shift);
				Assert.Equal("\ta\nb\n", host.Editor.Text);
			}
		}

		[Fact]
		public void LineJoinsStopAtBothEndsOfTheText()
		{
			using (EditorHost host = new EditorHost("ab\ncd"))
			{
				// Backspace at the very start and Delete at the very end leave the text unchanged.
				host.Key(Keys.Back);
				host.Key(Keys.End | Keys.Control);
				host.Key(Keys.Delete);
				Assert.Equal("ab\ncd\n", host.Editor.Text);
				host.Key(Keys.Right);
				Assert.Equal(3, host.Editor.Line);
				host.Key(Keys.Back);
				Assert.Equal("ab\ncd\n", host.Editor.Text);
				Assert.Equal(2, host.Editor.Line);
				Assert.Equal(3, host.Editor.Column);
			}
		}

		[Fact]
		public void CaretKeysMoveAndShiftSelects()
		{
			using (EditorHost host = new EditorHost("abcd\nx\nefgh"))
			{
				host.Editor.SetCaretLocation(0, 3);
				// From 0-based column 3 on "abcd", Down lands at the end of the one-character line
				// "x", 1-based column 2.
				host.Key(Keys.Down);
				Assert.Equal(new int[] { 2, 2 }, new int[] { host.Editor.Line, host.Editor.Column });
				// Right at the end of "x" wraps to column 1 of the next line, and the second Right
				// moves to column 2.
				host.Key(Keys.Right);
				host.Key(Keys.Right);
				Assert.Equal(new int[] { 3, 2 }, new int[] { host.Editor.Line, host.Editor.Column });
				host.Key(Keys.Left);
				host.Key(Keys.Left);
				// The column 4 from "abcd" is not remembered: Up keeps column 2.
				host.Key(Keys.Up);
				Assert.Equal(new int[] { 1, 2 }, new int[] { host.Editor.Line, host.Editor.Column });
				host.Key(Keys.Home);
				host.Key(Keys.End | Keys.Shift);
				Assert.Equal("abcd", host.Editor.SelectedText);
				host.Key(Keys.End | Keys.Control | Keys.Shift);
				// SelectedText joins lines with "\r\n".
				Assert.Equal("abcd\r\nx\r\nefgh", host.Editor.SelectedText);
				host.Key(Keys.Home | Keys.Control);
				Assert.Equal("", host.Editor.SelectedText);
				host.Key(Keys.PageDown | Keys.Shift);
				// Shift+PageDown reaches past the last line, so the selection takes in that line's
				// break as well.
				Assert.Equal("abcd\r\nx\r\nefgh\r\n", host.Editor.SelectedText);
				host.Key(Keys.PageUp);
				Assert.Equal(new int[] { 1, 1 }, new int[] { host.Editor.Line, host.Editor.Column });
				host.Key(Keys.A | Keys.Control);
				Assert.Equal("abcd\r\nx\r\nefgh\r\n", host.Editor.SelectedText);
			}
		}

		[Fact]
		public void ShiftSelectionKeepsItsAnchorWhenTheDirectionChanges()
		{
			using (EditorHost host = new EditorHost("abcdef"))
			{
				host.Editor.SetCaretLocation(0, 3);
				// The anchor stays at 0-based column 3: two Shift+Rights select "de", one
				// Shift+Left shrinks it to "d", and two more cross the anchor and select "c".
				host.Key(Keys.Right | Keys.Shift);
				host.Key(Keys.Right | Keys.Shift);
				Assert.Equal("de", host.Editor.SelectedText);
				host.Key(Keys.Left | Keys.Shift);
				Assert.Equal("d", host.Editor.SelectedText);
				host.Key(Keys.Left | Keys.Shift);
				host.Key(Keys.Left | Keys.Shift);
				Assert.Equal("c", host.Editor.SelectedText);
				host.Key(Keys.Right);
				Assert.Equal("", host.Editor.SelectedText);
			}
		}

		[Fact]
		public void UndoBringsBackTextAndCaret()
		{
			using (EditorHost host = new EditorHost("ab"))
			{
				Assert.False(host.Editor.CanUndo);
				host.Editor.SetCaretLocation(0, 1);
				host.Type("x");
				host.Key(Keys.Return);
				Assert.True(host.Editor.CanUndo);
				// Each edit has its own undo step: Ctrl+Z undoes only the Return and puts the
				// caret back at column 3, after "ax"; Undo then removes the x and returns the
				// caret to column 2.
				host.Key(Keys.Z | Keys.Control);
				Assert.Equal("axb\n", host.Editor.Text);
				Assert.Equal(3, host.Editor.Column);
				host.Editor.Undo();
				Assert.Equal("ab\n", host.Editor.Text);
				Assert.Equal(2, host.Editor.Column);
				Assert.False(host.Editor.CanUndo);
			}
		}
	}
}
