/*
 * An owner-drawn list box that shows AutoCompleteItem entries, keeps only those whose label starts
 * with the filter text regardless of case, and paints each row with an optional image from an
 * ImageList. Setting Content replaces the candidates, clears the filter and rebuilds the visible
 * Items; setting Filter rebuilds them from the current content. Selecting a row sets the control's
 * tooltip to that item's text, and a double-click with a selection calls AcceptAutoCompleteItem on
 * the parent, which is cast to EditBox.
 */
using System;
using System.Collections;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Minomex.Editor
{
	internal class AutoCompleteList : ListBox
	{
		#region Private Members

		private ToolTip toolTip;

		private string filterString = string.Empty;
		private ImageList imageList = null;

		/// <summary>
		/// Holds every candidate, while Items holds only the filtered subset; every element must be
		/// an AutoCompleteItem because UpdateView casts each one in its foreach.
		/// </summary>
		private ArrayList content = new ArrayList();

		private System.ComponentModel.IContainer components;

		#endregion

		#region Constructor

		public AutoCompleteList()
		{
			this.Size = new Size(200, 100);
			this.Location = new Point(50, 50);
			this.Font = new Font("Tahoma", 8.25f);
			this.BorderStyle = BorderStyle.FixedSingle;
			// Variable owner drawing makes the list call OnMeasureItem and OnDrawItem for each row
			// instead of drawing the text itself.
			this.DrawMode = DrawMode.OwnerDrawVariable;
			this.Cursor = Cursors.Default;

			toolTip = new ToolTip();

			this.MouseDown +=new MouseEventHandler(this_MouseDown);
			this.SelectedIndexChanged+=new EventHandler(AutoCompleteList_SelectedIndexChanged);
		}
		#endregion

		#region Properties

		public ImageList ImageList
		{
			get
			{
				return imageList;
			}
			set
			{
				imageList = value;
			}
		}

		public string Filter
		{
			get
			{
				return filterString;
			}
			set
			{
				filterString = value;
				UpdateView();
			}
		}

		public ArrayList Content
		{
			get
			{
				return content;
			}
			set
			{
				content = value;
				// The filter is cleared before rebuilding so a newly assigned list shows all of
				// its items, since UpdateView reads filterString.
				filterString = string.Empty;
				UpdateView();
			}
		}

		#endregion

		#region Methods

		internal void UpdateView()
		{
			Items.Clear();

			foreach(AutoCompleteItem item in content)
			{
				// A null or empty filter shows every item; for example, the filter "st" keeps
				// "String" and "stack" but drops "Test".
				if(filterString!=null && filterString!=string.Empty)
				{
					// change it to ignore case
					if(item.Label.ToUpper().StartsWith(filterString.ToUpper()))
					{
						Items.Add(item);
					}
				}
				else
				{
					Items.Add(item);
				}
			}

			Refresh();
		}

		protected override void OnDrawItem(DrawItemEventArgs e)
		{
			// A negative index comes when there is no item to paint, so nothing is drawn.
			if(e.Index < 0)
				return;

			AutoCompleteItem item = this.Items[e.Index] as AutoCompleteItem;

			if(imageList == null)
			{
				// draw without images

				if((e.State & DrawItemState.Selected) == DrawItemState.Selected)
				{
					e.Graphics.FillRectangle(SystemBrushes.Highlight, e.Bounds);
					StringFormat sf = new StringFormat();
					sf.LineAlignment = StringAlignment.Center;
					e.Graphics.DrawString(item.Label, e.Font, SystemBrushes.HighlightText, e.Bounds, sf);						
					sf.Dispose();
				}
				else
				{
					e.Graphics.FillRectangle(SystemBrushes.Window, e.Bounds);
					StringFormat sf = new StringFormat();
					sf.LineAlignment = StringAlignment.Center;
					e.Graphics.DrawString(item.Label, e.Font, Brushes.Black, e.Bounds, sf);						
					sf.Dispose();
				}
				return;
			}

			// need to use imagelist

			// the bounds of the image area, if there is one
			Rectangle imageBounds = new Rectangle( e.Bounds.Left+1, e.Bounds.Top+1, 14, 14);
			// the bounds of the label
			Rectangle labelBounds = new Rectangle(
				( e.Bounds.Left + e.Bounds.Height + 2), e.Bounds.Top, 
				(e.Bounds.Width - e.Bounds.Height - 2), e.Bounds.Height);

			// The label starts after a square as wide as the row height; with the 16-pixel rows
			// from OnMeasureItem it begins 18 pixels in, and the 14 by 14 image sits 1 pixel
			// inside the row's corner.
			if((e.State & DrawItemState.Selected) == DrawItemState.Selected)
			{
				e.Graphics.FillRectangle(SystemBrushes.Highlight, e.Bounds);
				// A negative index, such as the default -1, or one past the list's end draws no
				// image, but the label keeps its shifted position.
				if(item.ImageIndex>=0 && item.ImageIndex<imageList.Images.Count)
				{
					e.Graphics.DrawImage(
						imageList.Images[item.ImageIndex],
						imageBounds);
				}

				StringFormat sf = new StringFormat();
				sf.LineAlignment = StringAlignment.Center;
				e.Graphics.DrawString(item.Label, e.Font, SystemBrushes.HighlightText, labelBounds, sf);						
				sf.Dispose();
			}
			else
			{
				e.Graphics.FillRectangle(SystemBrushes.Window, e.Bounds);

				if(item.ImageIndex>=0 && item.ImageIndex<imageList.Images.Count)
				{
					e.Graphics.DrawImage(
						imageList.Images[item.ImageIndex],
						imageBounds);
				}

				StringFormat sf = new StringFormat();
				sf.LineAlignment = StringAlignment.Center;
				e.Graphics.DrawString(item.Label, e.Font, Brushes.Black, labelBounds, sf);						
				sf.Dispose();
			}
		}

		#endregion

		#region OnMeasureItem

		protected override void OnMeasureItem(MeasureItemEventArgs e)
		{
			// A fixed 16-pixel height fits the 14-pixel image with a 1-pixel margin above and
			// below.
			e.ItemHeight = 16;
			e.ItemWidth = this.Width;
		}

		#endregion

		#region Component Designer Generated Code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();

			this.toolTip = new ToolTip(components);
		}
		#endregion

		#region Events

		private void this_MouseDown(object sender, MouseEventArgs e)
		{
			// Clicks equals 2 on a double-click, so a single click only changes the selection.
			if(this.SelectedIndices.Count > 0 && e.Clicks == 2)
			{
				((EditBox)this.Parent).AcceptAutoCompleteItem();
			}
		}

		private void AutoCompleteList_SelectedIndexChanged(object sender, EventArgs e)
		{
			// SelectedIndex is -1 when the selection is cleared, and the earlier tooltip is left
			// unchanged.
			if(this.SelectedIndex >= 0)
			{
				AutoCompleteItem item = (this.SelectedItem as AutoCompleteItem);
				toolTip.SetToolTip(this, item.Tooltip);
			}
		}

		#endregion
	}
}
