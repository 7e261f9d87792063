/*
 * Covers loading and saving files together with their encoding, finding and replacing text, and
 * reading the word or token before the caret. The file tests write temporary files, load them into
 * the host's editor and compare the bytes on disk. The find tests read the private marker to see
 * whether a match is marked.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Minomex.Editor.Tests
{
	public class FileTests
	{
		[Fact]
		public void LoadEditAndSaveAFile()
		{
			string path = Path.GetTempFileName();
			string other = Path.GetTempFileName();
			try
			{
				// A UTF-8 byte order mark, then "a", CR LF and "b", with no final line break.
				File.WriteAllBytes(path, new byte[] { 0xEF, 0xBB, 0xBF, (byte)'a', 13, 10, (byte)'b' });
				using (EditorHost host = new EditorHost("1\n2\n3\n4"))
				{
					int changes = 0;
					host.Editor.OnModifiedChanged += delegate { changes++; };
					host.Editor.Save();
					host.Editor.SetCaretLocation(3, 1);
					host.Editor.LoadFile(path);
					Assert.Equal("a\nb\n", host.Editor.Text);
					Assert.Equal(path, host.Editor.Filename);
					Assert.False(host.Editor.Modified);
					Assert.Equal(Encoding.UTF8, host.Editor.Encoding);
					Assert.Equal(1, host.Editor.Line);
					host.Type("x");
					Assert.True(host.Editor.Modified);
					host.Editor.Save();
					Assert.False(host.Editor.Modified);
					// Two changes: the typed x set Modified, and the second Save cleared it.
					Assert.Equal(2, changes);
					// Save keeps the byte order mark and writes CR LF after every line, the last
					// one included.
					Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF, (byte)'x', (byte)'a', 13, 10, (byte)'b', 13, 10 }, File.ReadAllBytes(path));
					host.Editor.Save(other, Encoding.BigEndianUnicode);
					Assert.Equal("xa\r\nb\r\n", File.ReadAllText(other, Encoding.BigEndianUnicode));
					host.Editor.Save(other);
					// An explicit encoding changes neither the editor's Encoding nor its Filename,
					// so a plain Save afterwards writes the same bytes as the loaded file.
					Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(other));

					// A failed load leaves both the text and the file name as they were.
					Assert.Throws<FileNotFoundException>(delegate { host.Editor.LoadFile(path + ".missing"); });
					Assert.Equal("xa\nb\n", host.Editor.Text);
					Assert.Equal(path, host.Editor.Filename);
				}
			}
			finally
			{
				File.Delete(path);
				File.Delete(other);
			}
		}

		[Fact]
		public void EncodingComesFromTheByteOrderMark()
		{
			string path = Path.GetTempFileName();
			try
			{
				using (EditorHost host = new EditorHost(""))
				{
					File.WriteAllText(path, "ab", Encoding.Unicode);
					host.Editor.LoadFile(path);
					Assert.Equal(Encoding.Unicode, host.Editor.Encoding);
					Assert.Equal("ab\n", host.Editor.Text);
					File.WriteAllText(path, "ab", Encoding.BigEndianUnicode);
					host.Editor.LoadFile(path);
					Assert.Equal(Encoding.BigEndianUnicode, host.Editor.Encoding);
					Assert.Equal("ab\n", host.Editor.Text);
					File.WriteAllText(path, "ab", new UTF8Encoding(false));
					// A file that another reader holds open, letting others only read it, still loads.
					using (FileStream reader = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						host.Editor.LoadFile(path);
					}
					// With no byte order mark, the encoding is reported as ASCII.
					Assert.Equal(Encoding.ASCII, host.Editor.Encoding);
				}
			}
			finally
			{
				File.Delete(path);
			}
		}
	}

	public class FindReplaceTests
	{
		[Fact]
		public void FindMarksAndMovesAndReplaceCounts()
		{
			using (EditorHost host = new EditorHost("one two\ntwo"))
			{
				// Find returns a character offset into the whole text and puts the caret at the
				// start of the match, 1-based.
				int first = host.Editor.Find("two", 0);
				Assert.Equal(4, first);
				Assert.Equal(new int[] { 1, 5 }, new int[] { host.Editor.Line, host.Editor.Column });
				// "one two" plus its line break is eight characters, so the second "two" is at
				// offset 8.
				Assert.Equal(8, host.Editor.Find("two", first + 1));
				Assert.Equal(new int[] { 2, 1 }, new int[] { host.Editor.Line, host.Editor.Column });
				Assert.False((bool)EditorHost.Get(host.Field("marker"), "IsEmpty"));

				Assert.Equal(-1, host.Editor.Find("three", 0));
				Assert.True((bool)EditorHost.Get(host.Field("marker"), "IsEmpty"));

				Assert.Equal(2, host.Editor.Replace("two", "2"));
				Assert.Equal("one 2\n2\n", host.Editor.Text);
				// An empty search text replaces nothing, and once every "two" is gone a second
				// pass finds none.
				Assert.Equal(0, host.Editor.Replace("", "x"));
				Assert.Equal(0, host.Editor.Replace("two", "x"));
				Assert.Equal("one 2\n2\n", host.Editor.Text);
			}
		}
	}

	public class TokenTests
	{
		[Fact]
		public void WordAndTokenBeforeTheCaret()
		{
			using (EditorHost host = new EditorHost("int obj.foo"))
			{
				Assert.Contains('.', host.Editor.Separators);
				host.Key(Keys.End);
				// FindLastWord stops only at the space, while FindLastToken also splits at '.'.
				Assert.Equal("obj.foo", host.Editor.FindLastWord());
				Assert.Equal("foo", host.Editor.FindLastToken(0));
				// An argument of 1 ends the token one character before the caret.
				Assert.Equal("fo", host.Editor.FindLastToken(1));
				// With '.' passed in, the token reaches over the dot.
				Assert.Equal("obj.foo", host.Editor.FindLastToken(0, new char[] { '.' }));
				host.Editor.SetCaretLocation(0, 8);
				Assert.Equal("obj.", host.Editor.FindLastWord());
				// With the caret right after the dot, the token before it is empty; skipping one
				// character gives "obj".
				Assert.Equal("", host.Editor.FindLastToken(0));
				Assert.Equal("obj", host.Editor.FindLastToken(1));
				host.Editor.SetCaretLocation(1, 0);
				Assert.Equal("", host.Editor.FindLastWord());
			}
		}
	}
}
