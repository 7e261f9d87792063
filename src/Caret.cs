namespace Minomex.Editor
{
	/// <summary>
	/// The caret position. The line is 0-based, the column is also 0 based.
	/// </summary>
	internal class Caret
	{
		/// <summary>
		/// Both values start at 0, the first line and column.
		/// </summary>
		private int line=0;
		private int column=0;
		public Caret()
		{
		}

		public int Line
		{
			get{return line;}
			set{line=value;}
		}

		public int Column
		{
			get{return column;}
			set{column=value;}
		}
	}
}
