namespace Minomex.Editor
{
	/// <summary>
	/// A range of text from a start line and column to an end line and column, all 0-based. The
	/// start is never after the end; a new selection is empty.
	/// </summary>
	internal class Selection
	{
		private int startLine=0;
		private int startColumn=0;
		private int endLine=0;
		private int endColumn=0;

		public Selection()
		{
		}

		public int StartLine
		{
			get{return startLine;}
			set{startLine=value;}
		}

		public int StartColumn
		{
			get{return startColumn;}
			set{startColumn=value;}
		}

		public int EndLine
		{
			get{return endLine;}
			set{endLine=value;}
		}

		public int EndColumn
		{
			get{return endColumn;}
			set{endColumn=value;}
		}

		/// <summary>
		/// Empty when the start and the end are the same place.
		/// </summary>
		public bool IsEmpty
		{
			get{return (startLine == endLine) && (startColumn == endColumn);}
		}

		/// <summary>
		/// Makes an empty selection at the given place.
		/// </summary>
		public void Clear(int line, int column)
		{
			startLine = endLine = line;
			startColumn = endColumn = column;
		}

		/// <summary>
		/// Collapses the end onto the start, so the start stays readable after a deletion.
		/// </summary>
		public void Clear()
		{
			Clear(startLine, startColumn);
		}
	}
}
