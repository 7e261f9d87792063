using System;
using System.Reflection;
using System.Windows.Forms;
using Minomex.Editor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Minomex.Editor.Tests
{
	/// <summary>
	/// A shown form holding one Editor, with input sent to the inner edit box the way the message
	/// loop sends it: keys to ProcessCmdKey, characters and mouse messages to the window.
	/// </summary>
	internal sealed class EditorHost : IDisposable
	{
		public readonly Form Form = new Form();
		public readonly Editor Editor = new Editor();
		public readonly Control Box;

		public EditorHost(string text)
		{
			Editor.Dock = DockStyle.Fill;
			Form.Size = new System.Drawing.Size(400, 300);
			Form.Controls.Add(Editor);
			Form.Show();
			Box = Editor.Controls[0].Controls[0];
			Editor.Text = text;
			Editor.Focus();
			Application.DoEvents();
		}

		public void Type(string characters)
		{
			foreach (char c in characters)
			{
				Send(0x0102, (IntPtr)c, IntPtr.Zero);
			}
		}

		public void Key(Keys keyData)
		{
			Message message = Message.Create(Box.Handle, 0x0100, (IntPtr)(keyData & Keys.KeyCode), IntPtr.Zero);
			typeof(Control).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(Box, new object[] { message, keyData });
		}

		/// <summary>
		/// Sends a mouse message (0x0201 left down, 0x0200 move, 0x0202 left up, ...) at x, y.
		/// </summary>
		public void Mouse(int message, MouseButtons buttons, int x, int y)
		{
			int keys = (buttons == MouseButtons.Left ? 1 : 0) | (buttons == MouseButtons.Right ? 2 : 0);
			Send(message, (IntPtr)keys, (IntPtr)((x & 0xFFFF) | (y << 16)));
		}

		public object Field(string name)
		{
			return Box.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Box);
		}

		/// <summary>
		/// The value of an internal object's public property, such as a Segment's Text.
		/// </summary>
		public static object Get(object item, string property)
		{
			return item.GetType().GetProperty(property).GetValue(item, null);
		}

		private void Send(int msg, IntPtr wParam, IntPtr lParam)
		{
			Message message = Message.Create(Box.Handle, msg, wParam, lParam);
			Box.WindowTarget.OnMessage(ref message);
		}

		public void Dispose()
		{
			Form.Dispose();
		}
	}
}
