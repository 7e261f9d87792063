using System;
using System.Drawing;
using System.Xml;

namespace Minomex.Editor
{
	/// <summary>
	/// Gives the separators, descriptors and case sensitivity of a built-in style, or reads them
	/// from a highlight definition (its format is in README.md): a highlightDefinition element
	/// with caseSensitive and separators attributes, holding one descriptor element a token.
	/// </summary>
	internal sealed class HighlightStyles
	{
		/// <summary>
		/// The editor's font, also used for descriptors that name no font.
		/// </summary>
		internal static readonly Font DefaultFont = new Font(FontFamily.GenericMonospace, 10f);

		private HighlightStyles()
		{
		}

		public static SeparatorCollection GetSeparators(Styles style)
		{
			return CreateSeparators(" \t.,;:!?'\"()[]{}<>=+-*/\\&|^%~@#");
		}

		public static HighlightDescriptorCollection GetHighlightDescriptors(Styles style)
		{
			return new HighlightDescriptorCollection();
		}

		public static bool GetCaseSensitive(Styles style)
		{
			return true;
		}

		public static SeparatorCollection ReadSeparators(XmlDocument document)
		{
			string separators = document.DocumentElement.GetAttribute("separators");
			if (separators.Length == 0)
			{
				throw new Exception("The definition needs separators.");
			}
			return CreateSeparators(separators);
		}

		public static bool ReadCaseSensitive(XmlDocument document)
		{
			return ReadBoolean(document.DocumentElement, "caseSensitive");
		}

		/// <summary>
		/// Reads every descriptor element; a missing token, colour, type or recognition, or a
		/// value that does not parse, throws.
		/// </summary>
		public static HighlightDescriptorCollection ReadDescriptors(XmlDocument document)
		{
			HighlightDescriptorCollection descriptors = new HighlightDescriptorCollection();
			FontConverter fontConverter = new FontConverter();
			foreach (XmlElement element in document.DocumentElement.GetElementsByTagName("descriptor"))
			{
				string token = element.GetAttribute("token");
				string color = element.GetAttribute("color");
				if (token.Length == 0 || color.Length == 0)
				{
					throw new Exception("A descriptor needs a token and a color.");
				}
				Font font = element.HasAttribute("font") ? 
					(Font)fontConverter.ConvertFromInvariantString(element.GetAttribute("font")) : DefaultFont;
				DescriptorType type = (DescriptorType)Enum.Parse(typeof(DescriptorType), 
					element.GetAttribute("type"));
				DescriptorRecognition recognition = (DescriptorRecognition)Enum.Parse(
					typeof(DescriptorRecognition), element.GetAttribute("recognition"));
				HighlightDescriptor descriptor = new HighlightDescriptor(token, 
					element.GetAttribute("closeToken"), element.GetAttribute("escapeToken"), 
					ColorTranslator.FromHtml(color), font, type, recognition, 
					element.HasAttribute("useForAutoComplete") && ReadBoolean(element, "useForAutoComplete"));
				descriptor.CaseSensitive = !element.HasAttribute("caseSensitive") || ReadBoolean(element, "caseSensitive");
				descriptors.Add(descriptor);
			}
			return descriptors;
		}

		private static bool ReadBoolean(XmlElement element, string name)
		{
			return XmlConvert.ToBoolean(element.GetAttribute(name));
		}

		private static SeparatorCollection CreateSeparators(string characters)
		{
			SeparatorCollection separators = new SeparatorCollection();
			foreach (char separator in characters)
			{
				separators.Add(separator);
			}
			return separators;
		}
	}
}
