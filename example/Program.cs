using System;
using System.Windows.Forms;

namespace Minomex.Editor.Example
{
	/// <summary>
	/// A host form holding one Editor. The first argument names the file to load, the second the
	/// highlight definition to apply.
	/// </summary>
	internal class Program
	{
		[STAThread]
		private static void Main(string[] args)
		{
			Form form = new Form();
			form.Text = "Minomex.Editor example";
			form.Size = new System.Drawing.Size(800, 600);
			Editor editor = new Editor();
			editor.Dock = DockStyle.Fill;
			form.Controls.Add(editor);
			if (args.Length > 0)
			{
				editor.LoadFile(args[0]);
			}
			if (args.Length > 1)
			{
				editor.SetHighlightStyle(args[1]);
			}
			Application.Run(form);
		}
	}
}
