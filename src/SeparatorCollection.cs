using System.Collections;

namespace Minomex.Editor
{
	/// <summary>
	/// The characters that split a line into words.
	/// </summary>
	internal class SeparatorCollection : CollectionBase
	{
		public SeparatorCollection()
		{
		}

		public void Add(char separator)
		{
			List.Add(separator);
		}

		public bool Contains(char separator)
		{
			return List.Contains(separator);
		}

		public char[] GetAsCharArray()
		{
			char[] separators = new char[Count];
			InnerList.CopyTo(separators);
			return separators;
		}
	}
}
