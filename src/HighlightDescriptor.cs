/*
 * Holds the display settings for one highlighted token: its color, font, type and recognition
 * mode, plus the closing and escape tokens for tokens that span text. Every constructor chains to
 * the six-argument one, which sets the shared fields and leaves CloseToken null. The longer
 * overloads then add a close token, an escape token or a case-sensitivity flag. Fields an overload
 * does not set keep their defaults, so EscapeToken stays empty and CaseSensitive stays true.
 */
using System.Drawing;

namespace Minomex.Editor
{	
	/// <summary>
	/// Contains information for a single token
	/// </summary>
	internal class HighlightDescriptor
	{
		public Color Color;
		public Font Font;
		public string Token;
		public string CloseToken;
		public DescriptorType DescriptorType;
		public DescriptorRecognition DescriptorRecognition;
		public string EscapeToken = string.Empty;
		public bool CaseSensitive = true;
		/// <summary>
		/// Readonly, so it is fixed at construction, while every other field can be reassigned by
		/// callers.
		/// </summary>
		public readonly bool UseForAutoComplete;

		/// <summary>
		/// Highlight descriptor that only supports Case sensitive words
		/// </summary>
		public HighlightDescriptor(string token, Color color, Font font, DescriptorType descriptorType, DescriptorRecognition descriptorRecognition, bool useForAutoComplete)
		{
			Color = color;
			Font = font;
			Token = token;
			DescriptorType = descriptorType;
			DescriptorRecognition = descriptorRecognition;
			this.CloseToken = null;
			UseForAutoComplete = useForAutoComplete;
		}

		
		/// <summary>
		/// escapeToken is stored as given, so a null argument replaces the empty default.
		/// </summary>
		public HighlightDescriptor(string token, string closeToken, string escapeToken, Color color, Font font, DescriptorType descriptorType, DescriptorRecognition descriptorRecognition, bool useForAutoComplete)
			: this(token, color, font, descriptorType, descriptorRecognition, useForAutoComplete)
		{
			this.CloseToken = closeToken;
			EscapeToken = escapeToken;
		}
		
		public HighlightDescriptor(string token, string closeToken, Color color, Font font, DescriptorType descriptorType, DescriptorRecognition descriptorRecognition, bool useForAutoComplete)
			: this(token, closeToken, string.Empty, color, font, descriptorType, descriptorRecognition, useForAutoComplete)
		{
		}

		/// <summary>
		/// This overload never sets EscapeToken, so it stays empty even when a close token is
		/// given.
		/// </summary>
		public HighlightDescriptor(string token, string closeToken, Color color, Font font, DescriptorType descriptorType, DescriptorRecognition descriptorRecognition,bool useForAutoComplete, bool caseSensitive)
			: this(token, color, font, descriptorType, descriptorRecognition, useForAutoComplete)
		{
			this.CloseToken = closeToken;
			this.CaseSensitive = caseSensitive;
		}

		public HighlightDescriptor(string token, Color color, Font font, DescriptorType descriptorType, DescriptorRecognition descriptorRecognition, bool useForAutoComplete, bool caseSensitive)
			: this(token, color, font, descriptorType, descriptorRecognition, useForAutoComplete)
		{
			this.CaseSensitive = caseSensitive;
		}
	}
}
