namespace Minomex.Editor
{
	/// <summary>
	/// How far a highlighted token reaches.
	/// </summary>
	internal enum DescriptorType
	{
		/// <summary>The token alone.</summary>
		Word,
		/// <summary>From the token to the end of the line.</summary>
		ToEOL,
		/// <summary>From the token to its close token, over several lines if need be.</summary>
		ToCloseToken
	}
}
