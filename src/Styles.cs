namespace Minomex.Editor
{
	/// <summary>
	/// Built-in highlight styles; other styles come from a highlight definition.
	/// </summary>
	public enum Styles
	{
		/// <summary>Plain text without highlighting.</summary>
		NONE
	}
}
