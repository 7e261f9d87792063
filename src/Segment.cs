namespace Minomex.Editor
{
	/// <summary>
	/// A run of text on one line painted with one descriptor, or with the default font when the
	/// descriptor is null.
	/// </summary>
	internal class Segment
	{
		private string text;
		private int line;
		private float left;
		private float width;
		private HighlightDescriptor highlightDescriptor;

		/// <summary>
		/// The column is not kept: it follows from the lengths of the segments before this one.
		/// </summary>
		public Segment(string text, int column, int line, float left, float width, HighlightDescriptor highlightDescriptor)
		{
			this.text = text;
			this.line = line;
			this.left = left;
			this.width = width;
			this.highlightDescriptor = highlightDescriptor;
		}

		public string Text
		{
			get{return text;}
		}

		public int Line
		{
			get{return line;}
		}

		/// <summary>
		/// The x position in pixels where the segment is painted, before horizontal scrolling.
		/// </summary>
		public float Left
		{
			get{return left;}
		}

		/// <summary>
		/// The painted width in pixels.
		/// </summary>
		public float Width
		{
			get{return width;}
		}

		public HighlightDescriptor HighlightDescriptor
		{
			get{return highlightDescriptor;}
		}

		/// <summary>
		/// The number of characters in the segment, counted in columns.
		/// </summary>
		public int TextWidth
		{
			get{return text.Length;}
		}
	}
}
