/*
 * Drives the editor's completion list through the test host. Items are set either as plain strings
 * or as items with an image index, and the list is opened with ShowAutoComplete. Typed characters,
 * arrow keys, Enter, Tab, Space, Escape and a double-click are then sent to the inner edit box.
 * The private autoCompleteList field shows visibility, order and filtering, and the editor's Text,
 * Line and Column show what an accepted item inserted.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace Minomex.Editor.Tests
{
	public class AutoCompleteTests
	{
		/// <summary>
		/// The words mix case, so the tests can show that sorting and filtering ignore it.
		/// </summary>
		private static EditorHost Completing(string text)
		{
			EditorHost host = new EditorHost(text);
			StringCollection words = new StringCollection();
			words.AddRange(new string[] { "format", "Foreach", "while", "for" });
			host.Editor.SetAutoCompleteItems(words);
			return host;
		}

		[Fact]
		public void ShownListFiltersAsOneTypesAndEnterAccepts()
		{
			using (EditorHost host = Completing("x "))
			{
				int opened = 0, closed = 0;
				host.Editor.AutoCompleteOpen += delegate(object sender, EventArgs e) { opened += (sender == host.Editor) ? 1 : 0; };
				host.Editor.AutoCompleteClosed += delegate(object sender, EventArgs e) { closed += (sender == host.Editor) ? 1 : 0; };
				ListBox list = (ListBox)host.Field("autoCompleteList");
				host.Key(Keys.End);
				host.Editor.ShowAutoComplete();
				Assert.True(list.Visible);
				Assert.Equal(1, opened);
				// Case is ignored in the order: "for" comes first as a prefix of "Foreach", and
				// "Foreach" precedes "format" because e sorts before m.
				Assert.Equal("for Foreach format while", string.Join(" ", new string[] { list.Items[0].ToString(), list.Items[1].ToString(), list.Items[2].ToString(), list.Items[3].ToString() }));
				Assert.Equal(0, list.SelectedIndex);
				host.Type("FO");
				// "FO" keeps for, Foreach and format and drops only while.
				Assert.Equal(3, list.Items.Count);
				host.Key(Keys.Down);
				host.Key(Keys.Down);
				host.Key(Keys.Up);
				// Down, Down, Up leaves index 1, Foreach, which replaces the typed "FO"; "x
				// Foreach" is nine characters, so the 1-based column is 10.
				host.Key(Keys.Return);
				Assert.Equal("x Foreach\n", host.Editor.Text);
				Assert.Equal(10, host.Editor.Column);
				Assert.False(list.Visible);
				Assert.Equal(1, closed);
			}
		}

		[Fact]
		public void FilteringToNothingOrEscapeClosesAndDoubleClickAccepts()
		{
			using (EditorHost host = Completing(""))
			{
				ListBox list = (ListBox)host.Field("autoCompleteList");
				host.Editor.ShowAutoComplete();
				// "w" leaves only while; "x" then matches nothing, which closes the list while
				// both typed characters stay.
				host.Type("wx");
				Assert.False(list.Visible);
				Assert.Equal("wx\n", host.Editor.Text);
				host.Editor.ShowAutoComplete();
				host.Key(Keys.Escape);
				Assert.False(list.Visible);
				host.Key(Keys.Back);
				host.Key(Keys.Back);
				host.Editor.ShowAutoComplete();
				// A left double-click message (0x0203) at x 5, y 5 lands on the first item, for,
				// and accepts it.
				Message click = Message.Create(list.Handle, 0x0203, (IntPtr)1, (IntPtr)(5 | (5 << 16)));
				list.WindowTarget.OnMessage(ref click);
				Assert.Equal("for\n", host.Editor.Text);
				Assert.False(list.Visible);
			}
		}

		[Fact]
		public void AcceptingAfterTheLastLineAddsALine()
		{
			using (EditorHost host = Completing("a"))
			{
				host.Key(Keys.End | Keys.Control);
				host.Key(Keys.Right);
				host.Editor.ShowAutoComplete();
				host.Key(Keys.Space);
				Assert.Equal("a\nfor\n", host.Editor.Text);
				Assert.Equal(new int[] { 2, 4 }, new int[] { host.Editor.Line, host.Editor.Column });
			}
		}

		[Fact]
		public void EnterOnAnEmptyListOnlyClosesIt()
		{
			using (EditorHost host = Completing("zz"))
			{
				ListBox list = (ListBox)host.Field("autoCompleteList");
				host.Key(Keys.End);
				// No item starts with "zz", so the list opens with nothing in it.
				host.Editor.ShowAutoComplete();
				host.Key(Keys.Return);
				Assert.False(list.Visible);
				Assert.Equal("zz\n", host.Editor.Text);
			}
		}

		[Fact]
		public void ItemsWithImagesSortAndTabAccepts()
		{
			using (EditorHost host = new EditorHost("x "))
			{
				ImageList images = new ImageList();
				images.Images.Add(new Bitmap(16, 16));
				// alpha has image index -1 and beta index 0; the list still sorts by text.
				host.Editor.SetAutoCompleteItems(new AutoCompleteItem[] { new AutoCompleteItem("beta", "second", 0), new AutoCompleteItem("alpha", "first", -1) }, images);
				ListBox list = (ListBox)host.Field("autoCompleteList");
				host.Key(Keys.End);
				host.Editor.ShowAutoComplete();
				Assert.Equal("alpha", list.Items[0].ToString());
				// Forces the items to be painted, alpha with index -1 among them.
				list.Refresh();
				host.Type("q");
				Assert.False(list.Visible);
				host.Key(Keys.Back);
				host.Editor.ShowAutoComplete();
				host.Key(Keys.Down);
				// Down moves from alpha to beta, and Tab accepts it as Enter would.
				host.Key(Keys.Tab);
				Assert.Equal("x beta\n", host.Editor.Text);
			}
		}
	}
}
