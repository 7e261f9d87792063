namespace Minomex.Editor
{
	/// <summary>
	/// How a descriptor's token is matched against a word.
	/// </summary>
	internal enum DescriptorRecognition
	{
		/// <summary>The word equals the token.</summary>
		WholeWord,
		/// <summary>The word starts with the token.</summary>
		StartsWith,
		/// <summary>The word contains the token.</summary>
		Contains
	}
}
