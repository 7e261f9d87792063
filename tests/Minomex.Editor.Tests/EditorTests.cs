/*
 * Opens an editor on a shown form, types into it and paints it to a bitmap.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace Minomex.Editor.Tests
{
	public class EditorTests
	{
		[Fact]
		public void OpensOnAFormTakesTextAndTypes()
		{
			using (EditorHost host = new EditorHost("first\nsecond"))
			{
				Assert.Equal(2, host.Editor.TotalLines);
				host.Editor.SetCaretLocation(1, 3);
				host.Type("X");
				// 0-based (1, 3) is before "ond"; after X goes in, the 1-based column is 5.
				Assert.Equal("first\nsecXond\n", host.Editor.Text);
				Assert.Equal(2, host.Editor.Line);
				Assert.Equal(5, host.Editor.Column);
			}
		}

		[Fact]
		public void DemoNoteIsPaintedAtRunTime()
		{
			using (EditorHost host = new EditorHost(""))
			{
				Bitmap bitmap = new Bitmap(host.Box.Width, host.Box.Height);
				host.Box.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
				int marks = 0;
				for (int x = bitmap.Width - 100; x < bitmap.Width; x++)
				{
					for (int y = 0; y < 30; y++)
					{
						// Counts top-right pixels that differ from the background, which the empty
						// text cannot cause.
						marks += (bitmap.GetPixel(x, y).ToArgb() == host.Editor.BackColor.ToArgb()) ? 0 : 1;
					}
				}
				Assert.NotEqual(0, marks);
			}
		}
	}
}
