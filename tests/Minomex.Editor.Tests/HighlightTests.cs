/*
 * Checks syntax colouring and painting through the private state of the inner edit box. A shared
 * definition, with its case-sensitivity flag filled in, is applied with SetHighlightStyle. Each
 * line's segments are then read from the private segments array and written as pairs of text and
 * colour name. The private Parse and ParseVisible methods are called by reflection to test parsing
 * around the visible range. The display tests paint the box to a bitmap and look for colours at
 * places computed from the private lineHeight, leftOffset and characterWidth fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace Minomex.Editor.Tests
{
	public class HighlightTests
	{
		private const string Definition = 
			"<highlightDefinition caseSensitive=\"{0}\" separators=\" &#9;;=(&quot;/*\">" +
			"<descriptor token=\"int\" color=\"Blue\" font=\"DejaVu Sans Mono, 10pt, style=Bold\" type=\"Word\" recognition=\"WholeWord\"/>" +
			"<descriptor token=\"rem\" color=\"Teal\" type=\"Word\" recognition=\"WholeWord\" caseSensitive=\"false\"/>" +
			"<descriptor token=\"//\" color=\"Green\" type=\"ToEOL\" recognition=\"StartsWith\"/>" +
			"<descriptor token=\"/*\" closeToken=\"*/\" color=\"Gray\" type=\"ToCloseToken\" recognition=\"StartsWith\"/>" +
			"<descriptor token=\"&quot;\" closeToken=\"&quot;\" escapeToken=\"\\\" color=\"#A31515\" type=\"ToCloseToken\" recognition=\"StartsWith\"/>" +
			"</highlightDefinition>";

		private static EditorHost Highlighted(string text, bool caseSensitive)
		{
			EditorHost host = new EditorHost(text);
			XmlDocument document = new XmlDocument();
			document.LoadXml(string.Format(Definition, caseSensitive ? "true" : "false"));
			host.Editor.SetHighlightStyle(document);
			return host;
		}

		/// <summary>
		/// The segments of a line as "text:colour" ("text:" for plain text).
		/// </summary>
		private static string Segments(EditorHost host, int line)
		{
			string result = "";
			// segments holds one list of segments per line.
			foreach (object segment in ((ArrayList[])host.Field("segments"))[line])
			{
				object descriptor = EditorHost.Get(segment, "HighlightDescriptor");
				result += "[" + EditorHost.Get(segment, "Text") + ":" + 
					(descriptor == null ? "" : ((Color)descriptor.GetType().GetField("Color").GetValue(descriptor)).Name) + "]";
			}
			return result;
		}

		[Fact]
		public void DefinitionColoursKeywordsAndComments()
		{
			using (EditorHost host = Highlighted("int x; // note", true))
			{
				// Words that are not keywords merge with the separators into one plain run between
				// the coloured ones.
				Assert.Equal("[int:Blue][ x; :][// note:Green]", Segments(host, 0));
			}
		}

		[Fact]
		public void SeparatorTokenNeedsItsCharactersSideBySide()
		{
			using (EditorHost host = Highlighted("a/b/c // d", true))
			{
				// A single '/' is a separator and stays plain; only two side by side open the
				// comment.
				Assert.Equal("[a/b/c :][// d:Green]", Segments(host, 0));
			}
		}

		[Fact]
		public void BlockRunsOverSeveralLines()
		{
			using (EditorHost host = Highlighted("a /* b\nc\nd */ int", true))
			{
				Assert.Equal("[a :][/* b:Gray]", Segments(host, 0));
				Assert.Equal("[c:Gray]", Segments(host, 1));
				Assert.Equal("[d */:Gray][ :][int:Blue]", Segments(host, 2));
			}
		}

		[Fact]
		public void EscapedCloseTokenDoesNotCloseAString()
		{
			using (EditorHost host = Highlighted("s = \"a\\\"b\" int", true))
			{
				// The backslash keeps the inner quote from closing the string, so the string runs
				// on to the next quote.
				Assert.Equal("[s = :][\"a\\\"b\":ffa31515][ :][int:Blue]", Segments(host, 0));
			}
		}

		[Fact]
		public void CaseInsensitiveWordsMatchInAnyCase()
		{
			using (EditorHost host = Highlighted("INT Rem", false))
			{
				// With the definition not case sensitive, INT matches int.
				Assert.Equal("[INT:Blue][ :][Rem:Teal]", Segments(host, 0));
			}
			using (EditorHost host = Highlighted("INT Rem", true))
			{
				// With it case sensitive, INT stays plain, but rem still matches Rem: the word
				// match ignores case when either flag is false, so true with false gives
				// OrdinalIgnoreCase.
				Assert.Equal("[INT :][Rem:Teal]", Segments(host, 0));
			}
		}

		[Fact]
		public void ViewScrolledIntoABlockStartsInsideIt()
		{
			using (EditorHost host = Highlighted("x\n/* a\nb */ int\nc\n/* d */\nint", true))
			{
				MethodInfo parseVisible = host.Box.GetType().GetMethod("ParseVisible", BindingFlags.NonPublic | BindingFlags.Instance);
				host.Box.GetType().GetProperty("StartLine", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host.Box, 2, null);
				parseVisible.Invoke(host.Box, null);
				Assert.Equal("[b */:Gray][ :][int:Blue]", Segments(host, 2));
				host.Box.GetType().GetProperty("StartLine", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host.Box, 5, null);
				parseVisible.Invoke(host.Box, null);
				Assert.Equal("[int:Blue]", Segments(host, 5));
			}
		}

		[Fact]
		public void BlockOpeningJustBelowTheViewIsParsed()
		{
			using (EditorHost host = Highlighted("", true))
			{
				int below = (int)host.Field("numberOfVisibleLines");
				// The block opens on the 0-based line numberOfVisibleLines, the first line below
				// the view.
				host.Editor.Text = new string('\n', below) + "/* a\nb */";
				MethodInfo parse = host.Box.GetType().GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Instance);
				Assert.True((bool)parse.Invoke(host.Box, new object[] { true }));
				Assert.Equal("[/* a:Gray]", Segments(host, below));
			}
		}

		[Fact]
		public void SampleDefinitionColoursTheExample()
		{
			using (EditorHost host = new EditorHost(""))
			{
				// Both paths are relative to the working directory.
				host.Editor.LoadFile("example/Program.cs");
				host.Editor.SetHighlightStyle("example/csharp.xml");
				Assert.StartsWith("[using:Blue]", Segments(host, 0));
			}
		}

		[Fact]
		public void OnlyABadDefinitionFallsBackToPlainText()
		{
			using (EditorHost host = Highlighted("int x", true))
			{
				// A Windows Forms timer ticks on the UI thread even while a modal dialog runs, so
				// on each tick it closes one form other than the host and counts it.
				Timer closer = new Timer();
				closer.Interval = 200;
				int shown = 0;
				closer.Tick += delegate
				{
					foreach (Form form in Application.OpenForms)
					{
						if (form != host.Form)
						{
							shown++;
							form.Close();
							return;
						}
					}
				};
				closer.Start();
				// A missing file is the first failure.
				host.Editor.SetHighlightStyle("missing.xml");
				XmlDocument document = new XmlDocument();
				// "Line" is not a DescriptorType name, so Enum.Parse throws while the definition
				// is read, and this is the second failure.
				document.LoadXml("<highlightDefinition caseSensitive=\"true\" separators=\" \"><descriptor token=\"x\" color=\"Blue\" type=\"Line\" recognition=\"WholeWord\"/></highlightDefinition>");
				host.Editor.SetHighlightStyle(document);
				Assert.Equal("[int x:]", Segments(host, 0));
				// After the failures the text is plain and the built-in separators, which include
				// '.', are back; the definition itself has no '.'.
				Assert.Contains('.', host.Editor.Separators);
				// A declaration or a comment before the definition is no fault.
				document.LoadXml("<?xml version=\"1.0\"?><!-- c -->" + string.Format(Definition, "true"));
				host.Editor.SetHighlightStyle(document);
				closer.Stop();
				// Only the two failures showed a dialog.
				Assert.Equal(2, shown);
				Assert.Equal("[int:Blue][ x:]", Segments(host, 0));
			}
		}
	}

	public class DisplayTests
	{
		private static Bitmap Paint(EditorHost host)
		{
			Bitmap bitmap = new Bitmap(host.Box.Width, host.Box.Height);
			host.Box.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
			return bitmap;
		}

		/// <summary>
		/// The columns of the bitmap that hold the colour anywhere in the rows from top to bottom.
		/// </summary>
		private static List<int> Columns(Bitmap bitmap, Color color, int top, int bottom)
		{
			List<int> columns = new List<int>();
			for (int x = 0; x < bitmap.Width; x++)
			{
				for (int y = top; y < bottom; y++)
				{
					if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb())
					{
						columns.Add(x);
						// One hit is enough to count a column, so the remaining rows are skipped.
						break;
					}
				}
			}
			return columns;
		}

		/// <summary>
		/// The number of pixels in the rectangle that are not the yellow background, or with blue
		/// that are mostly blue (text is drawn smoothed).
		/// </summary>
		private static int Marks(Bitmap bitmap, Rectangle rectangle, bool blue)
		{
			int count = 0;
			for (int x = rectangle.Left; x < rectangle.Right; x++)
			{
				for (int y = rectangle.Top; y < rectangle.Bottom; y++)
				{
					Color pixel = bitmap.GetPixel(x, y);
					// Smoothed text mixes blue with the yellow background, so a pixel counts as
					// blue when its blue channel is more than 50 above its red.
					count += (blue ? pixel.B > pixel.R + 50 : pixel.ToArgb() != Color.Yellow.ToArgb()) ? 1 : 0;
				}
			}
			return count;
		}

		[Fact]
		public void DisplayOptionsChangeWhatIsPainted()
		{
			using (EditorHost host = new EditorHost("a\tb c\nd" + new string('\n', 30) + "abcdef"))
			{
				host.Editor.BackColor = Color.Yellow;
				host.Editor.ForeColor = Color.Blue;
				host.Editor.SelectionColor = Color.Lime;
				host.Editor.LineNumbersColor = Color.Red;
				host.Editor.LineNumbers = true;
				// A new font changes lineHeight, leftOffset and characterWidth, so they are read
				// after it is set.
				host.Editor.Font = new Font(FontFamily.GenericMonospace, 14f);
				int lineHeight = (int)host.Field("lineHeight");
				int leftOffset = (int)host.Field("leftOffset");
				float width = (float)host.Field("characterWidth");
				Assert.True(leftOffset >= 30);
				// A click in the fifth character of a line that was out of view when the font changed.
				host.Editor.SetCaretLocation(31, 0);
				host.Mouse(0x0201, MouseButtons.Left, (int)(leftOffset + 4.5 * width), (31 - (int)host.Field("startLine")) * lineHeight + 2);
				Assert.Equal(new int[] { 32, 6 }, new int[] { host.Editor.Line, host.Editor.Column });

				host.Editor.SetCaretLocation(0, 2);
				host.Editor.TabLength = 8;
				// A tab is painted as TabLength widths: a covers 0 to 1, the tab 1 to 9, b 9 to
				// 10, the space 10 to 11 and c 11 to 12. A click at 10.5 falls in the space's
				// right half, so the caret goes after the space, 1-based column 5.
				host.Mouse(0x0201, MouseButtons.Left, (int)(leftOffset + 10.5 * width), 2);
				Assert.Equal(5, host.Editor.Column);
				host.Editor.SetCaretLocation(0, 2);
				host.Key(Keys.End | Keys.Shift);
				Bitmap bitmap = Paint(host);
				Assert.Equal(Color.Yellow.ToArgb(), bitmap.GetPixel(bitmap.Width / 2, bitmap.Height - 20).ToArgb());
				Assert.Contains(leftOffset - 2, Columns(bitmap, Color.Red, 0, lineHeight));
				Assert.NotEqual(0, Marks(bitmap, new Rectangle(leftOffset, lineHeight, (int)width, lineHeight), true));
				List<int> selected = Columns(bitmap, Color.Lime, 0, lineHeight);
				Assert.InRange(selected[0], leftOffset + 9 * width - 2, leftOffset + 9 * width + 2);
				// "b c" runs from 9 to 12 character widths, allowing a few pixels either way.
				Assert.InRange(selected[selected.Count - 1], leftOffset + 12 * width - 2, leftOffset + 12 * width + 3);

				host.Key(Keys.End);
				Rectangle space = new Rectangle((int)(leftOffset + 10 * width) + 2, 0, (int)width - 3, lineHeight);
				// The space's cell, trimmed at both sides, stays blank until ShowSpacesAndTabs
				// draws a mark in it.
				Assert.Equal(0, Marks(Paint(host), space, false));
				host.Editor.ShowSpacesAndTabs = true;
				Assert.NotEqual(0, Marks(Paint(host), space, false));
			}
		}
	}
}
