namespace Minomex.Editor
{
	/// <summary>
	/// A snapshot of all lines and the caret, taken before an edit.
	/// </summary>
	internal class UndoInfo
	{
		private string[] text;
		private Caret caret;

		public UndoInfo(string[] text, Caret caret)
		{
			this.text = text;
			this.caret = caret;
		}

		public string[] Text
		{
			get{return text;}
		}

		public Caret Caret
		{
			get{return caret;}
		}
	}
}
