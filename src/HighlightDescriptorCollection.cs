using System;
using System.Collections;

namespace Minomex.Editor
{
	/// <summary>
	/// The descriptors of a highlight style, in the order of the definition.
	/// </summary>
	internal class HighlightDescriptorCollection : CollectionBase
	{
		public HighlightDescriptorCollection()
		{
		}

		public void Add(HighlightDescriptor descriptor)
		{
			List.Add(descriptor);
		}

		/// <summary>
		/// True when some descriptor's token is exactly the given text.
		/// </summary>
		public bool ContainsToken(string token)
		{
			foreach (HighlightDescriptor descriptor in List)
			{
				if (descriptor.Token == token)
				{
					return true;
				}
			}
			return false;
		}

		public bool ContainsWord(string word, bool caseSensitive)
		{
			return GetWordDescriptor(word, caseSensitive) != null;
		}

		/// <summary>
		/// The first whole-word descriptor whose token equals the word; case is ignored when
		/// caseSensitive is false or the descriptor itself is not case sensitive. Null if none.
		/// </summary>
		public HighlightDescriptor GetWordDescriptor(string word, bool caseSensitive)
		{
			foreach (HighlightDescriptor descriptor in List)
			{
				if (descriptor.DescriptorRecognition == DescriptorRecognition.WholeWord && 
					string.Equals(descriptor.Token, word, (caseSensitive && descriptor.CaseSensitive) ? 
					StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
				{
					return descriptor;
				}
			}
			return null;
		}

		/// <summary>
		/// The StartsWith and Contains descriptors, in their order.
		/// </summary>
		public HighlightDescriptorCollection GetNonWordDescriptors()
		{
			HighlightDescriptorCollection descriptors = new HighlightDescriptorCollection();
			foreach (HighlightDescriptor descriptor in List)
			{
				if (descriptor.DescriptorRecognition != DescriptorRecognition.WholeWord)
				{
					descriptors.Add(descriptor);
				}
			}
			return descriptors;
		}
	}
}
