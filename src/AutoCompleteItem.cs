using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Minomex.Editor
{
	/// <summary>
	/// A list entry for the completion popup; instances sort by label through IComparable.
	/// </summary>
	public class AutoCompleteItem : IComparable
	{
		string label = string.Empty;
		string tooltip = string.Empty;
		/// <summary>
		/// -1 means no image; the list draws an image only for an index inside the image list.
		/// </summary>
		int imageIndex = -1;


		public AutoCompleteItem() {}
		public AutoCompleteItem(string label, string tooltip, int imageIndex)
		{
			this.label = label;
			this.tooltip = tooltip;
			this.imageIndex = imageIndex;
		}

		/// <summary>
		/// The index of the image that will be drawn on the label
		/// </summary>
		public int ImageIndex
		{
			get{return imageIndex;}
		}

		/// <summary>
		/// Text that will be displayed in the list
		/// </summary>
		public string Label
		{
			get{return label;}
		}

		/// <summary>
		/// Tooltip text that will be displayed when the mouse
		/// hovers over the item
		/// </summary>
		public string Tooltip
		{
			get{return tooltip;}
		}

		/// <summary>
		/// Render's the Label property as a string.
		/// </summary>
		/// <returns>The Label</returns>
		public override string ToString()
		{
			return label;
		}

		public int CompareTo(object obj)
		{
			if(obj is AutoCompleteItem)
			{
				// Culture-sensitive and case-sensitive ordering, unlike the case-insensitive
				// filter in the list.
				return label.CompareTo(((AutoCompleteItem)obj).Label);
			}
			// Anything that is not an item compares as equal rather than throwing.
			return 0;
		}
	}
}
