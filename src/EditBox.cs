/*
 * A Windows Forms control that edits text line by line and paints it with syntax highlighting, a
 * caret, a selection, a search marker, optional line numbers and an auto-complete list. The text
 * lives in a FileAgent; each edit writes to it and then either patches the lines array in place or
 * reloads it with LoadLines, and finishes with OnTextModified. OnTextModified stops any running
 * background parse, parses the visible lines at once and starts a new thread for a full parse.
 * Both passes build per-line lists of Segment objects with pixel positions, which painting, hit
 * testing and caret placement all read. Keyboard input arrives through ProcessCmdKey and
 * OnKeyPress, mouse drags build the selection and drive a scroll timer, and most editing commands
 * first push a whole-text snapshot for Undo.
 */
#region Using directives

using System;
using System.Text;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Threading;

#endregion

namespace Minomex.Editor
{
	/// <summary>
	/// Positions are kept in two forms. Text positions are line and column, where the line may
	/// equal lines.Length to mean the empty place after the last line. Pixel positions have an x
	/// that already includes leftOffset and is shifted left by horizontalOffset when drawn, and a
	/// row y of (line - startLine) * lineHeight.
	/// </summary>
	internal class EditBox : UserControl
	{
        #region fields

        /// <summary>
        /// Holds the text. Edits that change the line count write here and then call LoadLines;
        /// single-line edits write here and also patch the lines array directly, so both stay
        /// equal.
        /// </summary>
        private FileAgent               fileAgent;
        /// <summary>
        /// Snapshot of the FileAgent's lines, read by parsing, painting and every caret
        /// computation. The caret line ranges from 0 to lines.Length inclusive.
        /// </summary>
        private string[]                lines;
        /// <summary>
        /// Kept ordered, with the start before the end, by CreateSelection; Clear(line, column)
        /// collapses it to the caret. Its EndLine can equal lines.Length after SelectAll, and the
        /// painting and copying code checks for that.
        /// </summary>
        private Selection               selection;
        /// <summary>
        /// Single-line highlight set by Find. OnTextModified clears it, so any edit removes the
        /// search mark.
        /// </summary>
        private Selection               marker;
        private EventHandler            textModified;
        private bool                    autoIndent;
        private int                     tabLength;
        /// <summary>
        /// tabString is tabLength spaces, used to draw and measure a tab. tabStringSigned, set with
        /// it, has the same length, so tab widths do not change when marks are shown.
        /// </summary>
        private string                  tabString;
        private string                  tabStringSigned;
        /// <summary>
        /// Painting uses textPaintingFormat. measuringFormat is a separate copy because
        /// CalculateStringWidth sets measurable ranges on it, from the parse thread as well.
        /// </summary>
        private StringFormat            textPaintingFormat;
        private StringFormat            measuringFormat;
        /// <summary>
        /// One ArrayList of Segment per line, replaced as a whole by each parse. An entry is null
        /// for a line that no parse has reached, and the array can be shorter than lines until the
        /// next parse ends.
        /// </summary>
        private ArrayList[]             segments;
        private bool                    readOnly;
        private bool                    showSpacesAndTabs;
        private bool                    caseSensitive;
        /// <summary>
        /// Very wide layout box for MeasureCharacterRanges, so a measured line never wraps and its
        /// width is the right edge of one range.
        /// </summary>
        private RectangleF              formatRectangle;
        /// <summary>
        /// The same ThreadStart is reused for each new parsing thread that OnTextModified starts.
        /// </summary>
        private ThreadStart             parsingThreadStart;
        private Thread                  parsingThread;
        /// <summary>
        /// Polled by the full parse once per line. StopParsing sets it, waits for the thread and
        /// then resets it.
        /// </summary>
        private bool                    stopParsing;
        /// <summary>
        /// Set to true only when a parse pass runs to its end. ParseAll repaints only when it is
        /// set.
        /// </summary>
        private bool                    parsingCompleted;
        private EventHandler            onLineSizeChanged;
        private EventHandler            onScroll;
        private EventHandler            onPositionChanged;
		/// <summary>
		/// Index of the first line shown at the top of the control.
		/// </summary>
		private int                     startLine;
		/// <summary>
		/// Height / lineHeight + 1, so a partly shown bottom row is counted too.
		/// </summary>
		private int                     numberOfVisibleLines;
		/// <summary>
		/// Horizontal scroll in pixels, subtracted from every x when painting and added back in hit
		/// testing.
		/// </summary>
		private int                     horizontalOffset;
        /// <summary>
        /// Set to 1 (up) or 2 (down) by a drag above or below the control and read by
        /// scrollTimer_Tick.
        /// </summary>
        private int                     scrollDirection;
        private System.Windows.Forms.Timer scrollTimer;
        /// <summary>
        /// While true, OnPaint returns without drawing. Edits set it while lines, segments and
        /// caret disagree, and clear it before OnTextModified.
        /// </summary>
        private bool                    suspendPainting;
        private Font                    defaultFont;
        private Color                   foregroundColor;
        private Brush                   fontBrush;
        private Color                   backgroundColor;
        private Brush                   backgroundBrush;
        private Color                   selectionColor;
        private Brush                   selectionBrush;
        private Brush                   markerBrush;

        /// <summary>
        /// Used only by PaintLicenseNote, which runs only when demo is set.
        /// </summary>
        private Brush                   licenseBrush;
        private Font                    licenseFont;

        private HighlightDescriptorCollection   highlightDescriptors;
        private SeparatorCollection             separators;
		/// <summary>
		/// Height of the tallest font among the default font and the descriptor fonts, in whole
		/// pixels. It sets each row's height.
		/// </summary>
		private int                     lineHeight;
		/// <summary>
		/// X where text starts: 4 without line numbers, or the gutter width computed in
		/// OnTextModified. Every segment's Left starts from it, so a change needs a new parse.
		/// </summary>
		private int                     leftOffset;
        /// <summary>
        /// Created once in the constructor and used for all text measuring, including from the
        /// parse thread; CalculateStringWidth locks on it.
        /// </summary>
        private Graphics                controlGraphics;
        private bool                    showLineNumbers;
        private Color                   lineNumbersColor;
        private Brush                   lineNumbersBrush;
        /// <summary>
        /// Average width of one character, used only when monospaced is true, to measure text by
        /// counting characters.
        /// </summary>
        private float                   characterWidth;
        /// <summary>
        /// True only when the default font is fixed-pitch and every descriptor uses that same font.
        /// Widths are then computed arithmetically instead of with GDI+ measuring.
        /// </summary>
        private bool                    monospaced;
        private System.Windows.Forms.Timer  blinkTimer;
        /// <summary>
        /// Toggled by the blink timer; OnPaint draws the caret only while it is true.
        /// </summary>
        private bool                        paintCaret;
        private Caret                       caret;
        /// <summary>
        /// Anchor of a keyboard selection, with X holding a line and Y a column.
        /// </summary>
        private Point                       selectionStart;
        private bool                        isMouseDown;
        /// <summary>
        /// Anchor of a mouse drag, set on left button down, with X holding a line and Y a column.
        /// </summary>
        private Point                       mouseStartPoint;
        private AutoCompleteList            autoCompleteList;
        /// <summary>
        /// While the list is shown, Enter, Space, Tab, Up, Down and Escape act on the list instead
        /// of the text.
        /// </summary>
        private bool                        autoCompleteShown;
        private EventHandler                autoCompleteClosed;
        private EventHandler                autoCompleteOpen;
        private ContextMenu                 contextMenu;

        private Brush                   menuBackgroundBrush;
        private Brush                   menuSideBrush;
        private Brush                   menuActiveFontBrush;
        private Brush                   menuSelectedBrush;
        private ImageList               menuImages;

        /// <summary>
        /// Maximum number of snapshots kept; set to 100 in the constructor.
        /// </summary>
        private int                     undoStackSize;
        /// <summary>
        /// UndoInfo snapshots with the oldest at index 0. Undo pops from the end, and PrepareUndo
        /// drops the oldest one past undoStackSize.
        /// </summary>
        private ArrayList               undoStack;

        /// <summary>
        /// When set, OnPaint also draws a fixed note over the text.
        /// </summary>
        internal bool                   demo;

        private System.ComponentModel.IContainer components;

        #endregion

        #region constructor

        /// <summary>
        /// Starts with no text, plain-text highlighting and the default font and colours.
        /// </summary>
        public EditBox()
        {
            // InitializeComponent creates the components container, which also receives
            // scrollTimer further down, and the blink timer.
            this.InitializeComponent();
            this.CreateContextMenu();

            // LoadLines must run before anything reads lines.Length, which the painting and
            // parsing below do.
            this.fileAgent = new FileAgent();
            this.LoadLines();
            this.selection = new Selection();
            this.marker = new Selection();
            this.caret = new Caret();
            this.undoStack = new ArrayList();
            this.undoStackSize = 100;
            // An empty segment array lets painting and GetPhysicalPosition run before the first
            // parse.
            this.segments = new ArrayList[0];
            // The separators and descriptors of the plain style, with no keywords.
            this.separators = HighlightStyles.GetSeparators(Styles.NONE);
            this.highlightDescriptors = HighlightStyles.GetHighlightDescriptors(Styles.NONE);

            this.defaultFont = HighlightStyles.DefaultFont;
            this.foregroundColor = SystemColors.WindowText;
            this.fontBrush = new SolidBrush(this.foregroundColor);
            this.backgroundColor = SystemColors.Window;
            this.backgroundBrush = new SolidBrush(this.backgroundColor);
            this.selectionColor = Color.LightSteelBlue;
            this.selectionBrush = new SolidBrush(this.selectionColor);
            this.markerBrush = new SolidBrush(Color.FromArgb(96, Color.Orange));
            this.lineNumbersColor = Color.Gray;
            this.lineNumbersBrush = new SolidBrush(this.lineNumbersColor);
            this.licenseBrush = new SolidBrush(Color.FromArgb(128, Color.Gray));
            this.licenseFont = new Font("Tahoma", 8.25f);
            this.menuBackgroundBrush = new SolidBrush(SystemColors.Menu);
            this.menuSideBrush = new SolidBrush(SystemColors.Control);
            this.menuActiveFontBrush = new SolidBrush(SystemColors.MenuText);
            this.menuSelectedBrush = new SolidBrush(Color.LightSteelBlue);

            // GenericTypographic with MeasureTrailingSpaces makes trailing spaces count in
            // measured widths. Without it, a segment ending in spaces would be measured short, and
            // the next segment would be drawn over those spaces.
            this.textPaintingFormat = new StringFormat(StringFormat.GenericTypographic);
            this.textPaintingFormat.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            this.measuringFormat = new StringFormat(this.textPaintingFormat);
            this.formatRectangle = new RectangleF(0, 0, 1000000, 1000);
            // The graphics object must exist before the measurements below. AnalyzeFonts and
            // CalculateLineHeight both depend on the font and descriptor fields set above.
            this.controlGraphics = this.CreateGraphics();
            this.characterWidth = this.CalculateCharacterWidth();
            this.AnalyzeFonts();
            this.CalculateLineHeight();
            this.leftOffset = 4;
            // The TabLength setter builds the tab strings and runs the first full parse
            // synchronously, so it must come after leftOffset and the measurements are set.
            this.TabLength = 4;

            this.parsingThreadStart = new ThreadStart(this.ParseAll);
            this.scrollTimer = new System.Windows.Forms.Timer(this.components);
            // While a drag stays above or below the control, each 100 ms tick scrolls one line.
            this.scrollTimer.Interval = 100;
            this.scrollTimer.Tick += new EventHandler(this.scrollTimer_Tick);

            // The list is a hidden child control. Its key presses are forwarded to OnKeyPress, so
            // typing goes on into the text while the list has focus.
            this.autoCompleteList = new AutoCompleteList();
            this.autoCompleteList.Visible = false;
            this.autoCompleteList.KeyPress += new KeyPressEventHandler(this.autoCompleteList_KeyPress);
            this.Controls.Add(this.autoCompleteList);
        }

        #endregion

        #region events

        /// <summary>
        /// Raised at the end of OnTextModified, after the visible lines are parsed and the
        /// background parse has started. Each accessor of this and the following events is marked
        /// Synchronized, so it runs under a lock on the control itself.
        /// </summary>
        public event EventHandler TextModified
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.textModified += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.textModified -= value; }
        }

        /// <summary>
        /// Raised when the font or the descriptors change, because lineHeight and
        /// numberOfVisibleLines may have changed.
        /// </summary>
        internal event EventHandler OnLineSizeChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.onLineSizeChanged += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.onLineSizeChanged -= value; }
        }

        /// <summary>
        /// Raised when startLine or horizontalOffset changes through scrolling, dragging or paging.
        /// </summary>
        internal event EventHandler OnScroll
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.onScroll += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.onScroll -= value; }
        }

        /// <summary>
        /// Raised after the caret moves through the mouse, the keys, SetCaretLocation, Undo or the
        /// Text setter.
        /// </summary>
        internal event EventHandler OnPositionChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.onPositionChanged += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.onPositionChanged -= value; }
        }

        internal event EventHandler AutoCompleteClosed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.autoCompleteClosed += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.autoCompleteClosed -= value; }
        }

        internal event EventHandler AutoCompleteOpen
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.autoCompleteOpen += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.autoCompleteOpen -= value; }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Caculates the width of the character in the font currently applied to the text
        /// </summary>
        private float CalculateCharacterWidth()
        {
            // Measures five 'm' and divides by five. For example, a width of 36.0 px for five
            // characters gives 7.2 px each, which the monospaced path multiplies by a character
            // count.
            return (this.controlGraphics.MeasureString("mmmmm", this.defaultFont, 1000000, 
                this.textPaintingFormat).Width / 5.0f);
        }

        private void AnalyzeFonts()
        {
            // A proportional default font rules out the fast path at once.
            if (!IsMonospaced(this.defaultFont))
            {
                this.monospaced = false;
                return;
            }

            // A descriptor whose font differs from the default font in any way, such as bold, also
            // rules it out, because its characters may be wider.
            foreach (HighlightDescriptor item in this.highlightDescriptors)
            {
                if (!item.Font.Equals(this.defaultFont))
                {
                    this.monospaced = false;
                    return;
                }
            }

            this.monospaced = true;            
        }
        
        /// <summary>
        /// A font counts as monospaced when five 'm' and five 'i' have the same width.
        /// </summary>
        private bool IsMonospaced(Font font)
        {
            SizeF wideSize = this.controlGraphics.MeasureString("mmmmm", font, 1000000, 
                this.textPaintingFormat);
            SizeF narrowSize = this.controlGraphics.MeasureString("iiiii", font, 1000000, 
                this.textPaintingFormat);

            // The widths are compared exactly; any difference, however small, counts as
            // proportional.
            return (narrowSize.Width == wideSize.Width);
        }

        /// <summary>
        /// Builds the three context menu items, each drawn by MenuItem_DrawItem and sized by
        /// MenuItem_MeasureItem. The ContextMenuStyle setter can later turn owner drawing off.
        /// </summary>
        private void CreateContextMenu()
        {
            MenuItem cutMenuItem = new MenuItem("Cut", new EventHandler(this.cutMenuItem_Click), 
                Shortcut.CtrlX);
            cutMenuItem.DrawItem += new DrawItemEventHandler(this.MenuItem_DrawItem);
            cutMenuItem.MeasureItem += new MeasureItemEventHandler(this.MenuItem_MeasureItem);
            cutMenuItem.OwnerDraw = true;
            MenuItem copyMenuItem = new MenuItem("Copy", new EventHandler(this.copyMenuItem_Click), 
                Shortcut.CtrlC);
            copyMenuItem.DrawItem += new DrawItemEventHandler(this.MenuItem_DrawItem);
            copyMenuItem.MeasureItem += new MeasureItemEventHandler(this.MenuItem_MeasureItem);
            copyMenuItem.OwnerDraw = true;
            MenuItem pasteMenuItem = new MenuItem("Paste", new EventHandler(this.pasteMenuItem_Click), 
                Shortcut.CtrlV);
            pasteMenuItem.DrawItem += new DrawItemEventHandler(this.MenuItem_DrawItem);
            pasteMenuItem.MeasureItem += new MeasureItemEventHandler(this.MenuItem_MeasureItem);
            pasteMenuItem.OwnerDraw = true;

            this.contextMenu = new ContextMenu();
            this.contextMenu.MenuItems.Add(cutMenuItem);
            this.contextMenu.MenuItems.Add(copyMenuItem);
            this.contextMenu.MenuItems.Add(pasteMenuItem);
        }

        /// <summary>
        /// Disposing the components container disposes the blink timer, the scroll timer and the
        /// image list, all of which were created inside it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The blink timer toggles the caret every 500 ms. The image list loads a strip of 16x16
        /// menu icons from the resources, which GetMenuImage reads by index.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(
                typeof(EditBox));
            this.blinkTimer = new System.Windows.Forms.Timer(this.components);
            this.menuImages = new System.Windows.Forms.ImageList(this.components);
            // 
            // blinkTimer
            // 
            this.blinkTimer.Interval = 500;
            this.blinkTimer.Tick += new System.EventHandler(this.Blink);
            // 
            // menuImages
            // 
            this.menuImages.ImageSize = new System.Drawing.Size(16, 16);
            this.menuImages.ImageStream = (
                (System.Windows.Forms.ImageListStreamer)(resources.GetObject("menuImages.ImageStream"))
                );
            this.menuImages.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // EditBox
            // 
            this.Name = "EditBox";           
        }

        #endregion

        #region overrided methods

        /// <summary>
        /// Layers are drawn in this order: background, gutter, note, selection fill, text with the
        /// selected parts redrawn over it, translucent search marker, caret. Nothing is drawn while
        /// an edit holds suspendPainting.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            if (this.suspendPainting)
            {
                return;
            }

            Graphics g = e.Graphics;

            // Only the clip rectangle is cleared, because OnPaintBackground is empty.
            g.FillRectangle(this.backgroundBrush, e.ClipRectangle);
            if (this.showLineNumbers)
            {
                Pen lineNumbersPen = new Pen(this.lineNumbersColor);
                g.DrawLine(lineNumbersPen, this.leftOffset - 2, 0, this.leftOffset - 2, this.Height);
                lineNumbersPen.Dispose();
                // The loop runs up to startLine + numberOfVisibleLines inclusive, capped at
                // lines.Length, so the empty position after the last line also gets a number. With
                // 3 lines, startLine 0 and 21 visible rows, the numbers 1 to 4 are drawn.
                for (int i = this.startLine; i <= Math.Min(this.startLine + this.numberOfVisibleLines, this.lines.Length); i++)
                {
                    // Each number's bottom sits on the bottom of its row, the same alignment
                    // PaintSegments uses for text.
                    g.DrawString(String.Format("{0}", i + 1), this.defaultFont, this.lineNumbersBrush, 0, 
                        ((i - this.startLine + 1) * this.lineHeight) - this.defaultFont.Height);
                }
                // The gutter is excluded from clipping, so text scrolled left cannot paint over
                // the line numbers.
                g.ExcludeClip(new Rectangle(0, 0, this.leftOffset - 2, this.Height));
            }

            if (this.demo)
                this.PaintLicenseNote(e);

            this.PaintSelection(e);
            this.PaintSegments(e);
            this.PaintMarker(e);
            if (this.paintCaret)
            {
                this.PaintCaret(e);
            }

            // The clip is reset so the Graphics leaves with the state it had on entry.
            g.ResetClip();
        }

        /// <summary>
        /// Runs after every edit. It refreshes the auto-complete filter, stops the old parse before
        /// leftOffset and segments change, recomputes the gutter width, clears the marker, parses
        /// the visible lines now, starts a full parse in the background and finally raises
        /// TextModified.
        /// </summary>
        protected void OnTextModified()
        {
            if (this.autoCompleteShown)
            {
                // The word before the caret filters the open list. An empty result closes the
                // list; otherwise the first match is selected.
                string token = this.FindLastToken();
                if (token != this.autoCompleteList.Filter)
                {
                    this.autoCompleteList.Filter = token;
                }

                if (this.autoCompleteList.Items.Count == 0)
                {
                    this.HideAutoCompleteList();
                }
                else
                {
                    this.autoCompleteList.SelectedIndex = 0;
                }
            }

            // The previous parse thread must be finished before the segments are rebuilt, or it
            // could publish segments for text that no longer exists.
            this.StopParsing();

            // The gutter is wide enough for the largest line number plus 10 px, with a minimum of
            // 30. For example, 12345 lines measured at 40 px give 50, and 99 lines give 30.
            this.leftOffset = this.showLineNumbers ? 
                Math.Max(30, (int) this.CalculateStringWidth(this.lines.Length.ToString(), this.defaultFont) + 
                10) : 4;

            this.marker.Clear();
            // The reduced pass colours the visible rows immediately; the other lines keep the
            // segments of the previous parse until the thread finishes.
            this.ParseVisible();
            
            // Reset before the thread starts, so ParseAll only repaints once this new pass has
            // finished.
            this.parsingCompleted = false;

            // A new background thread at below-normal priority is made for each edit; being a
            // background thread, it does not keep the process alive.
            this.parsingThread = new Thread(this.parsingThreadStart);
            this.parsingThread.IsBackground = true;
            this.parsingThread.ApartmentState = System.Threading.ApartmentState.MTA;
            this.parsingThread.Priority = ThreadPriority.BelowNormal;
            this.parsingThread.Start();

            if (this.textModified != null)
            {
                this.textModified(this, new EventArgs());
            }
        }
        
        protected override void OnResize(EventArgs e)
        {
            this.CalculateLineHeight();
            // For example, a height of 300 and a lineHeight of 15 give 21 rows, the extra one
            // covering a partly visible bottom row.
            this.numberOfVisibleLines = this.Height / this.lineHeight + 1;
            base.OnResize(e);
        }

        /// <summary>
        /// A left press places the caret and starts a mouse selection there; a right press keeps
        /// caret and selection for the context menu.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                this.Focus();
                // FindPosition converts the pixel point to a clamped line and column, and both the
                // caret and the drag anchor start there.
                int line = 0;
                int column = 0;
                this.FindPosition(e.X, e.Y, ref line, ref column);
                this.caret.Line = line;
                this.caret.Column = column;
                this.selection.Clear(line, column);
                this.mouseStartPoint = new Point(line, column);
                this.isMouseDown = true;
                // Blinking stops during the drag so the caret stays drawn while it follows the
                // mouse; OnMouseUp restarts it.
                this.blinkTimer.Enabled = false;
                this.paintCaret = true;
                this.Invalidate();
                if (this.onPositionChanged != null)
                {
                    this.onPositionChanged(this, new EventArgs());
                }
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            this.isMouseDown = false;
            this.scrollTimer.Enabled = false;
            // Any drag ends here: the scroll timer stops and the blink resumes with the caret
            // visible.
            this.blinkTimer.Enabled = true;
            this.paintCaret = true;
            this.Invalidate();
            if (e.Button == MouseButtons.Right)
            {
                // The context menu opens 5 px below and to the right of the release point, leaving
                // the caret and selection as they were.
                this.contextMenu.Show(this, new Point(e.X + 5, e.Y + 5));
            }
            
            base.OnMouseUp(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // While the left button is held, each move extends the selection from mouseStartPoint.
            // Leaving the control above or below starts timed scrolling, and leaving it right or
            // left jumps the horizontal scroll to its end or start.
            if (this.isMouseDown)
            {
                // Y is tested before X, so a drag leaving past a corner scrolls vertically.
                if (e.Y < 0)
                {
                    this.scrollDirection = 1;
                    this.DoScroll();
                }
                else if (e.Y > this.Height)
                {
                    this.scrollDirection = 2;
                    this.DoScroll();
                }
                else if (e.X > this.Width)
                {
                    // Scrolls so the right edge of the widest visible line is in view; the
                    // selection then ends at the column under the right border.
                    this.horizontalOffset = Math.Max(0, this.GetMaximumLineLength() - this.Width);
                    this.Invalidate();
                    this.onScroll(this, EventArgs.Empty);

                    int line = 0;
                    int column = 0;
                    // Y is capped at the height so the row stays inside the window; negative Y was
                    // already handled above.
                    this.FindPosition(this.Width, Math.Min(e.Y, this.Height), ref line, ref column);
                    this.CreateSelection(this.mouseStartPoint, new Point(line, column));
                    this.caret.Line = line;
                    this.caret.Column = column;
                    this.onPositionChanged(this, new EventArgs());
                }
                else if (e.X < 0)
                {
                    this.horizontalOffset = 0;
                    this.Invalidate();
                    this.onScroll(this, EventArgs.Empty);

                    int line = 0;
                    int column = 0;
                    this.FindPosition(0, Math.Min(e.Y, this.Height), ref line, ref column);
                    this.CreateSelection(this.mouseStartPoint, new Point(line, column));
                    this.caret.Line = line;
                    this.caret.Column = column;
                    this.onPositionChanged(this, new EventArgs());
                }
                else
                {
                    // Back inside the control, any timed scrolling from an earlier move outside
                    // stops.
                    this.EndScroll();
                    int line = 0;
                    int column = 0;
                    this.FindPosition(e.X, e.Y, ref line, ref column);
                    this.CreateSelection(this.mouseStartPoint, new Point(line, column));
                    this.caret.Line = line;
                    this.caret.Column = column;
                    this.onPositionChanged(this, new EventArgs());
                    this.Invalidate();
                }
            }
            base.OnMouseMove(e);
        }
 
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            // Only printable characters and tab are inserted here. Backspace, Enter and the other
            // control keys are handled in ProcessCmdKey, and the tab comes from ProcessTab calling
            // OnKeyPress.
            if (!char.IsControl(e.KeyChar) || (e.KeyChar == '\t'))
            {
                this.ProcessKeyPress(e);
            }
        }
        
        protected override void OnGotFocus(EventArgs e)
        {
            this.blinkTimer.Enabled = true;
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            // While the auto-complete list is open, focus may have moved to the list, so the caret
            // keeps blinking.
            if (!this.autoCompleteShown)
            {
                this.blinkTimer.Enabled = false;

                // If the caret is drawn at this moment, one more toggle hides it, so an unfocused
                // control shows no caret.
                if (this.paintCaret)
                {
                    this.Blink(this, new EventArgs());
                }
            }
            base.OnLostFocus(e);
        }

        /// <summary>
        /// Left empty on purpose: OnPaint fills its own background, and erasing first would make
        /// the text flicker.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {            
        }

        /// <summary>
        /// Catches editing and navigation keys before the form handles them. Each key that is
        /// handled raises OnKeyDown itself and returns true, so nothing else processes it.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // KeyCode strips the modifier bits; Shift and Ctrl are tested separately below.
            Keys key = (keyData & Keys.KeyCode);
            bool shiftDown = (keyData & Keys.Shift) == Keys.Shift;
            bool ctrlDown = (keyData & Keys.Control) == Keys.Control;

            switch (key)
            {
                case Keys.Back:
                    this.OnKeyDown(new KeyEventArgs(keyData));
                    if (!this.readOnly)
                    {
                        // A whole-text snapshot is pushed before each change, so a single Undo
                        // reverts exactly this keystroke.
                        this.PrepareUndo();
                        this.ProcessBackspace();
                    }
                    return true;
                case Keys.Delete:
                    this.OnKeyDown(new KeyEventArgs(keyData));
                    if (!this.readOnly)
                    {
                        this.PrepareUndo();
                        this.ProcessDelete();
                    }
                    return true;
                case Keys.Return:
                    this.OnKeyDown(new KeyEventArgs(keyData));
                    // With the list open, Enter inserts the chosen word instead of breaking the
                    // line.
                    if (this.autoCompleteShown)
                    {
                        this.AcceptAutoCompleteItem();
                    }
                    else if (!this.readOnly)
                    {
                        this.PrepareUndo();
                        this.ProcessNewLine();                        
                    }
                    return true;
                case Keys.Space:
                    if (this.autoCompleteShown)
                    {
                        this.OnKeyDown(new KeyEventArgs(keyData));
                        this.AcceptAutoCompleteItem();
                        return true;
                    }
                    else
                    {
                        // Without the list, Space is left to the base handler and reaches the text
                        // as a character through OnKeyPress.
                        return base.ProcessCmdKey(ref msg, keyData);
                    }
                case Keys.Escape:
                    this.OnKeyDown(new KeyEventArgs(keyData));
                    if (this.autoCompleteShown)
                    {
                        this.HideAutoCompleteList();
                    }
                    return true;
                case Keys.Tab:
                    // Tab and Shift+Tab accept the list item when the list is open, and otherwise
                    // indent or insert a tab through ProcessTab.
                    this.OnKeyDown(new KeyEventArgs(keyData));
                    if (this.autoCompleteShown)
                    {
                        this.AcceptAutoCompleteItem();
                    }
                    else if (!this.readOnly)
                    {
                        this.PrepareUndo();                        
                        this.ProcessTab(shiftDown, ctrlDown);
                    }
                    return true;
                case Keys.Down:
                    this.OnKeyDown(new KeyEventArgs(keyData));
                    if (this.autoCompleteShown)
                    {
                        // With the list open, Down and Up move the list's selection within its
                        // bounds and leave the caret alone.
                        if ((this.autoCompleteList.Items.Count != 0) && 
                            (this.autoCompleteList.SelectedIndex < this.autoCompleteList.Items.Count - 1))
                        {
                            this.autoCompleteList.SelectedIndex++;	
                        }
                        return true;
                    }
                    this.ProcessCaretPosition(key, shiftDown, ctrlDown);
                    return true;
                case Keys.Up:
                    this.OnKeyDown(new KeyEventArgs(keyData));
                    if (this.autoCompleteShown)
                    {
                        if ((this.autoCompleteList.Items.Count != 0) && 
                            (this.autoCompleteList.SelectedIndex > 0))
                        {
                            this.autoCompleteList.SelectedIndex--;
                        }
                        return true;
                    }
                    this.ProcessCaretPosition(key, shiftDown, ctrlDown);
                    return true;
                case Keys.Left:
                case Keys.Right:
                case Keys.Home:
                case Keys.End:
                case Keys.PageUp:
                case Keys.PageDown:
                    this.OnKeyDown(new KeyEventArgs(keyData));
                    // Any other caret movement closes the list first, since the word it completes
                    // is no longer under the caret.
                    if (this.autoCompleteShown)
                    {
                        this.HideAutoCompleteList();
                    }
                    this.ProcessCaretPosition(key, shiftDown, ctrlDown);
                    return true;
            }

            // Letter shortcuts are tested after the switch because their key codes are not among
            // its cases.
            if (ctrlDown && (key == Keys.A))
            {
                this.OnKeyDown(new KeyEventArgs(keyData));
                this.SelectAll();
                return true;
            }
            if (ctrlDown && (key == Keys.C))
            {
                this.OnKeyDown(new KeyEventArgs(keyData));
                this.Copy();
                return true;
            }
            if (ctrlDown && (key == Keys.X))
            {
                this.OnKeyDown(new KeyEventArgs(keyData));
                this.Cut();
                return true;
            }
            if (ctrlDown && (key == Keys.V))
            {
                this.OnKeyDown(new KeyEventArgs(keyData));
                this.Paste();
                return true;
            }
            if (ctrlDown && (key == Keys.Z))
            {
                this.OnKeyDown(new KeyEventArgs(keyData));
                this.Undo();
                return true;
            }
 
            return base.ProcessCmdKey(ref msg, keyData);
        }

        #endregion

		private bool IsForPaint(RectangleF areaRectangle, RectangleF wordRectangle)
		{
			// The area is grown by one pixel on each side, so a word touching its edge still
			// counts as needing paint.
			areaRectangle.Inflate(1, 1);
			return (areaRectangle.Contains(wordRectangle) || areaRectangle.IntersectsWith(wordRectangle));
		}

        private void PaintCaret(PaintEventArgs e)
        {
            // The caret is skipped when its line is outside the rows drawn on screen.
            if ((this.caret.Line < this.startLine) || (this.caret.Line > this.startLine + this.numberOfVisibleLines))
            {
                return;
            }
            // After the last line there are no segments, so the caret sits at leftOffset;
            // otherwise its x comes from the measured segments.
            float x = this.leftOffset - this.horizontalOffset;
            if (this.caret.Line < this.lines.Length)
            {
                x = this.GetPhysicalPosition(this.caret.Line, this.caret.Column) - this.horizontalOffset;
            }
            // The caret is a 2 px bar filling the whole row height.
            e.Graphics.FillRectangle(this.fontBrush, x, this.lineHeight * (this.caret.Line - this.startLine), 2, this.lineHeight);
        }

        private void PaintLicenseNote(PaintEventArgs e)
        {
            // The note is right-aligned inside the control's bounds, shrunk by 4 px across and 2
            // px down, in a half-transparent grey.
            StringFormat format = new StringFormat();
            format.Alignment = StringAlignment.Far;

            Rectangle r = this.Bounds;
            r.Inflate(-4, -2);

            e.Graphics.DrawString("Minomex Editor 1.6.0 :: Demo\r\nhttp://www.vendor.example", 
                this.licenseFont, this.licenseBrush, r, format);
        }

        /// <summary>
        /// Paints marker over the editor free space
        /// </summary>
        private void PaintMarker(PaintEventArgs e)
        {            
            if (this.marker.IsEmpty)
            {
                return;
            }
            
            // Find sets the marker on a single line, so one rectangle from the start column to the
            // end column covers it.
            float left = this.GetPhysicalPosition(this.marker.StartLine, this.marker.StartColumn);
            float width = this.GetPhysicalPosition(this.marker.EndLine, 
                this.marker.EndColumn) - left;
            RectangleF markerRectangle = new RectangleF(left, 
                this.lineHeight * (this.marker.StartLine - this.startLine), 
                width, this.lineHeight);
            markerRectangle.Offset(-this.horizontalOffset, 0);
            // A zero-width marker is widened to 3 px so that it stays visible.
            if (markerRectangle.Width == 0)
            {
                markerRectangle.Width += 3;
            }
            e.Graphics.FillRectangle(this.markerBrush, markerRectangle);
        }

        /// <summary>
        /// Paints selection over the editor free space
        /// </summary>
        private void PaintSelection(PaintEventArgs e)
        {
            if (this.selection.IsEmpty)
            {
                return;
            }
            RectangleF selectionRectangle;

            Graphics g = e.Graphics;
            
            float left;
            float width;
            // A single-line selection is one rectangle between the start and end columns.
            if (this.selection.StartLine == this.selection.EndLine)
            {
                left = this.GetPhysicalPosition(this.selection.StartLine, this.selection.StartColumn);
                width = this.GetPhysicalPosition(this.selection.EndLine, 
                    this.selection.EndColumn) - left;
                selectionRectangle = new RectangleF(left, 
                    this.lineHeight * (this.selection.StartLine - this.startLine), 
                    width, this.lineHeight);
                selectionRectangle.Offset(-this.horizontalOffset, 0);
                if (selectionRectangle.Width == 0)
                {
                    selectionRectangle.Width += 3;
                }
                g.FillRectangle(this.selectionBrush, selectionRectangle);
                return;
            }

            // A multi-line selection is one rectangle per line: the first line runs from the start
            // column to its end, the middle lines are full, and the last line runs from column 0
            // to the end column.
            left = this.GetPhysicalPosition(this.selection.StartLine, this.selection.StartColumn);
            width = this.GetPhysicalPosition(this.selection.StartLine, 
                this.lines[this.selection.StartLine].Length) - left;
            selectionRectangle = new RectangleF(left, 
                this.lineHeight * (this.selection.StartLine - this.startLine), 
                width, this.lineHeight);
            selectionRectangle.Offset(-this.horizontalOffset, 0);
            if (selectionRectangle.Width == 0)
            {
                selectionRectangle.Width += 3;
            }
            g.FillRectangle(this.selectionBrush, selectionRectangle);

            for (int i = this.selection.StartLine + 1; i < this.selection.EndLine; i++)
            {
                left = this.GetPhysicalPosition(i, 0);
                width = this.GetPhysicalPosition(i, this.lines[i].Length) - left;
                selectionRectangle = new RectangleF(left, 
                    this.lineHeight * (i - this.startLine), 
                    width, this.lineHeight);
                selectionRectangle.Offset(-this.horizontalOffset, 0);
                if (selectionRectangle.Width == 0)
                {
                    selectionRectangle.Width += 3;
                }
                g.FillRectangle(this.selectionBrush, selectionRectangle);
            }

            // EndLine equals lines.Length after SelectAll. That row has no text, so it gets a
            // zero-width box at the x GetPhysicalPosition gives for a line without segments,
            // widened to 3 px below.
            if (this.selection.EndLine == this.lines.Length)
            {
                left = this.GetPhysicalPosition(this.lines.Length, 0);
                selectionRectangle = new RectangleF(left, 
                    this.lineHeight * (this.selection.EndLine - this.startLine), 0, this.lineHeight);
            }
            else
            {
                left = this.GetPhysicalPosition(this.selection.EndLine, 0);
                width = this.GetPhysicalPosition(this.selection.EndLine, this.selection.EndColumn) - left;
                selectionRectangle = new RectangleF(left, 
                    this.lineHeight * (this.selection.EndLine - this.startLine), width, this.lineHeight);
            }            
            selectionRectangle.Offset(-this.horizontalOffset, 0);
            // Empty lines inside the selection get 3 px as well, so that the selection visibly
            // spans them.
            if (selectionRectangle.Width == 0)
            {
                selectionRectangle.Width += 3;
            }
            g.FillRectangle(this.selectionBrush, selectionRectangle);
        }

        /// <summary>
        /// Draws each visible line's segments at their stored Left, shifted by the horizontal
        /// scroll. Where a segment falls inside the selection, that part is filled again and
        /// redrawn in the highlight text colour.
        /// </summary>
        private void PaintSegments(PaintEventArgs e)
        {
            for (int i = this.startLine; i < Math.Min(this.startLine + this.numberOfVisibleLines, this.lines.Length); i++)
            {
                ArrayList segmentLine = (i < this.segments.Length) ? this.segments[i] : null;
                // The loop stops at the first line with no segments, since no parse has reached it
                // yet (an edit can paint before its parse, for example when it hides the list).
                if (segmentLine == null)
                {
                    return;
                }
                int startPosition = 0;
                for (int j = 0; j < segmentLine.Count; j++)
                {
                    Segment segment = segmentLine[j] as Segment;
                    // Segments without a descriptor are plain text and use the default font and
                    // brush.
                    Font font = (segment.HighlightDescriptor == null) ? this.defaultFont : 
                        segment.HighlightDescriptor.Font;
                    float fontHeight = font.Height;
                    // A coloured segment gets its own brush, which is disposed right after
                    // drawing; the shared fontBrush is never disposed here.
                    Brush fontBrush = (segment.HighlightDescriptor == null) ? this.fontBrush : 
                        new SolidBrush(segment.HighlightDescriptor.Color);
                    string text = segment.Text;
                    if (this.showSpacesAndTabs)
                    {
                        text = ReplaceSpaces(segment.Text);
                    }
                    // Spaces become dots before tabs are expanded, so the spaces that stand in for
                    // a tab are not dotted. The y puts the font's bottom on the row's bottom: with
                    // lineHeight 16, a 13 px font and a segment two rows below startLine, y = 3 *
                    // 16 - 13 = 35.
                    e.Graphics.DrawString(ReplaceTabs(text), font, fontBrush, 
                        segment.Left - this.horizontalOffset,
                        (((segment.Line - this.startLine + 1) * this.lineHeight) - fontHeight), 
                        this.textPaintingFormat);
                    if (fontBrush != this.fontBrush)
                    {
                        fontBrush.Dispose();
                    }
                    
                    // The result packs a character offset into the segment in Width and a selected
                    // length in Height, or (-1, -1) when nothing in the segment is selected.
                    Size selectionSize = this.CheckSelection(segment, startPosition);                    
                    if (selectionSize.Width > -1)
                    {
                        try
                        {
                            // Selection columns beyond the segment text make Substring throw; the
                            // catch prints the stack trace and skips the overlay for this segment
                            // only.
                            string textBeforeSelection = segment.Text.Substring(0, selectionSize.Width);
                            string selectedText = segment.Text.Substring(selectionSize.Width, selectionSize.Height);
                            if (selectedText != string.Empty)
                            {
                                float selectionLeft = CalculateStringWidth(textBeforeSelection, font);
                                float width = CalculateStringWidth(selectedText, font);
                                text = selectedText;
                                if (this.showSpacesAndTabs)
                                {
                                    text = ReplaceSpaces(selectedText);
                                }
                                // The overlay is measured from the segment's own font, so it lines
                                // up with text of a different size, and is 2 px wider than the
                                // measured text.
                                RectangleF selectionRectangle = new RectangleF(
                                    segment.Left + selectionLeft, lineHeight * (segment.Line - startLine), width + 2, 
                                    this.lineHeight);                                    
                                selectionRectangle.Offset(-this.horizontalOffset, 0);
                                e.Graphics.FillRectangle(this.selectionBrush, selectionRectangle);
                                // After the fill, the rectangle moves down by the row height minus
                                // the font height, so the redrawn text lines up with the text
                                // drawn underneath it.
                                selectionRectangle.Offset(0, this.lineHeight - font.Height);
                                e.Graphics.DrawString(ReplaceTabs(text), font, SystemBrushes.HighlightText, 
                                    selectionRectangle, this.textPaintingFormat);
                            }
                        }
                        catch (Exception error)
                        {
                            System.Console.WriteLine(error.StackTrace);
                        }
                    }
                    // startPosition is the column where the next segment starts; TextWidth is
                    // added as a character count here, just as the columns are counted.
                    startPosition += segment.TextWidth;
                }
            }
        }

        /// <summary>
        /// Works in columns. startPosition is the segment's first column, and the segment covers
        /// startPosition to startPosition + TextWidth. The result is (offset, length) of the
        /// selected part within the segment.
        /// </summary>
        private Size CheckSelection(Segment segment, int startPosition)
        {
            if (this.selection.StartLine == this.selection.EndLine)
            {
                if (segment.Line == this.selection.StartLine)
                {
                    // The whole segment lies inside the selection. For example, a selection of
                    // columns 2 to 9 with a segment covering 3 to 6 gives (0, 3).
                    if ((startPosition >= this.selection.StartColumn) && 
                        (startPosition + segment.TextWidth <= this.selection.EndColumn))
                    {
                        return new Size(0, segment.TextWidth);
                    }

                    // Partial overlap. For example, a selection of columns 3 to 7 with a segment
                    // of 4 characters starting at column 2 gives start 3 and end 6, so the result
                    // is (1, 3).
                    int start = Math.Max(startPosition, this.selection.StartColumn);
                    int end = Math.Min(startPosition + segment.TextWidth, 
                        this.selection.EndColumn);
                    if ((start > startPosition + segment.TextWidth) || (end < startPosition))
                    {
                        return new Size(-1, -1);
                    }
                    return new Size(start - startPosition, Math.Max(0, end - start));
                }
                return new Size(-1, -1);
            }

            // Lines outside a multi-line selection have nothing selected.
            if ((segment.Line < this.selection.StartLine) || (segment.Line > this.selection.EndLine))
            {
                return new Size(-1, -1);
            }

            // On the first selected line, selection runs from the start column to the segment's
            // end. A segment ending before the start column gives end - start below 0, which is
            // clamped to a length of 0.
            if (segment.Line == this.selection.StartLine)
            {
                int start = Math.Max(startPosition, this.selection.StartColumn);                
                int end = startPosition + segment.TextWidth;
                if ((start > startPosition + segment.TextWidth) || (end < startPosition))
                {
                    return new Size(-1, -1);
                }
                return new Size(start - startPosition, Math.Max(0, end - start));
            }

            // On the last selected line, selection runs from the segment's start to the end
            // column. A segment that starts after the end column has end < startPosition and is
            // rejected.
            if (segment.Line == this.selection.EndLine)
            {
                int start = startPosition;                
                int end = Math.Min(startPosition + segment.TextWidth, 
                    this.selection.EndColumn);
                if ((start > startPosition + segment.TextWidth) || (end < startPosition))
                {
                    return new Size(-1, -1);
                }
                return new Size(start - startPosition, Math.Max(0, end - start));
            }

            // Every segment on a line between the first and last line is fully selected.
            if ((segment.Line > this.selection.StartLine) && (segment.Line < this.selection.EndLine))
            {
                return new Size(0, segment.TextWidth);
            }
            return new Size(-1, -1);
        }

        /// <summary>
        /// Entry point of the parsing thread, and also called directly on the UI thread by the
        /// TabLength, Font and HighlightDescriptors setters. An abort is swallowed silently and
        /// other errors are printed.
        /// </summary>
        private void ParseAll()
        {
            try
            {
                this.Parse(false);
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception error)
            {
                System.Console.WriteLine(error.StackTrace);
            }   
            // A pass stopped by StopParsing leaves parsingCompleted false and does not repaint.
            if (this.parsingCompleted)
            {
                this.Invalidate();
            }         
        }

        private void ParseVisible()
        {
            try
            {
                // For a reduced pass, Parse returns true only when a block comment or string was
                // followed across lines. Edits repaint through their own Invalidate calls in other
                // cases.
                if (this.Parse(true))
                {
                    this.Invalidate();
                }
            }
            catch (Exception error)
            {
                System.Console.WriteLine(error.StackTrace);
            }            
        }

        /// <summary>
        /// Stops a running background parse and waits for it, so that it cannot overwrite a parse
        /// made with newer settings.
        /// </summary>
        private void StopParsing()
        {
            // The full parse reads this flag before each line and also inside a multi-line block,
            // then returns false without publishing its work.
            this.stopParsing = true;
            if (this.parsingThread != null)
            {
                // Waiting on a thread that has already finished returns immediately.
                this.parsingThread.Join();
            }
            // The flag is reset so that the next thread can run to completion.
            this.stopParsing = false;
        }

        /// <summary>
        /// Builds a new segments array. Each line is split into plain runs, which accumulate in
        /// noWord, and highlighted pieces: whole-word matches, separator tokens, StartsWith or
        /// Contains matches, rest-of-line runs and blocks running to a close token over several
        /// lines. Left tracks the pixel x of each segment. With reduced set, only the visible rows
        /// plus one are scanned, and the other lines keep their old segments.
        /// </summary>
        private bool Parse(bool reduced)
        {
            bool lineChanged = false;
            // The new array is assigned to the segments field only when the pass ends, so painting
            // never sees it half built.
            ArrayList[] segments = new ArrayList[this.lines.Length];            
            char[] charSeparators = separators.GetAsCharArray();
            bool openToCloseTokenIsOpenNow = false;
            string openToCloseToken = string.Empty;

            // The reduced pass starts mid-text, so it reads the previous parse to learn whether a
            // block opened above the window is still open at startLine.
            if (reduced)
            {
                HighlightDescriptor descriptor = this.FindOpenToCloseTokenInReverse();
                if (descriptor != null)
                {
                    openToCloseTokenIsOpenNow = true;
                    openToCloseToken = descriptor.Token;
                }
            }

            // A multi-line block advances i inside the loop, so one outer iteration can consume
            // several lines.
            for (int i = 0; i < this.lines.Length; i++)
            {
                if (!reduced && this.stopParsing)
                {
                    this.parsingCompleted = false;
                    return false;
                }
                
                if (reduced)
                {
                    if ((i < this.startLine) || (i > Math.Min(this.startLine + numberOfVisibleLines, this.lines.Length)))
                    {
                        if (i < this.segments.Length)
                        {
                            segments[i] = this.segments[i];
                        }
                        continue;
                    }
                }

                // Putting the block's opening token in front of the first visible line makes the
                // scanner treat that line as inside the block. The token's characters are cut from
                // the segment text again further down.
                string line = (i == this.startLine) && openToCloseTokenIsOpenNow ? 
                    openToCloseToken + lines[i] : lines[i];
                float left = leftOffset;
                ArrayList segmentLine = new ArrayList();

                string[] words = line.Split(charSeparators);
                if (words.Length == 0)
                {
                    Segment segment = new Segment(line, 0, i, left, 
                        this.CalculateStringWidth(line, this.defaultFont), null);
                    segmentLine.Add(segment);
                    segments[i] = segmentLine;
                }
                else
                {
                    // k walks the words array in step with the column j. noWord holds plain text
                    // waiting to become a segment, starting at column noWordStart. possibleKeyword
                    // holds the current run of non-whitespace separator characters, which may form
                    // a token such as a two-character operator.
                    int k = 0;
                    StringBuilder noWord = new StringBuilder();
                    int noWordStart = 0;
                    Segment segment = null;
                    float width;
                    string possibleKeyword = string.Empty;
                    int j = 0;
                    while (j < line.Length)
                    {
                        bool wordType = false;
                        char currentChar = line[j];
                        string word = string.Empty;
                        // A separator character extends the run, and whitespace ends it. The run
                        // is then checked for a token ending at this character.
                        if (separators.Contains(currentChar))
                        {
                            if (currentChar != ' ' && currentChar != '\t')
                            {
                                possibleKeyword += currentChar.ToString();
                            }
                            else
                            {
                                possibleKeyword = string.Empty;
                            }
                            bool haveWord = false;
                            // The suffixes of the run are tried from shortest to longest: with the
                            // run "=/" and the current character '/', "/" is tried first, then
                            // "//", then "=//". The first one the descriptors know wins.
                            for (int l = 0; l < possibleKeyword.Length; l++)
                            {
                                string currentKeyword = possibleKeyword.Substring(
                                    possibleKeyword.Length - 1 - l);
                                if (this.highlightDescriptors.ContainsToken(currentKeyword))
                                {
                                    wordType = true;
                                    word = currentKeyword;                                    
                                    // The token's earlier characters were already appended to
                                    // noWord and stepped over. They are taken back out of noWord,
                                    // and j steps back to the token's first character so the token
                                    // becomes one segment. For "//" found at the second slash, one
                                    // '/' leaves noWord and j moves back by 1.
                                    noWord.Remove(noWord.Length - currentKeyword.Length + 1, currentKeyword.Length - 1);
                                    j = j - currentKeyword.Length + 1;
                                    possibleKeyword = string.Empty;
                                    haveWord = true;
                                    break;
                                }
                            }
                            if (!haveWord)
                            {
                                // No token ends here, so the separator is plain text and the scan
                                // moves one character on.
                                noWord.Append(currentChar);
                                j++;
                            }                            
                        }
                        else
                        {
                            possibleKeyword = string.Empty;
                        }
                        // Each pass that found no separator token takes the next entry of words,
                        // keeping k in step with j. An empty entry stands for the gap between two
                        // adjacent separators and adds nothing.
                        if (!wordType)
                        {
                            word = words[k];
                            k++;
                            // A word between separators ends the run of separator characters.
                            if (word.Length != 0)
                            {
                                possibleKeyword = string.Empty;
                            }
                        }
                        if (word.Length != 0)
                        {
                            bool addSegment = false;
                            HighlightDescriptor descriptor = null;
                            // Exact word descriptors are checked first. Otherwise the first
                            // StartsWith or Contains descriptor in collection order that matches
                            // wins, with both strings upper-cased when the comparison is not case
                            // sensitive.
                            if (this.highlightDescriptors.ContainsWord(word, this.caseSensitive))
                            {
                                descriptor = this.highlightDescriptors.GetWordDescriptor(word, this.caseSensitive);
                                addSegment = true;
                            }
                            else
                            {
                                bool descriptorFound = false;
                                foreach (HighlightDescriptor item in this.highlightDescriptors.GetNonWordDescriptors())
                                {
                                    string currentString = caseSensitive ? item.Token : item.Token.ToUpper();
                                    string currentWord = caseSensitive ? word : word.ToUpper();
                                    
                                    switch (item.DescriptorRecognition)
                                    {
                                        case DescriptorRecognition.StartsWith:
                                            if (currentWord.StartsWith(currentString))
                                            {                                                
                                                descriptor = item;
                                                descriptorFound = true;
                                            }
                                            break;
                                        case DescriptorRecognition.Contains:
                                            if (currentWord.IndexOf(currentString) != -1)
                                            {                                                
                                                descriptor = item;
                                                descriptorFound = true;
                                            }
                                            break;
                                    }

                                    if (descriptorFound)
                                    {
                                        break;
                                    }
                                }

                                if (descriptorFound)
                                {
                                    addSegment = true;
                                }
                            }

                            if (addSegment)
                            {
                                // Pending plain text is emitted before the highlighted piece, so a
                                // line's segments stay in column order and their Left values
                                // increase.
                                if (noWord.Length > 0)
                                {
                                    width = this.CalculateStringWidth(noWord.ToString(), this.defaultFont);
                                    Segment noWordSegment = new Segment(noWord.ToString(), 
                                        noWordStart, i, left, width, null);
                                    segmentLine.Add(noWordSegment);
                                    left += width;
                                    noWord.Remove(0, noWord.Length);
                                }
                                switch (descriptor.DescriptorType)
                                {
                                    // A word segment covers just the word; j moves past it and
                                    // plain text may start again there.
                                    case DescriptorType.Word:
                                        width = this.CalculateStringWidth(word, descriptor.Font);
                                        segment = new Segment(word, j, i, left, width, descriptor);
                                        segmentLine.Add(segment);
                                        left += width;
                                        j += word.Length;
                                        noWordStart = j;
                                        break;
                                    // A rest-of-line descriptor takes everything from j to the
                                    // line's end as one segment, ending the scan of this line.
                                    case DescriptorType.ToEOL:
                                        width = this.CalculateStringWidth(line.Substring(j), descriptor.Font);
                                        segment = new Segment(line.Substring(j), j, i, left, width, descriptor);                                        
                                        segmentLine.Add(segment);
                                        left += width;
                                        j = line.Length;
                                        noWordStart = j;
                                        break;
                                    // A block descriptor is searched for its close token, first
                                    // after the opening token and then from column 0 on each
                                    // following line. Each line without the close token becomes
                                    // one whole-line segment, and i advances, so the outer loop
                                    // resumes after the block. EscapedIndexOf skips close tokens
                                    // preceded by the escape token.
                                    case DescriptorType.ToCloseToken:
                                        int currentStartLine = i;
                                        // The reduced pass only follows an open block to the
                                        // last line it parses, the one just below the window;
                                        // the full pass follows it to the last line.
                                        int endLine = reduced ? Math.Min(this.lines.Length, 
                                            this.startLine + this.numberOfVisibleLines + 1) : 
                                            this.lines.Length;
                                        // The loop runs while no unescaped close token is found
                                        // and lines remain inside endLine.
                                        while ((EscapedIndexOf(line, descriptor.CloseToken, 
                                            descriptor.EscapeToken,
                                            (currentStartLine == i) ? Math.Min(j + descriptor.Token.Length, 
                                            line.Length) : j) == -1) && (i < endLine))
                                        {
                                            // A block spanning lines may change how later lines
                                            // are coloured; the reduced pass reports it so that
                                            // ParseVisible repaints.
                                            lineChanged = true;
                                            string text;
                                            // On the first visible line the prepended token is cut
                                            // off again, so the segment's text matches the real
                                            // line.
                                            if (i == this.startLine && openToCloseTokenIsOpenNow)
                                            {
                                                text = line.Substring(j).Substring(openToCloseToken.Length);
                                            }
                                            else
                                            {
                                                text = line.Substring(j);
                                            }                                            
                                            width = this.CalculateStringWidth(text, descriptor.Font);
                                            segment = new Segment(text, j, i, left, width, descriptor);
                                            segmentLine.Add(segment);
                                            // The finished line's segments are stored before i
                                            // moves to the next line.
                                            segments[i] = segmentLine;
                                            i++;
                                            // When the lines run out inside the block, the array
                                            // is published and the pass ends at once as completed;
                                            // no line after the block is scanned.
                                            if (i < endLine)
                                            {
                                                if (!reduced && this.stopParsing)
                                                {
                                                    this.parsingCompleted = false;
                                                    return false;
                                                }
                                                segmentLine = new ArrayList();
                                                left = leftOffset;
                                                // The next line is scanned from column 0, with a
                                                // fresh segment list and x back at leftOffset.
                                                line = this.lines[i];
                                                j = 0;
                                            }
                                            else
                                            {
                                                this.segments = segments;
                                                this.parsingCompleted = true;
                                                return true;
                                            }
                                        }
                                        if (EscapedIndexOf(line, descriptor.CloseToken, 
                                            descriptor.EscapeToken, (currentStartLine == i) ? 
                                            Math.Min(j + descriptor.Token.Length, line.Length) : j) == -1)
                                        {
                                            continue;
                                        }
                                        // The block segment runs from the opener through the close
                                        // token. For example, in x = "ab"; with the opener '"' at
                                        // column 4 and the closing '"' found at column 7, the text
                                        // is "ab" with quotes (4 characters) and j moves to 8.
                                        int closePosition = EscapedIndexOf(line, descriptor.CloseToken, 
                                            descriptor.EscapeToken, (currentStartLine == i) ? 
                                            Math.Min(j + descriptor.Token.Length, line.Length) : j);
                                        string blockText = line.Substring(j, 
                                            closePosition + descriptor.CloseToken.Length - j);
                                        // The prepended token is cut off the first visible line's
                                        // block text here too.
                                        if (i == this.startLine)
                                        {
                                            if (openToCloseTokenIsOpenNow)
                                            {
                                                blockText = blockText.Substring(openToCloseToken.Length);
                                            }
                                        }
                                        width = this.CalculateStringWidth(blockText, descriptor.Font);
                                        segment = new Segment(blockText, j, i, left, width, descriptor);
                                        segmentLine.Add(segment);                                        
                                        left += width;
                                        noWord.Remove(0, noWord.Length);
                                        j = closePosition + descriptor.CloseToken.Length;
                                        noWordStart = j;
                                        // The remaining text is split again from the new j,
                                        // because the block may have swallowed separators and left
                                        // k out of step with the old words array.
                                        words = line.Substring(j).Split(charSeparators);
                                        k = 0;
                                        break;
                                    default:
                                        break;
                                }
                            }
                            else
                            {
                                // A word no descriptor knows joins the pending plain text.
                                noWord.Append(word);
                                j += word.Length;
                            }
                        }
                    }
                    
                    // Plain text left at the line's end becomes the line's last segment.
                    if (noWord.Length > 0)
                    {
                        width = this.CalculateStringWidth(noWord.ToString(), this.defaultFont);
                        Segment noWordSegment = new Segment(noWord.ToString(), noWordStart, 
                            i, left, width, null);
                        segmentLine.Add(noWordSegment);
                        left += width;
                    }
                    segments[i] = segmentLine;
                }
            }
            this.segments = segments;
            // A full pass reports success. A reduced pass reports only whether a block crossed
            // lines, which tells ParseVisible to repaint.
            if (!reduced)
            {
                this.parsingCompleted = true;
                return true;
            }
            return lineChanged;
        }

        /// <summary>
        /// Returns the position of the first close token not directly preceded by the escape token,
        /// or -1. For example, in a\"b" with close token '"' and escape '\', the '"' at 3 is
        /// escaped, so the rest b" is searched recursively, giving 1, and the result is 3 + 1 + 1 =
        /// 5.
        /// </summary>
        private int EscapedIndexOf(string text, string closeToken, string escapeToken, int index)
        {
            int position = text.IndexOf(closeToken, index);
            if (position > -1)
            {
                // A null or empty escape token means every close token counts.
                if ((escapeToken != null) && (escapeToken != string.Empty))
                {
                    // The search for the escape token starts where it would have to begin to end
                    // right at the close token; only a hit exactly there marks the close token as
                    // escaped.
                    int tokenPosition = text.IndexOf(escapeToken, 
                        Math.Max(0, position - escapeToken.Length));
                    if (tokenPosition > -1)
                    {
                        if (tokenPosition == position - escapeToken.Length)
                        {
                            // The offset found in the rest of the text is relative to the end of
                            // the escaped token and is shifted back into this string's positions.
                            int restPosition = EscapedIndexOf(text.Substring(position + closeToken.Length), 
                                closeToken, escapeToken, 0);
                            if (restPosition == -1)
                            {
                                return -1;
                            }
                            else
                            {
                                return position + closeToken.Length + restPosition;
                            }
                        }
                        else
                        {
                            return position;
                        }
                    }
                    else
                    {
                        return position;
                    }
                }
                else
                {
                    return position;
                }
            }
            else
            {
                return -1;
            }
        }
        
        /// <summary>
        /// Looks back from the line above the window through the previous parse's segments. If the
        /// last segment of the nearest line that has segments is a block with no close token, that
        /// block's descriptor is returned, and the reduced parse continues it at startLine.
        /// </summary>
        private HighlightDescriptor FindOpenToCloseTokenInReverse()
        {
            if (this.startLine > 0)
            {
                // j holds the number of segments on the line just read. A line with no segments
                // keeps the loop going upward; the first line with segments decides the result.
                for (int i = this.startLine - 1, j = 0; (i >= 0) && (j == 0); i--)
                {
                    ArrayList segmentLine = (i < this.segments.Length) ? this.segments[i] : null;
                    // A line that no parse has reached yet tells of no open block.
                    if (segmentLine == null)
                    {
                        break;
                    }
                    j = segmentLine.Count;

                    if (j > 0)
                    {
                        Segment segment = segmentLine[j - 1] as Segment;

                        // A plain or non-block last segment means no block carries over the
                        // window's top edge.
                        if ((segment.HighlightDescriptor == null) || 
                            (segment.HighlightDescriptor.DescriptorType != DescriptorType.ToCloseToken))
                        {
                            break;
                        }
                        
                        // A last segment whose text ends with the close token ends the block, so
                        // nothing carries into the window; any other text means the block is still
                        // open at the first visible line.
                        if (segment.Text.EndsWith(segment.HighlightDescriptor.CloseToken))
                        {
                            return null;
                        }
                        else
                        {
                            return segment.HighlightDescriptor;
                        }
                    }
                }
                return null;
            }
            else
            {
                return null;
            }           
        }

        #region Processing Input

        /// <summary>
        /// Inserts one character at the caret, replacing the selection if there is one. The line is
        /// patched in place both in lines and in the FileAgent, so the lines need no reload. For
        /// example, "ab" with the caret at column 1 and 'x' gives "axb" with the caret at column 2.
        /// </summary>
        private void ProcessKeyPress(KeyPressEventArgs e)
        {
            if (this.readOnly)
            {
                return;
            }
            // The snapshot is taken before the selection is deleted, so Undo restores both the
            // deletion and the insertion.
            this.PrepareUndo();
            this.suspendPainting = true;
            if (!this.selection.IsEmpty)
            {
                this.DeleteSelection();
                this.caret.Line = this.selection.StartLine;
                this.caret.Column = this.selection.StartColumn;
            }
            // On the position after the last line, an empty line is created first so that there is
            // a line to type into.
            if (this.caret.Line == this.lines.Length)
            {                
                this.fileAgent.InsertLine(this.caret.Line, "");
                this.LoadLines();
            }            
            StringBuilder builder = new StringBuilder();
            builder.Append(this.lines[this.caret.Line].Substring(0, this.caret.Column));
            builder.Append(e.KeyChar);
            builder.Append(this.lines[this.caret.Line].Substring(this.caret.Column));
            this.lines[this.caret.Line] = builder.ToString();
            this.fileAgent.SetLine(this.caret.Line, builder.ToString());
            this.caret.Column++;
            this.selection.Clear(this.caret.Line, this.caret.Column);
            // Painting resumes before OnTextModified, so the reduced parse's result can be drawn
            // at once.
            this.suspendPainting = false;
            this.OnTextModified();
            if (this.IsCaretVisible())
            {
                this.Invalidate();
            }
            else
            {
                this.ScrollToCaret();
            }
        }

        /// <summary>
        /// Splits the line at the caret. The tail moves to a new line below, prefixed with the
        /// leading tabs before the caret when autoIndent is on. For example, two tabs then foo(bar)
        /// with the caret after "(" leaves the tabs and foo( on the line, starts the new line with
        /// two tabs and bar), and puts the caret at column 2.
        /// </summary>
        private void ProcessNewLine()
        {
            try
            {
                this.suspendPainting = true;
                int numberOfTabs = 0;
                if (!this.selection.IsEmpty)
                {
                    this.DeleteSelection();
                    this.caret.Line = this.selection.StartLine;
                    this.caret.Column = this.selection.StartColumn;
                }
                // On the position after the last line, only an empty line is added, and the caret
                // moves past it.
                if (this.caret.Line == this.lines.Length)
                {
                    this.fileAgent.InsertLine(this.caret.Line, "");
                }
                else
                {
                    StringBuilder builder = new StringBuilder();
                    if (this.autoIndent)
                    {
                        string line = this.lines[this.caret.Line];
                        // Only tabs are counted, only before the caret, and counting stops at the
                        // first other character; leading spaces are not carried over.
                        for (int i = 0; i < Math.Min(line.Length, this.caret.Column); i++)
                        {
                            if (line[i] != '\t')
                            {
                                break;
                            }
                            numberOfTabs++;
                        }
                        for (int i = 0; i < numberOfTabs; i++)
                        {
                            builder.Append("\t");
                        }
                    }
                    builder.Append(this.lines[this.caret.Line].Substring(this.caret.Column));
                    this.fileAgent.SetLine(this.caret.Line, this.lines[this.caret.Line].Substring(
                        0, this.caret.Column));
                    this.fileAgent.InsertLine(this.caret.Line + 1, builder.ToString());
                }

                // The line count changed, so the lines are reloaded from the FileAgent before the
                // caret moves down.
                this.LoadLines();
                this.caret.Line++;
                this.caret.Column = (this.autoIndent) ? numberOfTabs : 0;
                this.selection.Clear(this.caret.Line, this.caret.Column);
                this.suspendPainting = false;
                this.OnTextModified();
                if (this.IsCaretVisible())
                {
                    this.Invalidate();
                }
                else
                {
                    this.ScrollToCaret();
                }
            }
            catch (Exception error)
            {
                Console.WriteLine(error.StackTrace);
            } 
        }

        /// <summary>
        /// With no selection, or a selection within one line, a tab character is typed. A selection
        /// over several lines is indented by adding a tab at the start of each of its lines, or
        /// unindented with Shift when every selected line starts with a tab.
        /// </summary>
        private void ProcessTab(bool shiftDown, bool ctrlDown)
        {
            if (this.selection.IsEmpty)
            {
                this.OnKeyPress(new KeyPressEventArgs('\t'));
                return;
            }
            if (this.selection.StartLine == this.selection.EndLine)
            {
                this.OnKeyPress(new KeyPressEventArgs('\t'));
                return;
            }
            if (shiftDown)
            {
                bool correctAll = true;

                // EndLine can equal lines.Length after SelectAll, so the loop stops at the last
                // real line.
                for (int i = this.selection.StartLine; i <= Math.Min(this.lines.Length - 1, 
                    this.selection.EndLine); i++)
                {
                    if (!this.lines[i].StartsWith("\t"))
                    {
                        correctAll = false;
                        break;
                    }
                }
                // If any selected line lacks a leading tab, Shift+Tab changes nothing.
                if (correctAll)
                {
                    for (int i = this.selection.StartLine; i <= Math.Min(this.lines.Length - 1,
                        this.selection.EndLine); i++)
                    {
                        StringBuilder builder = new StringBuilder();
                        if (this.lines[i].StartsWith("\t"))
                        {
                            builder.Append(this.lines[i].Substring(1));
                            this.fileAgent.SetLine(i, builder.ToString());
                            this.lines[i] = builder.ToString();
                        }
                    }
                    // Each line lost its first character, so the selection columns move left by
                    // one, but never below 0.
                    this.selection.StartColumn = Math.Max(0, this.selection.StartColumn - 1);
                    this.selection.EndColumn = Math.Max(0, this.selection.EndColumn - 1);
                    this.caret.Line = this.selection.StartLine;
                    this.caret.Column = this.selection.StartColumn;
                }
            }
            else
            {
                for (int i = this.selection.StartLine; i <= Math.Min(this.lines.Length - 1, 
                    this.selection.EndLine); i++)
                {
                    StringBuilder builder = new StringBuilder();
                    builder.Append("\t" + this.lines[i]);
                    this.fileAgent.SetLine(i, builder.ToString());
                    this.lines[i] = builder.ToString();
                }
                // Each line gained one character at its start, so both selection columns move
                // right by one to cover the same text.
                this.selection.StartColumn++;
                this.selection.EndColumn++;
                this.caret.Line = this.selection.StartLine;
                this.caret.Column = this.selection.StartColumn;
            }
            this.OnTextModified();
            this.Invalidate();
        }
        
        /// <summary>
        /// Removes the selected text. Within one line the line is patched in place; across lines
        /// the head of the first line and the tail of the last line are joined and the lines
        /// between them are removed, followed by a reload. Callers read selection.StartLine and
        /// StartColumn after this call to place the caret.
        /// </summary>
        private void DeleteSelection()
        {
            if (this.selection.StartLine == this.selection.EndLine)
            {
                StringBuilder builder = new StringBuilder();
                builder.Append(this.lines[this.selection.StartLine].Substring(0, 
                    this.selection.StartColumn));
                builder.Append(this.lines[this.selection.StartLine].Substring(
                    this.selection.EndColumn));
                this.fileAgent.SetLine(this.selection.StartLine, builder.ToString());
                this.lines[this.selection.StartLine] = builder.ToString();
            }
            else
            {
                StringBuilder builder = new StringBuilder();
                builder.Append(this.lines[this.selection.StartLine].Substring(0, 
                    this.selection.StartColumn));
                // With EndLine equal to lines.Length, as after SelectAll, there is no last line
                // whose tail could be kept.
                if (this.selection.EndLine < this.lines.Length)
                {
                    builder.Append(this.lines[this.selection.EndLine].Substring(
                        this.selection.EndColumn));
                }
                this.fileAgent.SetLine(this.selection.StartLine, builder.ToString());
                for (int i = this.selection.StartLine + 1; i <= Math.Min(this.lines.Length - 1, 
                    this.selection.EndLine); i++)
                {
                    this.fileAgent.RemoveLine(this.selection.StartLine + 1);
                }
                this.LoadLines();
            }
            this.selection.Clear();
        }

        /// <summary>
        /// Deletes the selection, or joins the caret's line to the previous one at column 0, or
        /// removes the character before the caret. At the very start of the text it does nothing.
        /// </summary>
        private void ProcessBackspace()
        {
            try
            {
                this.suspendPainting = true;
                if (!this.selection.IsEmpty)
                {
                    this.DeleteSelection();
                    this.caret.Line = this.selection.StartLine;
                    this.caret.Column = this.selection.StartColumn;
                }
                else
                {
                    if ((this.caret.Line == 0) && (this.caret.Column == 0))
                    {
                        this.suspendPainting = false;
                        return;
                    }
                    // For example, lines "ab" and "cd" with the caret at (1, 0) become "abcd",
                    // with the caret at (0, 2), the old length of the line above.
                    if ((this.caret.Column == 0) && (this.caret.Line > 0))
                    {
                        StringBuilder builder = new StringBuilder();
                        builder.Append(this.lines[this.caret.Line - 1]);
                        // On the position after the last line there is no line to append, so the
                        // caret only moves to the end of the previous line.
                        if (caret.Line < lines.Length)
                        {
                            builder.Append(this.lines[this.caret.Line]);
                            this.fileAgent.RemoveLine(this.caret.Line);                            
                        }
                        int length = this.lines[this.caret.Line - 1].Length;
                        this.fileAgent.SetLine(this.caret.Line - 1, builder.ToString());
                        this.LoadLines();
                        this.caret.Line--;
                        this.caret.Column = length;
                        this.selection.Clear(this.caret.Line, this.caret.Column);
                    }
                    else
                    {
                        StringBuilder builder = new StringBuilder();
                        builder.Append(this.lines[this.caret.Line].Substring(0, 
                            this.caret.Column - 1));
                        builder.Append(this.lines[this.caret.Line].Substring(this.caret.Column));
                        this.lines[this.caret.Line] = builder.ToString();
                        this.fileAgent.SetLine(this.caret.Line, builder.ToString());
                        this.caret.Column--;
                        this.selection.Clear(this.caret.Line, this.caret.Column);
                    }
                }
                this.suspendPainting = false;
                this.OnTextModified();
                if (this.IsCaretVisible())
                {
                    this.Invalidate();
                }
                else
                {
                    this.ScrollToCaret();
                }
            }
            catch (Exception error)
            {
                Console.WriteLine(error.StackTrace);
            }
        }

        /// <summary>
        /// Moves the caret for an arrow, Home, End, PageUp or PageDown key. With Shift the
        /// selection runs from its anchor, the end that the caret is not on, to the caret;
        /// without Shift it is cleared at the caret.
        /// </summary>
        private void ProcessCaretPosition(Keys key, bool shiftDown, bool ctrlDown)
        {
            // The anchor is the end of the selection that the caret is not on, or the caret itself
            // when nothing is selected.
            if (this.selection.IsEmpty)
            {
                this.selectionStart = new Point(this.caret.Line, this.caret.Column);
            }
            else if ((this.caret.Line == this.selection.StartLine) && 
                (this.caret.Column == this.selection.StartColumn))
            {
                this.selectionStart = new Point(this.selection.EndLine, this.selection.EndColumn);
            }
            else
            {
                this.selectionStart = new Point(this.selection.StartLine, this.selection.StartColumn);
            }

            switch (key)
            {
                case Keys.Left:
                    if (this.caret.Column > 0)
                    {
                        this.caret.Column--;
                    }
                    else if (this.caret.Line > 0)
                    {
                        this.caret.Line--;
                        this.caret.Column = this.lines[this.caret.Line].Length;
                    }
                    break;
                case Keys.Right:
                    // Right does nothing after the last line. At a line's end it moves to column 0
                    // of the next line, which may be the position after the last line.
                    if (this.caret.Line == this.lines.Length)
                    {
                        break;
                    }
                    if (this.caret.Column < this.lines[this.caret.Line].Length)
                    {
                        this.caret.Column++;
                    }
                    else
                    {
                        this.caret.Line++;
                        this.caret.Column = 0;
                    }
                    break;
                case Keys.Up:
                    this.caret.Line = Math.Max(0, this.caret.Line - 1);
                    break;
                case Keys.Down:
                    // Down can reach lines.Length, the empty position after the last line.
                    this.caret.Line = Math.Min(this.lines.Length, this.caret.Line + 1);
                    break;
                case Keys.Home:
                    this.caret.Line = ctrlDown ? 0 : this.caret.Line;
                    this.caret.Column = 0;
                    break;
                case Keys.End:
                    this.caret.Line = ctrlDown ? Math.Max(0, this.lines.Length - 1) : this.caret.Line;
                    // int.MaxValue is cut down to the line's length by the clamp below, so End
                    // lands on the last column.
                    this.caret.Column = int.MaxValue;
                    break;
                case Keys.PageUp:
                    this.ProcessPageUp(shiftDown);
                    break;
                case Keys.PageDown:
                    this.ProcessPageDown(shiftDown);
                    break;
            }
            // The column stays inside the caret's line: Up and Down keep it where the line allows,
            // End takes the line's end.
            this.caret.Column = (this.caret.Line < this.lines.Length) ? 
                Math.Min(this.caret.Column, this.lines[this.caret.Line].Length) : 0;

            // PageUp and PageDown update the selection themselves.
            if ((key != Keys.PageUp) && (key != Keys.PageDown))
            {
                if (shiftDown)
                {
                    this.CreateSelection(this.selectionStart, new Point(this.caret.Line, this.caret.Column));
                }
                else
                {
                    this.selection.Clear(this.caret.Line, this.caret.Column);
                }
            }
            if (!this.IsCaretVisible())
            {
                this.ScrollToCaret();
            }
            this.Invalidate();
            if (this.onPositionChanged != null)
            {
                this.onPositionChanged(this, new EventArgs());
            }
        }

        private void ProcessPageDown(bool shiftDown)
        {
            this.caret.Line = Math.Min(this.caret.Line + this.numberOfVisibleLines, this.lines.Length);
            this.caret.Column = 0;
            if (shiftDown)
            {
                // With Shift, a caret at or past the selection's end moves the end; otherwise it
                // moves the start.
                if (this.caret.Line >= this.selection.EndLine)
                {
                    this.selection.EndLine = this.caret.Line;
                    this.selection.EndColumn = this.caret.Column;
                }
                else
                {
                    this.selection.StartLine = this.caret.Line;
                    this.selection.StartColumn = this.caret.Column;
                }
            }
            else
            {
                this.selection.Clear(this.caret.Line, this.caret.Column);
            }
            this.startLine = Math.Max(0, this.caret.Line - this.numberOfVisibleLines);
            this.onScroll(this, new EventArgs());
        }

        private void ProcessPageUp(bool shiftDown)
        {
            this.caret.Line = Math.Max(this.caret.Line - this.numberOfVisibleLines, 0);
            this.caret.Column = 0;
            if (shiftDown)
            {
                if (this.caret.Line > this.selection.StartLine)
                {
                    this.selection.EndLine = this.caret.Line;
                    this.selection.EndColumn = this.caret.Column;
                }
                else
                {
                    this.selection.StartLine = this.caret.Line;
                    this.selection.StartColumn = this.caret.Column;
                }
            }
            else
            {
                this.selection.Clear(this.caret.Line, this.caret.Column);
            }
            this.startLine = this.caret.Line;
            this.onScroll(this, new EventArgs());
        }

        /// <summary>
        /// Deletes the selection, or the character at the caret, or joins the next line onto the
        /// caret's line at its end. At the end of the text it does nothing.
        /// </summary>
        private void ProcessDelete()
        {
            this.suspendPainting = true;

            if (!this.selection.IsEmpty)
            {
                this.DeleteSelection();
                this.caret.Line = this.selection.StartLine;
                this.caret.Column = this.selection.StartColumn;
            }
            else
            {
                if (this.caret.Line == this.lines.Length)
                {
                    this.suspendPainting = false;
                    return;
                }
                // At the end of the last line there is nothing to delete.
                if ((this.caret.Line == this.lines.Length - 1) && (this.caret.Column == this.lines[this.caret.Line].Length))
                {
                    this.suspendPainting = false;
                    return;
                }
                // At a line's end, the next line is appended and removed, and the lines are
                // reloaded because the count fell by one.
                if (this.caret.Column == this.lines[this.caret.Line].Length)
                {
                    StringBuilder builder = new StringBuilder();
                    builder.Append(this.lines[this.caret.Line]);
                    builder.Append(this.lines[this.caret.Line + 1]);
                    this.fileAgent.RemoveLine(this.caret.Line + 1);
                    this.fileAgent.SetLine(this.caret.Line, builder.ToString());
                    this.LoadLines();
                }
                else
                {
                    StringBuilder builder = new StringBuilder();
                    builder.Append(this.lines[this.caret.Line].Substring(0, 
                        this.caret.Column));
                    builder.Append(this.lines[this.caret.Line].Substring(this.caret.Column + 1));
                    this.lines[this.caret.Line] = builder.ToString();
                    this.fileAgent.SetLine(this.caret.Line, builder.ToString());
                }
            }
            this.suspendPainting = false;
            this.OnTextModified();
            if (this.IsCaretVisible())
            {
                this.Invalidate();
            }
            else
            {
                this.ScrollToCaret();
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Replaces the FileAgent with one for the given path. The caret goes to the text's start,
        /// and OnTextModified parses the new text.
        /// </summary>
        internal void LoadFile(string path)
        {
            this.fileAgent = new FileAgent(path);

            this.LoadLines();            
            this.SetCaretLocation(0, 0);
            this.OnTextModified();
        }

		internal void Copy()
		{
			// SelectedText joins lines with "\r\n"; passing true keeps the data on the clipboard
			// after the application exits.
			Clipboard.SetDataObject(this.SelectedText, true);
		}

        internal void Cut()
        {
            if (!this.selection.IsEmpty)
            {
                // In read-only mode, Cut only copies.
                if (this.readOnly)
                {
                    this.Copy();
                    return;
                }
                this.PrepareUndo();
                this.Copy();
                this.DeleteSelection();
                this.caret.Line = this.selection.StartLine;
                this.caret.Column = this.selection.StartColumn;
                this.OnTextModified();
                this.Invalidate();
            }
        }

        /// <summary>
        /// Inserts clipboard text at the caret, replacing the selection. A single line is patched
        /// into the caret's line; several lines are split over new lines through the FileAgent.
        /// </summary>
        internal void Paste()
        {
            if (this.readOnly)
            {
                return;
            }
            IDataObject data = Clipboard.GetDataObject();
            // Only data with a text format is pasted; anything else leaves the text and the
            // selection as they are.
            if (data.GetDataPresent(DataFormats.Text))
            {
                this.PrepareUndo();
                bool selectionDeleted = !this.selection.IsEmpty;
                if (selectionDeleted)
                {
                    this.DeleteSelection();
                    this.caret.Line = this.selection.StartLine;
                    this.caret.Column = this.selection.StartColumn;
                }

                string text = (string)data.GetData(DataFormats.Text);
                // An empty clipboard text returns after any selection was already deleted, leaving
                // that deletion in place and reporting it.
                if (text.Length == 0)
                {
                    if (selectionDeleted)
                    {
                        this.OnTextModified();
                        this.Invalidate();
                    }
                    return;
                }

                ArrayList pastedLines = new ArrayList();
                // ReadLine splits on "\r\n", "\n" or "\r", so clipboard text with any of these
                // line ends pastes the same way.
                StringReader reader = new StringReader(text);
                string line = null;
                while ((line = reader.ReadLine()) != null)
                {
                    pastedLines.Add(line);
                }
                // A line break at the end of the text starts one more, empty, line.
                if (text.EndsWith("\n") || text.EndsWith("\r"))
                {
                    pastedLines.Add(string.Empty);
                }
                // The whole client area is repainted unless the paste stays on one line, which
                // narrows it to the caret's row.
                Rectangle lineRectangle = this.ClientRectangle;

                // On the position after the last line, an empty line is created to paste into.
                if (this.caret.Line == this.lines.Length)
                {
                    this.fileAgent.InsertLine(this.caret.Line, "");
                    this.LoadLines();
                }
                // For example, "abc" with the caret at column 1 and "XY" pasted gives "aXYbc",
                // with the caret at column 3.
                if (pastedLines.Count == 1)
                {
                    StringBuilder builder = new StringBuilder();
                    builder.Append(this.lines[this.caret.Line].Substring(0, 
                        Math.Min(this.caret.Column, this.lines[this.caret.Line].Length)));
                    builder.Append((string)pastedLines[0]);
                    builder.Append(this.lines[this.caret.Line].Substring(this.caret.Column));
                    this.fileAgent.SetLine(this.caret.Line, builder.ToString());
                    this.lines[this.caret.Line] = builder.ToString();
                    this.caret.Column += ((string)pastedLines[0]).Length;
                    this.selection.Clear(this.caret.Line, this.caret.Column);
                    lineRectangle = new Rectangle(0, 
                        (this.caret.Line - this.startLine) * this.lineHeight, this.Width, 
                        this.lineHeight);
                }
                else
                {
                    // For example, "abc" with the caret at column 1 and "X\nY" pasted gives "aX"
                    // and "Ybc", with the caret at (1, 1), just after the last pasted line's text.
                    StringBuilder builder = new StringBuilder();
                    builder.Append(this.lines[this.caret.Line].Substring(0, 
                        Math.Min(this.caret.Column, this.lines[this.caret.Line].Length)));
                    builder.Append((string)pastedLines[0]);
                    string remaining = this.lines[this.caret.Line].Substring(
                        Math.Min(this.caret.Column, this.lines[this.caret.Line].Length));
                    this.fileAgent.SetLine(this.caret.Line, builder.ToString());
                    // Every pasted line after the first is inserted below the caret's line, in
                    // order.
                    for (int i = 1; i < pastedLines.Count; i++)
                    {
                        this.fileAgent.InsertLine(this.caret.Line + i, (string)pastedLines[i]);
                    }
                    // The rest of the line after the caret follows the last pasted line.
                    this.fileAgent.SetLine(this.caret.Line + pastedLines.Count - 1, 
                        (string)pastedLines[pastedLines.Count - 1] + remaining);
                    this.LoadLines();
                    this.caret.Line += pastedLines.Count - 1;
                    this.caret.Column = ((string)pastedLines[pastedLines.Count - 1]).Length;
                    this.selection.Clear(this.caret.Line, this.caret.Column);
                }
                this.OnTextModified();
                if (this.IsCaretVisible())
                {
                    this.Invalidate(lineRectangle);
                }
                else
                {
                    this.ScrollToCaret();
                }
            }          
        }

        /// <summary>
        /// Pushes a copy of every line plus the caret position. Each snapshot costs memory in
        /// proportion to the whole text, and only the newest undoStackSize snapshots are kept.
        /// </summary>
        internal void PrepareUndo()
        {
            try
            {
                Caret undoCaret = new Caret();
                undoCaret.Line = this.caret.Line;
                undoCaret.Column = this.caret.Column;
                string[] undoText = new string[this.lines.Length];
                this.lines.CopyTo(undoText, 0);
                this.undoStack.Add(new UndoInfo(undoText, undoCaret));

                // Past the limit, the oldest snapshot at index 0 is dropped.
                if (this.undoStack.Count > this.undoStackSize)
                {
                    this.undoStack.RemoveAt(0);
                }
            }
            catch (Exception error)
            {
                Console.WriteLine(error.StackTrace);
            }
        }

        /// <summary>
        /// Restores the newest snapshot through the FileAgent, clamps the caret into it with
        /// SetCaretLocation and reparses through OnTextModified. The snapshot is removed only after
        /// it has been applied.
        /// </summary>
        internal void Undo()
        {
            if (this.undoStack.Count > 0)
            {
                UndoInfo undoInfo = this.undoStack[this.undoStack.Count - 1] as UndoInfo;
                this.fileAgent.SetLines(undoInfo.Text);
                this.LoadLines();
                this.SetCaretLocation(undoInfo.Caret.Line, undoInfo.Caret.Column);
                this.Invalidate();
                this.OnTextModified();
                if (this.onPositionChanged != null)
                {
                    this.onPositionChanged(this, new EventArgs());
                }
                this.undoStack.RemoveAt(this.undoStack.Count - 1);
            }
        }

        internal bool CaseSensitive
        {
            get{return this.caseSensitive;}
            // The new setting is used from the next parse on; setting it does not reparse.
            set
            {
                this.caseSensitive = value;
            }
        }
        
        internal int TotalLines
        {
            get
            {
                // Read from the FileAgent, which can be ahead of the lines array between an edit
                // and the next LoadLines.
                if (this.fileAgent != null)
                {
                    return this.fileAgent.TotalLines;
                }
                return 0;
            }
        }

        internal int VisibleLines
        {
            get{return this.numberOfVisibleLines;}
        }

        internal int StartLine
        {
            get
            {
                return this.startLine;
            }
            // Only repaints. Rows that come into view keep the segments they have until a parse
            // reaches them.
            set
            {
                this.startLine = value;
                this.Invalidate();
            }
        }

        internal bool ShowLineNumbers
        {
            get{return this.showLineNumbers;}
            // Goes through OnTextModified because the gutter changes leftOffset, and every
            // segment's Left must be computed again.
            set
            {
                this.showLineNumbers = value;
                this.OnTextModified();
            }
        }

        internal Editor.MenuStyles ContextMenuStyle
        {
            set
            {
                // Only the Office style keeps owner drawing; any other style lets the menu draw
                // its items itself.
                bool ownerDraw = value == Editor.MenuStyles.Office;
                foreach (MenuItem item in this.contextMenu.MenuItems)
                {
                    item.OwnerDraw = ownerDraw;
                }
            }
        }

        internal int TabLength
        {
            get
            {
                return this.tabLength;
            }
            // Values below 1 become 1. With 4, tabString is four spaces and tabStringSigned is a
            // pilcrow followed by three spaces. A full synchronous parse follows, because every
            // width containing a tab changes.
            set
            {
                tabLength = Math.Max(1, value);
                StringBuilder builder = new StringBuilder(" ");
                StringBuilder signedBuilder = new StringBuilder();
                signedBuilder.Append('¶');
                for (int i = 0; i < tabLength - 1; i++)
                {
                    builder.Append(" ");
                    signedBuilder.Append(" ");
                }
                this.tabString = builder.ToString();
                this.tabStringSigned = signedBuilder.ToString();
                this.StopParsing();
                this.ParseAll();
                this.Invalidate();
            }
        }

        internal Encoding Encoding
        {
            get
            {
                if (this.fileAgent != null)
                {
                    return this.fileAgent.GetEncoding();
                }
                // Without a FileAgent, the text is reported as ASCII.
                return Encoding.ASCII;
            }
        }

        public override string Text
        {
            // Each line is followed by "\n", the last one included, so lines "a" and "b" give
            // "a\nb\n". Find's offsets and FindPosition(int, ...) count lines the same way.
            get 
            {
                StringBuilder builder = new StringBuilder();
                foreach (string str in this.lines)
                {
                    builder.Append(str + "\n");
                }
                return builder.ToString();
            }
            set
            {
                // The text is split on '\n' only, so a '\r' before it stays at the end of its
                // line. The caret then returns to the start.
                string[] lines = value.Split('\n');
                this.fileAgent.SetLines(lines);
                this.LoadLines();
                this.caret.Line = 0;
                this.caret.Column = 0;
                this.selection.Clear(this.caret.Line, this.caret.Column);
                this.OnTextModified();
                if (this.onPositionChanged != null)
                {
                    this.onPositionChanged(this, new EventArgs());
                }
            }
        }

        internal string[] Lines
        {
            // Returns the array the control itself uses.
            get{return this.lines;}
        }

        internal string SelectedText
        {
            // Single-line text is cut at the line's end. Multi-line text joins lines with "\r\n"
            // and stops at the end column of the last line, or after the last line when EndLine
            // equals lines.Length.
            get
            {
                if (this.selection.IsEmpty)
                {
                    return string.Empty;
                }

                StringBuilder builder = new StringBuilder();
                
                if (this.selection.StartLine == this.selection.EndLine)
                {                    
                    builder.Append(this.lines[this.selection.StartLine].Substring(
                        this.selection.StartColumn, Math.Min(this.lines[this.selection.StartLine].Length, 
                        this.selection.EndColumn) - this.selection.StartColumn));
                }
                else
                {
                    builder.Append(this.lines[this.selection.StartLine].Substring(
                        this.selection.StartColumn) + "\r\n"); 
                    for (int i = this.selection.StartLine + 1; i < this.selection.EndLine; i++)
                    {
                        builder.Append(this.lines[i] + "\r\n"); 
                    }
                    if (this.selection.EndLine < this.lines.Length)
                    {
                        builder.Append(this.lines[this.selection.EndLine].Substring(0, 
                            Math.Min(this.lines[this.selection.EndLine].Length, 
                            this.selection.EndColumn))); 
                    }
                }
                return builder.ToString();
            }
        }

        internal HighlightDescriptorCollection HighlightDescriptors
        {
            get{return this.highlightDescriptors;}
            set
            {
                // The background parse is stopped first, as it measures on controlGraphics too.
                this.StopParsing();
                // Descriptors may bring their own fonts, so the fast-measure check, the line
                // height and the row count are recomputed before the synchronous parse.
                this.highlightDescriptors = value;
                this.AnalyzeFonts();
                this.CalculateLineHeight();
                this.numberOfVisibleLines = this.Height / this.lineHeight + 1;
                if (this.onLineSizeChanged != null)
                {
                    this.onLineSizeChanged(this, EventArgs.Empty);
                }
                this.ParseAll();
            }
        }

        internal SeparatorCollection Separators
        {
            get{return this.separators;}
            set
            {
                // The new separators are used from the next parse on; setting them does not
                // reparse.
                this.separators = value;
            }
        }

        /// <summary>
        /// Changing the font redoes the same measurements and the same parse as the descriptors
        /// do.
        /// </summary>
        public override Font Font
        {
            get{return this.defaultFont;}
            set
            {
                this.StopParsing();
                this.defaultFont = value;
                // characterWidth only matters on the monospaced path, which AnalyzeFonts decides
                // next from this font.
                this.characterWidth = this.CalculateCharacterWidth();
                this.AnalyzeFonts();
                this.CalculateLineHeight();
                this.numberOfVisibleLines = this.Height / this.lineHeight + 1;
                this.ParseAll();
                this.Invalidate();         
                if (this.onLineSizeChanged != null)
                {
                    this.onLineSizeChanged(this, EventArgs.Empty);
                }
            }
        }

        internal int HorizontalOffset
        {
            get{return this.horizontalOffset;}
            set
            {
                // Painting subtracts this offset from every x, so a repaint is all a change needs.
                this.horizontalOffset = value;
                this.Invalidate();
            }
        }

        internal int CaretColumn
        {
            get
            {
                return this.caret.Column;
            }
        }

        internal int CaretLine
        {
            get
            {
                return this.caret.Line;
            }
        }

        internal bool AutoIndent
        {
            get
            {
                return this.autoIndent;
            }
            set
            {
                this.autoIndent = value;
            }
        }

        internal Color SelectionColor
        {
            get
            {
                return this.selectionColor;
            }
            set
            {
                this.selectionColor = value;
                // A new brush is made for each colour; the selection is repainted only if there is
                // one.
                this.selectionBrush = new SolidBrush(this.selectionColor);
                if (!this.selection.IsEmpty)
                {
                    this.Invalidate();
                }
            }
        }
        
        internal Color LineNumbersColor
        {
            get{return this.lineNumbersColor;}
            set 
            {
                this.lineNumbersColor = value;
                // The gutter is repainted only when it is shown.
                this.lineNumbersBrush = new SolidBrush(this.lineNumbersColor);
                if (this.showLineNumbers)
                {
                    this.Invalidate();
                }
            }
        }

        public override Color BackColor
        {
            get{return this.backgroundColor;}
            set
            {
                this.backgroundColor = value;
                // Painting fills the background with this brush, since OnPaintBackground draws
                // nothing.
                this.backgroundBrush = new SolidBrush(this.backgroundColor);
                this.Invalidate();
            }
        }

        public override Color ForeColor
        {
            get{return this.foregroundColor;}
            set
            {
                this.foregroundColor = value;
                fontBrush = new SolidBrush(this.foregroundColor);
                this.Invalidate();
            }
        }

        internal bool ReadOnly
        {
            get{return this.readOnly;}
            // Checked by every path that changes the text; caret movement, selection, copying and
            // search keep working.
            set{this.readOnly = value;}
        }

        internal bool ShowSpacesAndTabs
        {
            get
            {
                return this.showSpacesAndTabs;
            }
            set
            {
                // Segments keep the widths they were measured with; only the drawn text changes.
                this.showSpacesAndTabs = value;
                this.Invalidate();
            }
        }

        internal bool CanUndo
        {
            get
            {
                return this.undoStack.Count > 0;
            }
        }

        internal int Find(string searchText, int position)
        {
            // An empty search string finds nothing and leaves the marker as it is.
            if (searchText == string.Empty)
            {
                return -1;
            }

            string text = this.Text;
            int nextPosition = text.IndexOf(searchText, position);

            if (nextPosition > -1)
            {
                int line = 0;
                int column = 0;                
                this.FindPosition(nextPosition, ref line, ref column);
                this.marker.StartLine = this.marker.EndLine = line;
                this.marker.StartColumn = column;
                this.marker.EndColumn = column + searchText.Length;                                
                this.caret.Line = this.marker.StartLine;
                this.caret.Column = this.marker.StartColumn;
                this.Invalidate();
                this.ScrollToCaret();
            }
            else
            {
                this.marker.Clear();
                this.Invalidate();
            }

            return nextPosition;
        }

        internal int Replace(string oldText, string newText)
        {
            if (oldText == string.Empty)
            {
                return 0;
            }

            // The lines are joined without the line end that Text adds after the last one, which
            // the Text setter would turn into an extra empty line.
            string text = string.Join("\n", this.lines);
            // The matches are counted before replacing so the count can be returned. The Text
            // setter then reloads the lines, puts the caret at the start and reparses.
            int numberOfMatches = this.Count(text, oldText);
            if (numberOfMatches > 0)
            {  
                this.Text = text.Replace(oldText, newText);
            }

            return numberOfMatches;
        }        

        /// <summary>
        /// Counts matches moving past each one, as String.Replace replaces them, so overlapping
        /// matches do not count: "aa" in "aaa" gives 1.
        /// </summary>
        private int Count(string content, string text)
        {
            int counter = 0;
            for (int index = 0; (index = content.IndexOf(text, index)) > -1; 
                index = Math.Min(content.Length, index + text.Length))
            {
                counter++;
            }
            return counter;
        }

		internal void SetCaretLocation(int line, int col)
		{
            // Negative coordinates are ignored. Otherwise the line is capped at lines.Length and
            // the column at the line's length, so (5, 99) in a 3-line text becomes (3, 0).
            if (line < 0 || col < 0)
                return;

			this.caret.Line = Math.Min(line, this.lines.Length);			
			if (this.caret.Line < this.lines.Length)
				this.caret.Column = Math.Min(this.lines[this.caret.Line].Length, col);
			else
				this.caret.Column = 0;
            this.selection.Clear(this.caret.Line, this.caret.Column);
            if (this.onPositionChanged != null)
            {
                this.onPositionChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Scrolls as far as needed to bring the caret into view, vertically and horizontally, and
        /// raises OnScroll only when something changed.
        /// </summary>
        internal void ScrollToCaret()
        {
            Graphics g = this.CreateGraphics();
            bool changed = false;
            bool horizontalChanged = false;

            if ((this.caret.Line < this.startLine) || 
                (this.caret.Line > this.startLine + this.numberOfVisibleLines - 1))
            {
                this.startLine = Math.Max(0, Math.Min(this.caret.Line, 
                    this.lines.Length + 2 - this.numberOfVisibleLines));
                changed = true;
            }

            int maximumLineLength = this.GetMaximumLineLength();
            float lineWidth = 0;
            if (this.caret.Line < this.lines.Length)
            {
                // The text before the caret is measured with MeasureString and the default font,
                // not with the parse's measurements; leftOffset is not included.
                lineWidth = g.MeasureString(this.lines[this.caret.Line].Substring(0, 
                    this.caret.Column), this.defaultFont).Width;
            }
            g.Dispose();
            if ((lineWidth <= this.horizontalOffset) || (lineWidth >= this.horizontalOffset + this.Width))
            {
                // Near the end of the widest visible line, the view scrolls fully right; within
                // the first screen width it scrolls back to 0; otherwise the caret is centred.
                if (lineWidth >= maximumLineLength - this.Width)
                {
                    this.horizontalOffset = Math.Max(0, maximumLineLength - this.Width);
                }
                else if (lineWidth < this.Width)
                {
                    this.horizontalOffset = 0;
                }
                else
                {
                    this.horizontalOffset = (int)lineWidth - this.Width / 2;
                }                
                horizontalChanged = true;
            }

            if (changed || horizontalChanged)
            {
                this.Invalidate();
                this.onScroll(this, new EventArgs());
            }
        }

        /// <summary>
        /// Returns the right edge, in pixels including leftOffset, of the widest visible line plus
        /// a 10 px margin. Lines outside the window are not considered.
        /// </summary>
        internal int GetMaximumLineLength()
        {
            if (this.lines.Length == 0)
            {
                return 0;
            }
            if (this.segments == null)
            {
                return 0;
            }
            float maximumWidth = 0;
            for (int i = this.startLine; i <= Math.Min(this.lines.Length - 1, 
                this.startLine + this.numberOfVisibleLines - 1); i++)
            {
                maximumWidth = Math.Max(maximumWidth, this.GetPhysicalPosition(i, this.lines[i].Length));
            }
            return (int)maximumWidth + 10;
        }

        /// <summary>
        /// Selects from the text's start to the position after the last line, with EndColumn set to
        /// the last line's length, and puts the caret on that final position.
        /// </summary>
        internal void SelectAll()
        {
            if (this.TotalLines > 0)
            {
                this.selection.StartLine = 0;
                this.selection.StartColumn = 0;
                this.selection.EndLine = this.TotalLines;
                this.selection.EndColumn = this.lines[this.TotalLines - 1].Length;
                this.caret.Line = this.selection.EndLine;
                this.caret.Column = 0;
                if (this.onPositionChanged != null)
                {
                    this.onPositionChanged(this, new EventArgs());
                }
                if (this.IsCaretVisible())
                {
                    this.Invalidate();
                }
                else
                {
                    this.ScrollToCaret();
                }
            }
        }

        /// <summary>
        /// Lets the host feed keys through the same handling as keys typed into the control.
        /// </summary>
        internal void SendKeyMessage(ref System.Windows.Forms.Message msg, Keys keyData)
        {
            this.ProcessCmdKey(ref msg, keyData);
        }

        protected override bool ProcessDialogChar(char charCode)
        {
            // Returns false without calling the base, so no character is taken as a dialog
            // mnemonic and each one reaches OnKeyPress.
            return false;
        }

        /// <summary>
        /// Uses the same row range as ScrollToCaret. Horizontally it compares the caret's x, which
        /// includes leftOffset, with the scrolled range; a caret after the last line counts as x 0.
        /// </summary>
        private bool IsCaretVisible()
        {
            bool visibleVertical = true;
            bool visibleHorizontal = true;
            if ((this.caret.Line < this.startLine) || (this.caret.Line > this.startLine + this.numberOfVisibleLines - 1))
            {
                visibleVertical = false;
            }
            float caretPhysicalPosition = this.caret.Line == this.lines.Length ? 0 : 
                this.GetPhysicalPosition(this.caret.Line, this.caret.Column);
            if ((caretPhysicalPosition < this.horizontalOffset) || (caretPhysicalPosition > this.horizontalOffset + this.Width))
            {
                visibleHorizontal = false;
            }
            return visibleVertical && visibleHorizontal;
        }

        #endregion       

        #region private timer event handlers

        private void LoadLines()
        {
            // Copies every line from the FileAgent; this is needed after any change to the line
            // count.
            if (this.fileAgent != null)
            {
                this.lines = this.fileAgent.GetLines(0, this.fileAgent.TotalLines);
            }
        }

        private void Blink(object sender, EventArgs e)
        {
            this.paintCaret = !this.paintCaret;
            // Only the caret's row is repainted on each toggle.
            this.Invalidate(new Rectangle(0, (caret.Line - startLine) * lineHeight, this.Width, this.lineHeight));
        }

        #endregion

        #region private utility methods

        /// <summary>
        /// Maps a client pixel point to a text position. The row comes from y, clamped to 0 to
        /// lines.Length. Segments ending left of the point add their whole length to the column;
        /// inside the segment under the point, each prefix narrower than the point adds one. For
        /// example, with "abc" at Left 4 and 7 px per character, x 16 passes the prefixes of 0 and
        /// 7 px and stops at 14, giving column 2.
        /// </summary>
        private void FindPosition(int x, int y, ref int line, ref int column)
        {
            line = this.startLine + y / lineHeight;
            line = Math.Max(0, Math.Min(line, this.lines.Length));            
            if (line == this.lines.Length)
            {
                column = 0;
                return;
            }
            
            // The line's segment list is read directly, so this relies on a parse having covered
            // the line.
            ArrayList segmentLine = this.segments[line];
            column = 0;
            foreach (Segment segment in segmentLine)
            {
                if (x + this.horizontalOffset > segment.Left + segment.Width)
                {
                    column += segment.TextWidth;
                }
                else if (x + this.horizontalOffset > segment.Left)
                {
                    for (int i = 0; i <= segment.Text.Length; i++)
                    {
                        if (x + this.horizontalOffset > 
                            segment.Left + 
                            CalculateStringWidth(segment.Text.Substring(0, i), 
                            (segment.HighlightDescriptor == null) ? 
                            this.defaultFont : 
                            segment.HighlightDescriptor.Font))
                        {
                            column++;
                        }
                        else
                        {
                            return;
                        }
                    }
                }
                else
                {
                    return;
                }
            }
        }

        private void FindPosition(int index, ref int line, ref int column)
        {
            int length = 0;
            for (int i = 0; i < this.Lines.Length; i++)
            {
                if ((index >= length) && (index < length + this.Lines[i].Length + 1))
                {
                    line = i;
                    column = index - length;
                }
                length = length + this.Lines[i].Length + 1;
            }
        }

        /// <summary>
        /// Sets the selection from the text positions under a rectangle's top-left and bottom-right
        /// corners, taken in that order.
        /// </summary>
        private void CreateMouseSelection(Rectangle r)
        {
            int firstLine = 0;
            int firstColumn = 0;
            this.FindPosition(r.Left, r.Top, ref firstLine, ref firstColumn);
            int secondLine = 0;
            int secondColumn = 0;
            this.FindPosition(r.Right, r.Bottom, ref secondLine, ref secondColumn);
            this.selection.StartLine = firstLine;
            this.selection.StartColumn = firstColumn;
            this.selection.EndLine = secondLine;
            this.selection.EndColumn = secondColumn;
        }

        /// <summary>
        /// Points carry a line in X and a column in Y. The earlier point becomes the start: (5, 3)
        /// and (2, 7) give a start of (2, 7) and an end of (5, 3); on the same line the columns are
        /// ordered.
        /// </summary>
        private void CreateSelection(Point firstPoint, Point secondPoint)
        {
            this.selection.StartLine = Math.Min(firstPoint.X, secondPoint.X);
            this.selection.EndLine = Math.Max(firstPoint.X, secondPoint.X);
            if (firstPoint.X < secondPoint.X)
            {
                this.selection.StartColumn = firstPoint.Y;
                this.selection.EndColumn = secondPoint.Y;
            }
            else if (firstPoint.X > secondPoint.X)
            {
                this.selection.StartColumn = secondPoint.Y;
                this.selection.EndColumn = firstPoint.Y;
            }
            else
            {
                this.selection.StartColumn = Math.Min(firstPoint.Y, secondPoint.Y);
                this.selection.EndColumn = Math.Max(firstPoint.Y, secondPoint.Y);
            }
        }

        /// <summary>
        /// Returns the pixel width of text drawn in the given font. Tabs are expanded to tabLength
        /// characters first. The monospaced path multiplies characters by characterWidth, so "\tab"
        /// with a tab of 4 and 7 px per character gives 6 * 7 = 42. The other path asks GDI+ for
        /// the exact extent.
        /// </summary>
        private float CalculateStringWidth(string text, Font font)
        {
            if (text == null || text.Length == 0)
                return 0f;

            if (!this.monospaced)
            {
                float width = 0;
                string tabbedText = ReplaceTabs(text);
                int tabbedLength = tabbedText.Length;
                // controlGraphics and measuringFormat are shared with the background parse
                // thread, so measuring is serialised on controlGraphics; painting keeps its own
                // textPaintingFormat.
                lock (this.controlGraphics)
                {
                    CharacterRange[] ranges = new CharacterRange[]{new CharacterRange(0, tabbedLength)};
                    measuringFormat.SetMeasurableCharacterRanges(ranges);									
                    Region[] stringRegions = this.controlGraphics.MeasureCharacterRanges(tabbedText, font, 
                        formatRectangle, measuringFormat);
									 
                    // The right edge of the measured range is used, so any offset the layout puts
                    // before the first character is included in the width.
                    width = stringRegions[0].GetBounds(this.controlGraphics).Right;
                    stringRegions[0].Dispose();
                }
                return width;
            }
            else
            {
                string tabbedText = text.Replace("\t", tabString);
                return tabbedText.Length * this.characterWidth;
            }
        }

        /// <summary>
        /// Each space becomes a middle dot, one character for one, so column counts stay the same.
        /// </summary>
        private string ReplaceSpaces(string text)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == ' ')
                {
                    builder.Append('·');
                }
                else
                {
                    builder.Append(text[i]);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Each tab becomes a fixed run of tabLength characters, not a jump to the next tab stop:
        /// "ab\t" with a tab of 4 becomes six characters. The marked variant is used while spaces
        /// and tabs are shown.
        /// </summary>
        private string ReplaceTabs(string text)
        {
            string tab = this.showSpacesAndTabs ? this.tabStringSigned : this.tabString;
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\t')
                {
                    builder.Append(tab);
                }
                else
                {
                    builder.Append(text[i]);
                }
            }
            return builder.ToString();
        }

		/// <summary>
		/// Returns the x of a column on a line: leftOffset plus the widths of the whole segments
		/// before it, plus the measured prefix of the segment containing it. A column past every
		/// segment gives the end of the last segment.
		/// </summary>
		private float GetPhysicalPosition(int line, int column)
		{
			float x = this.leftOffset;
			int textPosition = 0;
            
			// A line the segments array does not reach, such as the position after the last line,
			// sits at leftOffset.
			if (line >= this.segments.Length)
			{
				return x;
			}
			// A line the last parse did not reach returns 0, not leftOffset.
			if (this.segments[line] == null)
			{
				return 0;
			}
			foreach (Segment segment in this.segments[line])
			{
				if ((textPosition + segment.TextWidth) <= column)
				{
					textPosition += segment.TextWidth;
					x += segment.Width;
				}
				else
				{
					x += this.CalculateStringWidth(segment.Text.Substring(0, column - textPosition), 
						(segment.HighlightDescriptor == null) ? this.defaultFont : 
                        segment.HighlightDescriptor.Font);
					break;
				}
			}
			return x;
		}
				
        /// <summary>
        /// Filters the list by the word before the caret, places it under the caret, selects its
        /// first entry if there is one, and shows it. Refresh paints it at once.
        /// </summary>
        public void ShowAutoComplete()
        {
            this.autoCompleteList.Filter = this.FindLastToken();
            this.SetAutoCompleteLocation(true);
            this.autoCompleteShown = true;
            if (this.autoCompleteList.Items.Count > 0)
            {
                this.autoCompleteList.SelectedIndex = 0;
            }
            this.autoCompleteList.Show();
            if (this.autoCompleteOpen != null)
            {
                this.autoCompleteOpen(this, new EventArgs());
            }
            this.autoCompleteList.Refresh();
        }

        private void HideAutoCompleteList()
        {
            this.autoCompleteList.Visible = false;
            this.autoCompleteShown = false;
            if (this.autoCompleteClosed != null)
            {
                this.autoCompleteClosed(this, new EventArgs());
            }
        }

        /// <summary>
        /// Each string becomes an item with an empty second field and -1, and the items are sorted
        /// with CaseInsensitiveComparer before the list receives them.
        /// </summary>
        public void SetAutoCompleteItems(System.Collections.Specialized.StringCollection words)
        {
            ArrayList items = new ArrayList();
            for (int i = 0; i < words.Count; i++)
            {
                items.Add(new AutoCompleteItem(words[i], "", -1));
            }
            items.Sort(new CaseInsensitiveComparer());
            this.autoCompleteList.Content = items;
        }

        public void SetAutoCompleteItems(AutoCompleteItem[] items, ImageList imageList)
        {
            ArrayList sortedItems = new ArrayList(items);
            sortedItems.Sort(new CaseInsensitiveComparer());
            this.autoCompleteList.ImageList = imageList;
            this.autoCompleteList.Content = sortedItems;
        }

        /// <summary>
        /// Places the list 10 px right of the caret and two font sizes plus 2 px below its row's
        /// top, keeps it inside the control's bounds, and flips it above the caret's row when it
        /// would overflow the bottom. For example, a caret at x 100 on a row at y 32 with a font
        /// size of 10 gives (110, 54).
        /// </summary>
        private void SetAutoCompleteLocation(bool moveHorizontally)
        {
            Point editPoint = new Point((int) this.GetPhysicalPosition(this.caret.Line, 
                this.caret.Column), 
                (this.caret.Line - this.startLine) * this.lineHeight);
            Point formPoint = new Point(editPoint.X + 10, 
                (int)(editPoint.Y + this.defaultFont.Size * 2f + 2));

            Rectangle r = new Rectangle(formPoint, this.autoCompleteList.Size);
            r.Width = this.autoCompleteList.Width;
            if (r.Left < this.Bounds.Left)
            {
                r.X = this.Bounds.Left;
            }
            if (r.Right > this.Bounds.Right)
            {
                r.X -= (r.Right -this.Bounds.Right);
            }
            if (r.Bottom > this.Bounds.Bottom)
            {
                r.Y = editPoint.Y - 2 - r.Height;
            }
            // When the list should not move sideways, its current X is kept and only the vertical
            // position changes.
            if (!moveHorizontally)
            {
                r.X = this.autoCompleteList.Left;
            }

            this.autoCompleteList.Bounds = r;
        }

        /// <summary>
        /// Replaces the word before the caret with the chosen item and moves the caret past it.
        /// With nothing chosen (an empty list) it only closes the list.
        /// </summary>
        internal void AcceptAutoCompleteItem()
        {
            AutoCompleteItem item = (AutoCompleteItem) autoCompleteList.SelectedItem;            
            if (item == null)
            {
                this.HideAutoCompleteList();
                return;
            }
            this.suspendPainting = true;            
            string token = this.FindLastToken();
            if (this.caret.Line < this.lines.Length)
            {
                StringBuilder builder = new StringBuilder();
                // The word before the caret is replaced by the label. For example, "Con" with the
                // caret at 3 and the label "Console" gives "Console", and the caret moves by 7 - 3
                // to column 7.
                builder.Append(this.lines[this.caret.Line].Substring(0, this.caret.Column - token.Length));
                builder.Append(item.Label);
                builder.Append(this.lines[this.caret.Line].Substring(this.caret.Column));
                this.lines[this.caret.Line] = builder.ToString();
                this.fileAgent.SetLine(this.caret.Line, builder.ToString());
            }
            else
            {
                // On the position after the last line, the label becomes a new line; the token is
                // empty there, so the caret ends at the label's length.
                this.fileAgent.InsertLine(this.caret.Line, item.Label);
                this.LoadLines();
            }
            this.caret.Column += item.Label.Length - token.Length;
            this.selection.Clear(this.caret.Line, this.caret.Column);
            this.suspendPainting = false;
            this.HideAutoCompleteList();
            this.Invalidate();
            this.OnTextModified();
        }

        /// <summary>
        /// Returns the text between the last separator before the caret and the caret. For example,
        /// "a.Wri" with the caret at 5 and '.' among the separators gives "Wri". With no separator,
        /// it runs from the line's start.
        /// </summary>
        private string FindLastToken()
        {
            string token = string.Empty;            
            if (this.caret.Line < this.lines.Length)
            {
                string line = this.lines[this.caret.Line];
                // The search for a separator starts at the character just before the caret,
                // clamped into the line.
                int splitBeginPosition = Math.Max(0, Math.Min(this.caret.Column - 1, line.Length - 1));                
                int lastIndex = line.LastIndexOfAny(this.separators.GetAsCharArray(), splitBeginPosition);                
                if (lastIndex == -1)
                {
                    lastIndex = 0;
                }
                else
                {
                    lastIndex++;
                }

                int tokenEnd = this.caret.Column;
                if (tokenEnd > lastIndex)
                {
                    token = line.Substring(lastIndex, tokenEnd - lastIndex);
                }
            }
            return token;
        }

        #endregion

        #region event handlers

        private void cutMenuItem_Click(object sender, EventArgs e)
        {
            this.Cut();
        }

        private void copyMenuItem_Click(object sender, EventArgs e)
        {
            this.Copy();
        }

        private void pasteMenuItem_Click(object sender, EventArgs e)
        {
            this.Paste();
        }

        private void autoCompleteList_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Key presses in the list go to the editor, so typing goes on while the list shows,
            // and OnTextModified narrows the filter.
            this.OnKeyPress(e);
        }

        #endregion

        #region private utility methods

        /// <summary>
        /// The row height is the largest height among the default font and every descriptor font,
        /// truncated to whole pixels.
        /// </summary>
        private void CalculateLineHeight()
        {
            float newHeight = this.defaultFont.Height;
            foreach (HighlightDescriptor item in this.highlightDescriptors)
            {
                newHeight = Math.Max(newHeight, item.Font.Height);
            }
            this.lineHeight = (int) newHeight;
        }

        #endregion

        #region mouse scrolling methods

        private void DoScroll()
        {
            this.scrollTimer.Enabled = true;
        }

        private void EndScroll()
        {
            this.scrollTimer.Enabled = false;
        }

        private void scrollTimer_Tick(object sender, EventArgs e)
        {
            if ((this.scrollDirection == 1) && (this.startLine > 0))
            {
                this.startLine--;                
                this.CreateSelection(this.mouseStartPoint, new Point(this.startLine, 0));
                this.caret.Line = this.startLine;
                this.caret.Column = 0;
                this.onPositionChanged(this, new EventArgs());
                this.Invalidate();
                this.onScroll(this, EventArgs.Empty);
            }
            else if ((this.scrollDirection == 2) && ((this.startLine + this.numberOfVisibleLines) <= 
                (this.lines.Length + 1)))
            {
                this.startLine++;                
                this.CreateSelection(this.mouseStartPoint, new Point(Math.Min(this.lines.Length, 
                    Math.Max(0, this.startLine + this.numberOfVisibleLines - 2)), 0));
                this.caret.Line = Math.Min(this.lines.Length, 
                    Math.Max(0, this.startLine + this.numberOfVisibleLines - 2));
                this.caret.Column = 0;
                this.onPositionChanged(this, new EventArgs());
                this.Invalidate();
                this.onScroll(this, EventArgs.Empty);
            }
        }

        #endregion

        #region context menu methods

        /// <summary>
        /// Draws a menu item with a 20 px side strip for its icon and its text starting 24 px from
        /// the left. A "-" item is drawn as a separator line. Disabled items draw their icon
        /// through the ColorMatrix built below, and selected items get a filled, black-framed
        /// background.
        /// </summary>
        private void MenuItem_DrawItem(object sender, DrawItemEventArgs e)
        {
            MenuItem item = sender as MenuItem;
            Brush background = this.menuBackgroundBrush;
            Brush font = this.menuActiveFontBrush;
            int sideWidth = 20;
            Image image = this.GetMenuImage(item);

            if (item.Text == "-")
            {
                font = Brushes.LightGray;
                e.Graphics.FillRectangle(this.menuBackgroundBrush, e.Bounds);
                e.Graphics.FillRectangle(this.menuSideBrush, e.Bounds.Left, e.Bounds.Top, sideWidth, 
                    e.Bounds.Height);
                e.Graphics.DrawLine(Pens.DarkGray, sideWidth + 4, e.Bounds.Top + e.Bounds.Height / 2, 
                    e.Bounds.Right, e.Bounds.Top + e.Bounds.Height / 2);
                return;
            }

            if ((e.State & DrawItemState.Disabled) == DrawItemState.Disabled)
            {
                font = Brushes.DarkGray;
                e.Graphics.FillRectangle(background, e.Bounds);
                e.Graphics.FillRectangle(this.menuSideBrush, e.Bounds.Left, e.Bounds.Top, 
                    sideWidth, e.Bounds.Height);
                e.Graphics.DrawString(item.Text, e.Font, font, sideWidth + 4, 
                    e.Bounds.Top + (e.Bounds.Height - e.Font.Height) / 2);
                if (image != null)
                {
                    float[][] values = new float[6][];
                    values[0] = new float[] {0.3f, 0.3f, 0.3f, 1, 1};
                    values[1] = new float[] {0.1f, 0.1f, 0.1f, 1, 1};
                    values[2] = new float[] {0.1f, 0.1f, 0.1f, 1, 1};
                    values[3] = new float[] {0.3f, 0.3f, 0.3f, 1, 1};
                    values[4] = new float[] {0.08f, 0.08f, 0.08f, 0, 1};
                    values[5] = new float[] {1, 1, 1, 1, 1};
                    ColorMatrix cm = new ColorMatrix(values);
                    ImageAttributes ia = new ImageAttributes();
                    ia.SetColorMatrix(cm);
                    e.Graphics.DrawImage(image, new Rectangle(e.Bounds.Left + 2, e.Bounds.Top + 2, 16, 16), 0, 0, 
                        image.Width, image.Height, GraphicsUnit.Pixel, ia);
                }
            }
            else if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
            {
                background = this.menuSelectedBrush;
                e.Graphics.FillRectangle(background, e.Bounds);
                Rectangle r = new Rectangle(e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, 
                    e.Bounds.Height - 1);
                e.Graphics.DrawRectangle(Pens.Black, r);
                e.Graphics.DrawString(item.Text, e.Font, font, sideWidth + 4,
                    e.Bounds.Top + (e.Bounds.Height - e.Font.Height) / 2);
                if (image != null)
                {
                    e.Graphics.DrawImage(image, e.Bounds.Left + 1, e.Bounds.Top + 1);
                }
            }
            else
            {
                e.Graphics.FillRectangle(background, e.Bounds);
                e.Graphics.FillRectangle(this.menuSideBrush, e.Bounds.Left, e.Bounds.Top, 
                    sideWidth, e.Bounds.Height);
                if (image != null)
                {
                    e.Graphics.DrawImage(image, e.Bounds.Left + 2, e.Bounds.Top + 2);
                }
                e.Graphics.DrawString(item.Text, e.Font, font, sideWidth + 4, 
                    e.Bounds.Top + (e.Bounds.Height - e.Font.Height) / 2);
            }

            // A shortcut is right-aligned 6 px from the item's right edge.
            if ((item.Shortcut != Shortcut.None) && (item.ShowShortcut))
            {
                string shortcut = this.GetShortcutText(item.Shortcut);
                SizeF size = e.Graphics.MeasureString(shortcut, e.Font);
                e.Graphics.DrawString(shortcut, e.Font, font, e.Bounds.Right - size.Width - 6, 
                    e.Bounds.Top + (e.Bounds.Height - e.Font.Height) / 2);
            }
        }

        /// <summary>
        /// Gives readable names to the three editing shortcuts and Delete; any other shortcut uses
        /// its enum name.
        /// </summary>
        private string GetShortcutText(Shortcut shortcut)
        {
            switch (shortcut)
            {
                case Shortcut.CtrlC:
                    return "Ctrl+C";
                case Shortcut.CtrlX:
                    return "Ctrl+X";
                case Shortcut.CtrlV:
                    return "Ctrl+V";
                case Shortcut.Del:
                    return "Delete";
                default:
                    return shortcut.ToString();
            }
        }

        /// <summary>
        /// Picks an icon by item text; the order of the resource image strip must match these
        /// indexes.
        /// </summary>
        private Image GetMenuImage(MenuItem item)
        {
            if (item.Text == "Cut")
            {
                return this.menuImages.Images[0];
            }
            if (item.Text == "Copy")
            {
                return this.menuImages.Images[1];
            }
            if (item.Text == "Paste")
            {
                return this.menuImages.Images[2];
            }
            return null;
        }

        /// <summary>
        /// Every item is 120 px wide, 20 px high, or 6 px for a separator.
        /// </summary>
        private void MenuItem_MeasureItem(object sender, MeasureItemEventArgs e)
        {
            MenuItem item = sender as MenuItem;
            e.ItemHeight = (item.Text == "-") ? 6 : 20;
            e.ItemWidth = 120;
        }

        #endregion
    }
}
