using System;
using System.Collections;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Collections.Specialized;


namespace Minomex.Editor
{	
	///<summary>
	/// A WinForms syntax highlighting Text editor
	///</summary>
	[LicenseProvider(typeof(EditorLicenseProvider))]
	public sealed class Editor : System.Windows.Forms.UserControl
	{
		#region Custom event handlers
		public event EventHandler OnPositionChanged;
		public event EventHandler OnModifiedChanged;
		/// <summary>
		/// These hide the base events so subscribers receive what the inner editBox raises, re-sent
		/// with this Editor as sender.
		/// </summary>
		public new event KeyPressEventHandler KeyPress;
		public new event EventHandler TextChanged;
		public new event KeyEventHandler KeyDown;
		public event EventHandler AutoCompleteOpen;
		public event EventHandler AutoCompleteClosed;
		#endregion

		#region member variables, constructor etc..

		private System.Windows.Forms.VScrollBar verticalScroll;
		private System.Windows.Forms.HScrollBar horizontalScroll;
		private System.Windows.Forms.Panel mainPanel;
		private EditBox editBox;
		private string filename = null;
		private bool modified = false;
		private MenuStyles contextMenuStyle = MenuStyles.Office;

		/// <summary>
		/// How many lines from the end is kept blank when scrolling fully down
		/// </summary>
		private const int blankLinesAtBottom = 10;
		/// <summary>
		/// Money... Show demo license text.
		/// </summary>
		private bool demo = true;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		
		/// <summary>
		/// editBox only exists after InitializeComponent, so the demo flag and the event hookups
		/// must come after that call.
		/// </summary>
		public Editor()
		{			
			SetStyle(ControlStyles.Selectable,true);
			SetStyle(ControlStyles.ContainerControl,true);

			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// Let the demo show a message..
			if(demo)
			{
				// With demo true, LicenseManager.Validate is never reached.
				editBox.demo = true;
			}
			else
			{
				editBox.demo = false;
				// Check for valid license..
				LicenseManager.Validate(typeof(Editor),this);
			}

			// Listen for events
			editBox.OnPositionChanged += new EventHandler(editBox_OnPositionChanged);
			editBox.OnScroll += new EventHandler(editBox_OnScroll);
			editBox.OnLineSizeChanged += new EventHandler(editBox_OnLineSizeChanged);
			editBox.AutoCompleteClosed += new EventHandler(editBox_AutoCompleteClosed);
			editBox.AutoCompleteOpen += new EventHandler(editBox_AutoCompleteOpen);
			editBox.KeyDown += new KeyEventHandler(editBox_KeyDown);
			editBox.KeyPress += new KeyPressEventHandler(editBox_KeyPress);

			// Default style
			SetHighlightStyle(Minomex.Editor.Styles.NONE);
		}
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion
		

		///<summary>Create and initialize the GUI components</summary>
		private void InitializeComponent()
		{
			this.editBox = new Minomex.Editor.EditBox();
			this.verticalScroll = new System.Windows.Forms.VScrollBar();
			this.horizontalScroll = new System.Windows.Forms.HScrollBar();
			this.mainPanel = new System.Windows.Forms.Panel();
			this.mainPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// editBox
			// 
			this.editBox.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.editBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.editBox.Location = new System.Drawing.Point(0, 0);
			this.editBox.Name = "editBox";
			this.editBox.Size = new System.Drawing.Size(592, 332);
			this.editBox.TabIndex = 0;
			this.editBox.TextModified +=new EventHandler(editBox_OnTextChanged);
			this.editBox.MouseWheel += new MouseEventHandler(editBox_MouseWheel);
			// 
			// verticalScroll
			// 
			this.verticalScroll.Dock = System.Windows.Forms.DockStyle.Right;
			this.verticalScroll.Location = new System.Drawing.Point(592, 0);
			this.verticalScroll.Name = "verticalScroll";
			this.verticalScroll.Size = new System.Drawing.Size(16, 332);
			this.verticalScroll.TabIndex = 1;
			this.verticalScroll.ValueChanged += new System.EventHandler(this.verticalScroll_ValueChanged);
			// 
			// horizontalScroll
			// 
			this.horizontalScroll.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.horizontalScroll.LargeChange = 50;
			this.horizontalScroll.Location = new System.Drawing.Point(0, 332);
			this.horizontalScroll.Name = "horizontalScroll";
			this.horizontalScroll.Size = new System.Drawing.Size(608, 16);
			this.horizontalScroll.TabIndex = 2;
			this.horizontalScroll.ValueChanged += new System.EventHandler(this.horizontalScroll_ValueChanged);
			// 
			// mainPanel
			// 
			this.mainPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.mainPanel.Controls.Add(this.editBox);
			this.mainPanel.Controls.Add(this.verticalScroll);
			this.mainPanel.Controls.Add(this.horizontalScroll);
			this.mainPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.mainPanel.Location = new System.Drawing.Point(1, 1);
			this.mainPanel.Name = "mainPanel";
			this.mainPanel.Size = new System.Drawing.Size(610, 350);
			this.mainPanel.TabIndex = 3;
			// 
			// Editor
			// 
			this.Controls.Add(mainPanel);
			this.DockPadding.All = 1;
			this.Name = "Editor";
			this.Size = new System.Drawing.Size(612, 352);
			this.mainPanel.ResumeLayout(false);
			this.ResumeLayout(false);
		}


		///<summary>
		/// Turns off some keys so that control can be passed to upper levels.
		///	
		///<para>Up, Down, Left, Right, Tab</para>
		///</summary>
		protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, Keys keyData)
		{
			// Masking with KeyCode drops Shift, Ctrl and Alt, so any combination with these keys
			// is matched. Returning true means base processing never sees them.
			Keys key = keyData & Keys.KeyCode;
			if (key == Keys.Down || key == Keys.Up || key == Keys.Left || key == Keys.Right)
				return true;
			if (key == Keys.Tab)
				return true;
			return base.ProcessCmdKey(ref msg, keyData);
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);
			HandleVerticalScrollBar();
			HandleHorizontalScrollBar();
		}

		/// <summary>
		/// Focus given to the UserControl is passed on to the inner edit box, which does the
		/// typing.
		/// </summary>
		protected override void OnGotFocus (EventArgs e)
		{
			editBox.Focus ();
			base.OnGotFocus (e);
		}

		#region Properties

		[Browsable(false)]
		public char[] Separators
		{
			get{ return editBox.Separators.GetAsCharArray(); }
		}

		[Browsable(false)]
		public int TotalLines
		{
			get { return editBox.TotalLines; }
		}

		[Browsable(false)]
		public bool CanUndo
		{
			get { return editBox.CanUndo; }
		}

		public override string Text
		{
			get	{ return editBox.Text; }
			set	{ editBox.Text = value; }
		}
		

		/// <summary>
		/// Determines the menu style for the context menu.
		/// <para>Default is Office</para>
		/// </summary>
		[Category("Appearance")]
		[Description("Sets the display style for editor context menu.")]
		public Editor.MenuStyles ContextMenuStyle
		{
			get	{ return contextMenuStyle; }
			set	{ contextMenuStyle = value; editBox.ContextMenuStyle = value; }
		}

		/// <summary>
		/// Used to display line numbers in the beginning of a line.
		/// </summary>
		[Category("Appearance"), Description("Gets or sets whether line numbers will be displayed.")]
		public bool LineNumbers
		{
			get	{ return editBox.ShowLineNumbers; }
			set	{ editBox.ShowLineNumbers = value; }
		}

		[Browsable (false)] 
		public string SelectedText
		{
			get	{ return editBox.SelectedText; }
		}

		[Browsable (false)] 
		public bool Modified
		{
			get	{ return modified; }
		}

		[Browsable (false)] 
		public int Line
		{
			// CaretLine is zero-based and Line is one-based, so a caret on the first line reports
			// 1.
			get	{ return editBox.CaretLine + 1; }
		}

		[Browsable (false)] 
		public int Column
		{
			get	{ return editBox.CaretColumn + 1; }
		}

		[Browsable(false)]
		public Encoding Encoding
		{
			get{ return editBox.Encoding; }
		}


		[Category("Behavior"), Description("Preserve indentation when creating new line. Appropriate for code editors.")]
		public bool AutoIndent
		{
			get{ return editBox.AutoIndent; }
			set{ editBox.AutoIndent = value; }
		}

		[Category("Appearance")]
		[Description("Selected text background color.")]
		public Color SelectionColor
		{
			get{ return editBox.SelectionColor; }
			set{ editBox.SelectionColor = value; }
		}

		[Category("Appearance")]
		[Description("Gets or sets the color for displaying line numbers")]
		public Color LineNumbersColor
		{
			get	{ return editBox.LineNumbersColor; }
			set	{ editBox.LineNumbersColor = value; }
		}

		public override Color BackColor
		{
			get { return editBox.BackColor; }
			set { editBox.BackColor = value; }
		}

		public override Color ForeColor
		{
			get { return editBox.ForeColor; }
			set { editBox.ForeColor = value; }
		}

		[Browsable(false)]
		public new Image BackgroundImage
		{
			get { return base.BackgroundImage; }
		}

		[Browsable(false)]
		public new Cursor Cursor
		{
			get { return editBox.Cursor; }
		}

		/// <summary>
		/// Gets or sets the font type of the text editing area.
		/// <para>Font.FontFamily recommended to be either 'Courrier New', 'Courier' or 'MS Gothic' </para>
		/// <para>If the editor misbehaves try changing the font.</para>
		/// </summary>
		public override Font Font
		{
			get { return editBox.Font; }
			set { editBox.Font = value; }
		}

		[Browsable(false)]
		public string Filename
		{
			get { return filename; }
		}

		/// <summary>
		/// Length of the TAB character.
		/// </summary>
		[Category("Behavior")]
		[Description("The equivalent width of TAB key.")]
		public int TabLength
		{
			get	{ return editBox.TabLength; }
			set	{ editBox.TabLength = value; }
		}

		/// <summary>
		/// Sets the editor to read-only mode.
		/// </summary>
		[Category("Behavior"), Description("Is text in read-only mode.")]
		public bool ReadOnly
		{
			get	{ return editBox.ReadOnly; }
			set	{ editBox.ReadOnly = value; }
		}
		
		/// <summary>
		/// Draws spaces and tabs with markers so that they can be visibly distinguished.
		/// </summary>
		[Category("Behavior")]
		[Description("Show blanks with special marks.")]
		public bool ShowSpacesAndTabs
		{
			get	{ return editBox.ShowSpacesAndTabs; }
			set	{ editBox.ShowSpacesAndTabs = value; }
		}
	

		#endregion

		#region Code

		///<summary>Keep scrollbar value up to date with the caret location</summary>
		private void editBox_OnScroll(object sender, EventArgs e)
		{
			// Setting Value above Maximum throws ArgumentOutOfRangeException, and StartLine can
			// run past the scroll range.
			verticalScroll.Value = Math.Min(verticalScroll.Maximum, editBox.StartLine);      
			horizontalScroll.Value = editBox.HorizontalOffset;			
		}

		///<summary>Scroll through text</summary>
		private void verticalScroll_ValueChanged(object sender, EventArgs e)
		{
			// Write back only when the values differ, so a Value set from editBox_OnScroll does
			// not assign StartLine again.
			if (editBox.StartLine != verticalScroll.Value)
			{
				editBox.StartLine = verticalScroll.Value;
			}
			// Maximum line charracter length can change
			HandleHorizontalScrollBar();
		}
				
		///<summary>Scroll horizontally</summary>
		private void horizontalScroll_ValueChanged(object sender, EventArgs e)
		{
			if (editBox.HorizontalOffset != horizontalScroll.Value)
			{
				editBox.HorizontalOffset = horizontalScroll.Value;
			}
		}

		/// <summary>
		/// Ajust scrollbars and forward the event properly-
		/// </summary>
		private void editBox_OnTextChanged(object sender, EventArgs e)
		{
			HandleVerticalScrollBar();
			HandleHorizontalScrollBar();
			if (TextChanged != null)
			{
				TextChanged (this, e);
			}
			if (OnPositionChanged != null)
			{
				OnPositionChanged (this, e);
			}
			// Raise the OnModifiedChanged event.
			if (modified == false)
			{
				modified = true;
				if (OnModifiedChanged != null)
				{
					OnModifiedChanged(this,e);
				}
			}
		}
		
		///<summary>Scrolls vertical scrollbar when mouseweel moves</summary>
		private void editBox_MouseWheel(object sender, MouseEventArgs e)
		{
			// e.Delta / No. of Scrolls 120
			int lines = e.Delta * SystemInformation.MouseWheelScrollLines / 120;
			// Delta is 120 per wheel notch and positive when rolling away from the user, which
			// scrolls up. Multiplying before dividing keeps partial deltas: 40 * 3 / 120 = 1 line.
			if (lines > 0)
			{
				verticalScroll.Value = Math.Max(0, verticalScroll.Value - lines);
			}
			else
			{
				// Scrolling down stops half a LargeChange short of Maximum: Maximum 81 and
				// LargeChange 10 give at most 76. Math.Max keeps the result at 0 or more when
				// Maximum is small.
				verticalScroll.Value = Math.Max(0, Math.Min(verticalScroll.Maximum - verticalScroll.LargeChange/2, verticalScroll.Value - lines));
			}
		}

		/// <summary>
		/// Handle OnPositionChanged event from the EditBox.
		/// </summary>
		private void editBox_OnPositionChanged(object sender, EventArgs e)
		{
			if (OnPositionChanged != null)
			{
				OnPositionChanged (this, e	);
			}
		}


		///<summary>Resize scroll bars so that they ar 'proportional' to visible area.</summary>
		private void HandleVerticalScrollBar()
		{
			// Example: 100 total lines, 30 visible gives LargeChange 10 and Maximum 100 - 30 + 10
			// + 1 = 81.
			if (editBox.TotalLines >= editBox.VisibleLines)
			{
				verticalScroll.LargeChange = Math.Min (blankLinesAtBottom, editBox.VisibleLines);
				verticalScroll.Maximum = editBox.TotalLines - editBox.VisibleLines + Math.Min (blankLinesAtBottom, editBox.VisibleLines) + 1; 
			}
			else
			{
				// When every line fits, the view returns to the top and the range collapses to 0.
				verticalScroll.Value = 0;
				verticalScroll.LargeChange = blankLinesAtBottom;
				verticalScroll.Maximum = 0; 
			}
		}


		/// <summary>
		/// The value of the horizontal scroll bar can exceed the maximum value!!
		/// <para>Reported also by others...</para>
		/// </summary>
		private void HandleHorizontalScrollBar()
		{
			// Maximum is the overflow of the longest line beyond editBox.Width, plus LargeChange.
			// Example: 800 and 592 with LargeChange 50 give 208 + 50 = 258.
			horizontalScroll.Maximum = Math.Max(editBox.GetMaximumLineLength() - editBox.Width,0) + horizontalScroll.LargeChange;
		}

		private void editBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (KeyDown != null)
			{
				KeyDown (this, e);
			}
		}

		private void editBox_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (KeyPress != null)
			{
				KeyPress (this, e);
			}
		}

		private void editBox_AutoCompleteClosed(object sender, EventArgs e)
		{
			if (AutoCompleteClosed != null)
			{
				AutoCompleteClosed (this, e);
			}
		}

		private void editBox_AutoCompleteOpen(object sender, EventArgs e)
		{
			if (AutoCompleteOpen != null)
			{
				AutoCompleteOpen (this, e);
			}
		}
		#endregion Code

		///<summary>Ensure scrollbar values after total lines have changed</summary>
		private void editBox_OnLineSizeChanged(object sender, EventArgs e)
		{
			HandleVerticalScrollBar();
			HandleHorizontalScrollBar();
		}

		
		#region File/Edit operations


		///<summary>Load specified text file</summary>
		public void LoadFile (string path)
		{
			// filename and modified change only after the load succeeds, and OnModifiedChanged is
			// not raised here.
			editBox.LoadFile(path);
			filename = path;
			modified = false;
		}
		
		public void Save()
		{
			// Without a loaded file this does nothing. Save(path) does not store path in Filename.
			if (filename != null)
			{
				Save(filename, this.Encoding);
			}
		}

		public void Save(string path)
		{
			Save(path, this.Encoding);
		}

		public void Save(string path, Encoding enc)
		{
			// append is false, so an existing file is overwritten.
			StreamWriter sw = new StreamWriter(path, false, enc);
			try
			{
				// Line breaks are written as CRLF: "a\nb" is saved as "a\r\nb".
				sw.Write(editBox.Text.Replace("\n","\r\n"));
			}
			finally
			{
				sw.Close();
			}
			// Like the text-change handler, the event fires only on an actual state change.
			if (modified)
			{
				modified = false;
				if (OnModifiedChanged != null)
				{
					OnModifiedChanged(this, new EventArgs());
				}
			}
		}

		public void SelectAll()
		{
			editBox.SelectAll();
		}

		public void Paste()
		{
			editBox.Paste();
		}
		
		public void Cut()
		{
			editBox.Cut();
		}

		public void Copy()
		{
			editBox.Copy();
		}

		public void Undo()
		{
			editBox.Undo();
		}

		///<summary>Scrolls so that caret is visible</summary>
		public void ScrollToCaret()
		{
			editBox.ScrollToCaret();
			editBox.Focus();
		}

		/// <summary>
		/// Sets the caret to the specified line and column and makes it visible.
		/// </summary>
		public void SetCaretLocation(int line, int column)
		{
			editBox.SetCaretLocation(line, column);
			// ScrollToCaret also moves focus to the edit box.
			ScrollToCaret();
		}
		#endregion

		#region Syntax highlight

		public void SetHighlightStyle(Styles style)
		{
			// Separators, descriptors and case sensitivity are replaced together, so no part of a
			// previous style remains.
			editBox.Separators = HighlightStyles.GetSeparators(style);
			editBox.HighlightDescriptors = HighlightStyles.GetHighlightDescriptors(style);
			editBox.CaseSensitive = HighlightStyles.GetCaseSensitive(style);
		}

		public void SetHighlightStyle(string filename)
		{
			// load xml
			System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
			// With no resolver, no external DTDs or entities are fetched while loading.
			xmlDoc.XmlResolver = null;
			try
			{
				xmlDoc.Load(filename);
				SetHighlightStyle(xmlDoc);
			}
			catch (Exception exc)
			{
				// Any load or parse failure falls back to the NONE style and shows a message; no
				// exception reaches the caller.
				this.SetHighlightStyle(Styles.NONE);
				MessageBox.Show (exc.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		
		public void SetHighlightStyle(System.Xml.XmlDocument document)
		{
			// The root element must be highlightDefinition; an XML declaration or comment may come
			// before it. A failure in any step resets all three settings to NONE.
			try
			{
				// ensure its a valid xml structure
				if (document.DocumentElement.Name != 	"highlightDefinition")
					throw new Exception("Syntax document is not in a correct format.");

				// parse xml
				editBox.Separators = HighlightStyles.ReadSeparators(document);
				editBox.CaseSensitive = HighlightStyles.ReadCaseSensitive(document);
				editBox.HighlightDescriptors = HighlightStyles.ReadDescriptors (document);
			}
			catch (Exception exc)
			{
				this.SetHighlightStyle(Styles.NONE);
				MessageBox.Show (exc.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		public void SetAutoCompleteItems (StringCollection words)
		{
			editBox.SetAutoCompleteItems(words);
		}

		public void SetAutoCompleteItems(AutoCompleteItem[] items, ImageList imageList)
		{
			editBox.SetAutoCompleteItems(items, imageList);
		}

		public void ShowAutoComplete()
		{
			editBox.ShowAutoComplete();
		}

		public string FindLastWord()
		{
			// Find token starting from caret position..
			
			if (editBox.CaretLine == editBox.Lines.Length)
			{
				return string.Empty;
			}
			string line = editBox.Lines[editBox.CaretLine];
			string word = "";
			// n is the caret column, or the line length when the caret is past the line end.
			// Example: "int foo" with caret at 7 collects "oof ", which reverses and trims to
			// "foo". A caret at column 0 or 1 returns "".
			int n = (line.Length > editBox.CaretColumn) ? editBox.CaretColumn : line.Length;
			if (n > 1)
			{
				char character = '\x0';
				while (character != ' ' && character != '\n' && n > 0) // avoid problem when clicking down
				{
					n--;
					character = line[n];
					word += character;
				}
				char[] characters = word.ToCharArray();
				Array.Reverse (characters);
				word = new string (characters);
			}
			return word.Trim();
		}

		public string FindLastToken(int offset)
		{
			return FindLastToken (offset, null);
		}

		public string FindLastToken(int offset, char[] ignoreChars)
		{
			// Find token starting from caret position..

			if (editBox.CaretLine == editBox.Lines.Length)
			{
				return string.Empty;
			}
			
			// offset skips that many characters before the caret. If the start lies outside the
			// line, the result is an empty string.
			if (editBox.CaretColumn - 1 - offset < 0 || editBox.CaretColumn - 1 - offset > editBox.Lines[editBox.CaretLine].Length)
			{
				return string.Empty;
			}

			ArrayList ignoreList = (ignoreChars == null)?new ArrayList():new ArrayList(ignoreChars);

			string line = editBox.Lines[editBox.CaretLine];
			string token = "";
			int n = editBox.CaretColumn - offset;
			// caret minus offset must be at least 2, so a token starting at column 1 is not
			// returned.
			if (n > 1)
			{
				n--;
				char character = line[n];
				// A character in ignoreChars stays in the token even if it is a separator.
				// Example: with '.' a separator and ignored, "a.b" with caret at 3 returns "a.b".
				while ((ignoreList.Contains(character) || !editBox.Separators.Contains(character)) && n > -1) // avoid problem when clicking down
				{
					token += character;
					n--;
					if (n < 0)
						break;

					character = line[n];
				}
				char[] characters = token.ToCharArray();
				Array.Reverse (characters);
				token = new string (characters);
			}
			return token.Trim();
		}

		/// <summary>
		/// Find and replace all occurrences at once. 
		/// </summary>
		/// <param name="oldText"></param>
		/// <param name="newText"></param>
		/// <returns>Replace count</returns>
		public int Replace(string oldText, string newText)
		{
			return editBox.Replace(oldText, newText);
		}

		public int Find(string searchText, int position)
		{
			return editBox.Find(searchText, position);
		}

		#endregion Syntax highlight


		#region Classes

		public enum MenuStyles
		{
			Classic = 0,
			Office = 1
		}

		#endregion
	}
}
