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
				Assert.Equal("first\nsecXond\n", host.Editor.Text);
				Assert.Equal(2, host.Editor.Line);
				Assert.Equal(5, host.Editor.Column);
			}
		}
	}
}
