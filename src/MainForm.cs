/*
 * Runs the main puzzle-solver window, which on construction creates and shows three helper
 * windows, loads a default puzzle and fills the subdivision choices. An image file dropped on the
 * form becomes the search source, and a red clipping rectangle selects a region of it. The left
 * drag moves the rectangle and the right drag resizes it. ClipSearchPiece copies that region,
 * masks it with the puzzle's mask and wraps it as a one-piece Puzzle. Search scores that piece in
 * four rotations against every unfound puzzle piece and opens a Results window, which stays in the
 * results list until Results_Closed. The clipping fields are shared state between the mouse
 * handlers, DrawPieceMargins and ClipSearchPiece, and puzzle data is saved when the form closes.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;

namespace PuzzleSolver
{
	public class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Holds the default clipping rectangle. The static constructor passes its own type to
		/// InitClass, which reads app settings keyed "PuzzleSolver.MainForm.&lt;fieldName&gt;"
		/// (declaring type plus field name) and converts each value with the invariant culture; a
		/// field with no entry keeps 0.
		/// </summary>
		public class Settings : ClassSettings 
		{
			protected static int clippingRectLeft = 0;
			protected static int clippingRectWidth = 0;
			protected static int clippingRectTop = 0;
			protected static int clippingRectHeight = 0;

			static Settings()
			{
				InitClass(typeof(Settings));
			}
		}

		/// <summary>
		/// Exists only so the instance method GetSetting can be called. GetSetting uses
		/// this.GetType(), so it finds the static fields declared on Settings.
		/// </summary>
		private static Settings settings = new Settings();

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		// Attributes accessed from children forms
		// ----------------------------------------------------------------------------------
		// Piece information window
		private PieceInfo _pieceInfo;
		public PieceInfo PieceInfo
		{
			get { return this._pieceInfo; }
		}
		// Puzzle background image window
		private PuzzleInfo _puzzleInfo;
		public PuzzleInfo PuzzleInfo
		{
			get { return this._puzzleInfo; }
		}

		// Puzzle filter image window
		private PuzzleInfoFilter _puzzleInfoFilter;
		// ----------------------------------------------------------------------------------

		private string searchPieceFilename;
		private Puzzle searchPiece;
		private System.Drawing.Bitmap bmpSearchPieceOriginal;
		private System.Drawing.Bitmap bmpSearchPieceFixed;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button btnApplySubdivisions;
		private System.Windows.Forms.ComboBox cboSubdivisions;
		private System.Windows.Forms.CheckBox chkShow;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.PictureBox pbSearchPieceOriginal;
		private System.Windows.Forms.PictureBox pbSearchPieceFixed;
		private System.Windows.Forms.Button btnSearch;
		private System.Drawing.Pen marginsPen = new Pen(Color.Red);
		/// <summary>
		/// Per-instance clipping rectangle in picture-box pixels, changed by mouse drags and
		/// restored from Settings by ResetMargins.
		/// </summary>
		private int clippingRectLeft;
		private int clippingRectTop;
		private int clippingRectWidth;
		private int clippingRectHeight;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ComboBox cboMaxResults;
		private System.Windows.Forms.CheckBox chbResetMargins;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TrackBar tkbFalse;
		private System.Windows.Forms.TrackBar tkbTrue;
		private System.Windows.Forms.TrackBar tkbHidden;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label lblStats;
		private System.Windows.Forms.Button btn_CalculateFilter;
		private System.Windows.Forms.Button btnSaveDataToDisk;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.ToolTip toolTip;
		/// <summary>
		/// Open Results windows, kept so UpdatePieceStatus can reach each of them.
		/// </summary>
		private System.Collections.ArrayList results = new ArrayList();
		public MainForm()
		{
			// The child windows are created before InitializeComponent. The trackbars are set from
			// PuzzleInfo's alpha values only afterwards, once the controls exist.
			_pieceInfo = new PieceInfo(this);
			_puzzleInfo = new PuzzleInfo(this);
			_puzzleInfoFilter = new PuzzleInfoFilter(this);
			_puzzleInfo.LoadDefaultPuzzle();
			_pieceInfo.Show();
			_puzzleInfo.Show();
			_puzzleInfoFilter.Show();

			InitializeComponent();


			// Offers 1 through Piece.MaxSubdivisions; selecting index 0 makes 1 the default.
			for ( int i = 1; i <= Piece.MaxSubdivisions; i++ )
			{
				cboSubdivisions.Items.Add(i);
			}
			cboSubdivisions.SelectedIndex = 0;

			ResetMargins();

			tkbFalse.Value = _puzzleInfo.notFoundAlpha;
			tkbTrue.Value = _puzzleInfo.foundAlpha;
			tkbHidden.Value = _puzzleInfo.hiddenAlpha;
		}

		public void ResetMargins()
		{
			// Each name must match a Settings field exactly, or GetSetting throws; the (int)
			// unboxing works because the fields are declared int.
			this.clippingRectLeft = (int) MainForm.settings.GetSetting("clippingRectLeft");
			this.clippingRectTop = (int) MainForm.settings.GetSetting("clippingRectTop");
			this.clippingRectWidth = (int) MainForm.settings.GetSetting("clippingRectWidth");
			this.clippingRectHeight = (int) MainForm.settings.GetSetting("clippingRectHeight");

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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.chkShow = new System.Windows.Forms.CheckBox();
			this.btnApplySubdivisions = new System.Windows.Forms.Button();
			this.cboSubdivisions = new System.Windows.Forms.ComboBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.label5 = new System.Windows.Forms.Label();
			this.btn_CalculateFilter = new System.Windows.Forms.Button();
			this.label4 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.tkbHidden = new System.Windows.Forms.TrackBar();
			this.tkbTrue = new System.Windows.Forms.TrackBar();
			this.chbResetMargins = new System.Windows.Forms.CheckBox();
			this.cboMaxResults = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.btnSearch = new System.Windows.Forms.Button();
			this.pbSearchPieceFixed = new System.Windows.Forms.PictureBox();
			this.pbSearchPieceOriginal = new System.Windows.Forms.PictureBox();
			this.tkbFalse = new System.Windows.Forms.TrackBar();
			this.btnSaveDataToDisk = new System.Windows.Forms.Button();
			this.lblStats = new System.Windows.Forms.Label();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.tkbHidden)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.tkbTrue)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pbSearchPieceFixed)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pbSearchPieceOriginal)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.tkbFalse)).BeginInit();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.chkShow);
			this.groupBox1.Controls.Add(this.btnApplySubdivisions);
			this.groupBox1.Controls.Add(this.cboSubdivisions);
			this.groupBox1.Location = new System.Drawing.Point(8, 8);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(260, 48);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Subdividisions";
			// 
			// chkShow
			// 
			this.chkShow.Location = new System.Drawing.Point(104, 16);
			this.chkShow.Name = "chkShow";
			this.chkShow.Size = new System.Drawing.Size(67, 24);
			this.chkShow.TabIndex = 2;
			this.chkShow.Text = "Mostrar";
			this.chkShow.Visible = false;
			// 
			// btnApplySubdivisions
			// 
			this.btnApplySubdivisions.Location = new System.Drawing.Point(177, 16);
			this.btnApplySubdivisions.Name = "btnApplySubdivisions";
			this.btnApplySubdivisions.Size = new System.Drawing.Size(75, 23);
			this.btnApplySubdivisions.TabIndex = 1;
			this.btnApplySubdivisions.Text = "Aplicar";
			this.btnApplySubdivisions.Visible = false;
			this.btnApplySubdivisions.Click += new System.EventHandler(this.btnApplySubdivisions_Click);
			// 
			// cboSubdivisions
			// 
			this.cboSubdivisions.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboSubdivisions.Location = new System.Drawing.Point(8, 16);
			this.cboSubdivisions.Name = "cboSubdivisions";
			this.cboSubdivisions.Size = new System.Drawing.Size(80, 21);
			this.cboSubdivisions.TabIndex = 0;
			this.toolTip.SetToolTip(this.cboSubdivisions, "-Sets the resolution used to compare piece\'s images");
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.label5);
			this.groupBox2.Controls.Add(this.btn_CalculateFilter);
			this.groupBox2.Controls.Add(this.label4);
			this.groupBox2.Controls.Add(this.label3);
			this.groupBox2.Controls.Add(this.label2);
			this.groupBox2.Controls.Add(this.tkbHidden);
			this.groupBox2.Controls.Add(this.tkbTrue);
			this.groupBox2.Controls.Add(this.chbResetMargins);
			this.groupBox2.Controls.Add(this.cboMaxResults);
			this.groupBox2.Controls.Add(this.label1);
			this.groupBox2.Controls.Add(this.btnSearch);
			this.groupBox2.Controls.Add(this.pbSearchPieceFixed);
			this.groupBox2.Controls.Add(this.pbSearchPieceOriginal);
			this.groupBox2.Controls.Add(this.tkbFalse);
			this.groupBox2.Location = new System.Drawing.Point(8, 64);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(607, 472);
			this.groupBox2.TabIndex = 3;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Piece to search";
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(447, 205);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(117, 13);
			this.label5.TabIndex = 14;
			this.label5.Text = "Alpha channel settings:";
			// 
			// btn_CalculateFilter
			// 
			this.btn_CalculateFilter.Location = new System.Drawing.Point(328, 16);
			this.btn_CalculateFilter.Name = "btn_CalculateFilter";
			this.btn_CalculateFilter.Size = new System.Drawing.Size(91, 23);
			this.btn_CalculateFilter.TabIndex = 13;
			this.btn_CalculateFilter.Text = "Calcular Filtro";
			this.btn_CalculateFilter.UseVisualStyleBackColor = true;
			this.btn_CalculateFilter.Visible = false;
			this.btn_CalculateFilter.Click += new System.EventHandler(this.btn_CalculateFilter_Click);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(544, 232);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(48, 16);
			this.label4.TabIndex = 12;
			this.label4.Text = "Hidden";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(496, 232);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(32, 16);
			this.label3.TabIndex = 11;
			this.label3.Text = "True";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(448, 232);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(32, 16);
			this.label2.TabIndex = 10;
			this.label2.Text = "False";
			// 
			// tkbHidden
			// 
			this.tkbHidden.Location = new System.Drawing.Point(544, 256);
			this.tkbHidden.Maximum = 255;
			this.tkbHidden.Name = "tkbHidden";
			this.tkbHidden.Orientation = System.Windows.Forms.Orientation.Vertical;
			this.tkbHidden.Size = new System.Drawing.Size(45, 160);
			this.tkbHidden.SmallChange = 5;
			this.tkbHidden.TabIndex = 9;
			this.tkbHidden.TickFrequency = 5;
			this.tkbHidden.TickStyle = System.Windows.Forms.TickStyle.Both;
			this.toolTip.SetToolTip(this.tkbHidden, "-Sets the alpha value for all pieces set as hidden");
			this.tkbHidden.Scroll += new System.EventHandler(this.tkbAlpha_Scroll);
			// 
			// tkbTrue
			// 
			this.tkbTrue.Location = new System.Drawing.Point(496, 256);
			this.tkbTrue.Maximum = 255;
			this.tkbTrue.Name = "tkbTrue";
			this.tkbTrue.Orientation = System.Windows.Forms.Orientation.Vertical;
			this.tkbTrue.Size = new System.Drawing.Size(45, 160);
			this.tkbTrue.SmallChange = 5;
			this.tkbTrue.TabIndex = 8;
			this.tkbTrue.TickFrequency = 5;
			this.tkbTrue.TickStyle = System.Windows.Forms.TickStyle.Both;
			this.toolTip.SetToolTip(this.tkbTrue, "-Sets the alpha value for all pieces found");
			this.tkbTrue.Scroll += new System.EventHandler(this.tkbAlpha_Scroll);
			// 
			// chbResetMargins
			// 
			this.chbResetMargins.Checked = true;
			this.chbResetMargins.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chbResetMargins.Location = new System.Drawing.Point(456, 432);
			this.chbResetMargins.Name = "chbResetMargins";
			this.chbResetMargins.Size = new System.Drawing.Size(136, 32);
			this.chbResetMargins.TabIndex = 7;
			this.chbResetMargins.Text = "Reset clipping rectangle after loading an image";
			// 
			// cboMaxResults
			// 
			this.cboMaxResults.Items.AddRange(new object[] {
															   "10",
															   "20",
															   "50",
															   "100",
															   "500",
															   "1000"});
			this.cboMaxResults.Location = new System.Drawing.Point(112, 16);
			this.cboMaxResults.Name = "cboMaxResults";
			this.cboMaxResults.Size = new System.Drawing.Size(64, 21);
			this.cboMaxResults.TabIndex = 6;
			this.cboMaxResults.Text = "10";
			this.toolTip.SetToolTip(this.cboMaxResults, "-Selects how many results will be showed when searching the piece");
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(88, 16);
			this.label1.TabIndex = 5;
			this.label1.Text = "Max. results";
			// 
			// btnSearch
			// 
			this.btnSearch.Location = new System.Drawing.Point(232, 16);
			this.btnSearch.Name = "btnSearch";
			this.btnSearch.Size = new System.Drawing.Size(75, 23);
			this.btnSearch.TabIndex = 3;
			this.btnSearch.Text = "Search";
			this.toolTip.SetToolTip(this.btnSearch, "-Compares the clipped image of a piece with all pieces not found yet , and shows" +
				" the most similar ones");
			this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
			// 
			// pbSearchPieceFixed
			// 
			this.pbSearchPieceFixed.BackColor = System.Drawing.Color.DarkGray;
			this.pbSearchPieceFixed.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.pbSearchPieceFixed.Location = new System.Drawing.Point(448, 48);
			this.pbSearchPieceFixed.Name = "pbSearchPieceFixed";
			this.pbSearchPieceFixed.Size = new System.Drawing.Size(144, 144);
			this.pbSearchPieceFixed.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pbSearchPieceFixed.TabIndex = 2;
			this.pbSearchPieceFixed.TabStop = false;
			// 
			// pbSearchPieceOriginal
			// 
			this.pbSearchPieceOriginal.BackColor = System.Drawing.Color.DarkGray;
			this.pbSearchPieceOriginal.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.pbSearchPieceOriginal.Cursor = System.Windows.Forms.Cursors.SizeAll;
			this.pbSearchPieceOriginal.Location = new System.Drawing.Point(8, 48);
			this.pbSearchPieceOriginal.Name = "pbSearchPieceOriginal";
			this.pbSearchPieceOriginal.Size = new System.Drawing.Size(432, 416);
			this.pbSearchPieceOriginal.TabIndex = 1;
			this.pbSearchPieceOriginal.TabStop = false;
			this.toolTip.SetToolTip(this.pbSearchPieceOriginal, "-Drag and drop: load a piece(s) photo here.\r\n-Left mouse button: move the clipping rectangle (red).\r\n-Right mouse button: resize the clipping rectangle (red).");
			this.pbSearchPieceOriginal.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pbSearchPieceOriginal_MouseDown);
			this.pbSearchPieceOriginal.MouseMove += new System.Windows.Forms.MouseEventHandler(this.pbSearchPieceOriginal_MouseMove);
			this.pbSearchPieceOriginal.MouseUp += new System.Windows.Forms.MouseEventHandler(this.pbSearchPieceOriginal_MouseUp);
			// 
			// tkbFalse
			// 
			this.tkbFalse.Location = new System.Drawing.Point(448, 256);
			this.tkbFalse.Maximum = 255;
			this.tkbFalse.Name = "tkbFalse";
			this.tkbFalse.Orientation = System.Windows.Forms.Orientation.Vertical;
			this.tkbFalse.Size = new System.Drawing.Size(45, 160);
			this.tkbFalse.SmallChange = 5;
			this.tkbFalse.TabIndex = 5;
			this.tkbFalse.TickFrequency = 5;
			this.tkbFalse.TickStyle = System.Windows.Forms.TickStyle.Both;
			this.toolTip.SetToolTip(this.tkbFalse, "-Sets the alpha value for all pieces not found yet");
			this.tkbFalse.Scroll += new System.EventHandler(this.tkbAlpha_Scroll);
			// 
			// btnSaveDataToDisk
			// 
			this.btnSaveDataToDisk.Location = new System.Drawing.Point(274, 24);
			this.btnSaveDataToDisk.Name = "btnSaveDataToDisk";
			this.btnSaveDataToDisk.Size = new System.Drawing.Size(103, 23);
			this.btnSaveDataToDisk.TabIndex = 4;
			this.btnSaveDataToDisk.Text = "Save puzzle data";
			this.toolTip.SetToolTip(this.btnSaveDataToDisk, "-Saves all puzzle data to disk");
			this.btnSaveDataToDisk.Click += new System.EventHandler(this.btnSaveToCache_Click);
			// 
			// lblStats
			// 
			this.lblStats.Location = new System.Drawing.Point(383, 8);
			this.lblStats.Name = "lblStats";
			this.lblStats.Size = new System.Drawing.Size(217, 56);
			this.lblStats.TabIndex = 5;
			this.lblStats.Text = "Click here to update stats";
			this.toolTip.SetToolTip(this.lblStats, "-Click: update stats");
			this.lblStats.Click += new System.EventHandler(this.lblStats_Click);
			// 
			// MainForm
			// 
			this.AllowDrop = true;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(627, 542);
			this.Controls.Add(this.lblStats);
			this.Controls.Add(this.btnSaveDataToDisk);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.Name = "MainForm";
			this.Text = "Puzzle Solver";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.MainForm_DragDrop);
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.MainForm_DragEnter);
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.tkbHidden)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.tkbTrue)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pbSearchPieceFixed)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pbSearchPieceOriginal)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.tkbFalse)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new MainForm());
		}

		private void btnApplySubdivisions_Click(object sender, System.EventArgs e)
		{
			int subdivisions = Int32.Parse(cboSubdivisions.Text);
			PuzzleInfo.Puzzle.SetSubdivisions(subdivisions);

			if ( this.chkShow.Checked )
			{
				Puzzle puzzle = this.PuzzleInfo.Puzzle;

				int horizontalPieces = puzzle.HorizontalPieces;
				int verticalPieces = puzzle.VerticalPieces;
				// Builds one bitmap per mask rotation, in which each piece becomes a
				// subdivisions-by-subdivisions block of its tone values.
				for ( int cw = 0; cw < Piece.MaxMaskRotations; cw++ )
				{
					Bitmap bmpSubdivision = new Bitmap(horizontalPieces * subdivisions, verticalPieces * subdivisions);
					Rectangle rect = new Rectangle(0, 0, horizontalPieces * subdivisions, verticalPieces * subdivisions);

					BitmapData bmpSubdivisionData = bmpSubdivision.LockBits (
						rect, 
						ImageLockMode.ReadWrite, 
						bmpSubdivision.PixelFormat);

					// Declarations for speed
					IntPtr Scan0 = bmpSubdivisionData.Scan0;

					// Increases the speed
					int bytesPerPixel;
					// The Bitmap(int, int) constructor produces Format32bppArgb, so each pixel
					// takes 4 bytes.
					if ( bmpSubdivision.PixelFormat == PixelFormat.Format32bppArgb )
					{
						bytesPerPixel = 4;
					}
					else
					{
						throw new Exception("Formato de pixel no reconocido.");
					}
					int byteCountToAllocate = horizontalPieces * subdivisions * verticalPieces * subdivisions * bytesPerPixel;
					byte[] rgbValues = new byte[byteCountToAllocate];

					for ( int h = 0; h < verticalPieces; h++ )
					{
						for ( int w = 0; w < horizontalPieces; w++ )
						{
							Piece piece = puzzle.Pieces[w][h];
							// Pieces without tones for this rotation and subdivision leave their
							// block as zero bytes, which is fully transparent.
							if ( piece.Tones[cw][subdivisions] != null )
							{
								for ( int y = 0; y < subdivisions; y++ )
								{
									for ( int x = 0; x < subdivisions; x++ )
									{
										Tone tone = piece.Tones[cw][subdivisions][x][y];
										// Example with horizontalPieces=3 and subdivisions=2: the
										// image row is 6 pixels wide. Piece w=1, h=0, cell x=1,
										// y=1 lands at row 1, column 3, so its offset is (0 + 6 +
										// 2 + 1) * 4 = 36.
										int rgbValuesOffset = ((h * horizontalPieces * subdivisions * subdivisions) + (y * horizontalPieces * subdivisions) + (w * subdivisions) + x) * bytesPerPixel;
										rgbValues[rgbValuesOffset] = (byte) tone.R;
										rgbValues[rgbValuesOffset + 1] = (byte) tone.G;
										rgbValues[rgbValuesOffset + 2] = (byte) tone.B;
										rgbValues[rgbValuesOffset + 3] = 255;
									}
								}
							}
						}
					}

					// Copy the RGB values back to the bitmap
					Marshal.Copy (rgbValues, 0, Scan0, byteCountToAllocate);

					// Unlock the bits.
					bmpSubdivision.UnlockBits (bmpSubdivisionData);

					// Display it
					PictureBox pictureBox = new PictureBox();
					pictureBox.BackColor = Color.White;
					pictureBox.Width = bmpSubdivision.Width;
					pictureBox.Height = bmpSubdivision.Height;
					pictureBox.SizeMode = PictureBoxSizeMode.StretchImage;

					pictureBox.Image = bmpSubdivision;

					Form f = new Form();
					f.Width = pictureBox.Width + 8;
					f.Height = pictureBox.Height + 32;
					f.Text = subdivisions.ToString();
					f.Controls.Add(pictureBox);
					f.Show();
				}

			}
		}

		private void MainForm_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
		{
			// Only file drops are accepted; any other data gets None, so DragDrop is not raised
			// for it.
			if( e.Data.GetDataPresent( DataFormats.FileDrop ) )
				e.Effect = DragDropEffects.Copy;
			else
				e.Effect = DragDropEffects.None;
		}

		private void MainForm_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
		{
			// Only the first dropped file is used. If loading fails, the exception is shown and
			// the previous bitmap stays in place.
			Array fileList = (Array) e.Data.GetData(DataFormats.FileDrop);

			if ( fileList != null )
			{
				this.searchPieceFilename = fileList.GetValue(0).ToString();
				try
				{
					bmpSearchPieceOriginal = new System.Drawing.Bitmap(searchPieceFilename);
				}
				catch ( Exception ex )
				{
					MessageBox.Show(ex.ToString());
					return;
				}

				if ( this.chbResetMargins.Checked )
				{
					this.ResetMargins();
				}

				// The picture box shows a copy with the rectangle drawn on it, so
				// bmpSearchPieceOriginal stays unmarked for clipping.
				this.pbSearchPieceOriginal.Image = this.DrawPieceMargins(bmpSearchPieceOriginal);

				// Rebuilds searchPiece so a later search uses the new image.
				this.ClipSearchPiece();

				this.Activate();
			}
		}

		private void btnSearch_Click(object sender, System.EventArgs e)
		{
			// Nothing to compare until an image has been dropped and clipped.
			if ( this.searchPiece == null )
			{
				return;
			}

			Puzzle puzzle = this._puzzleInfo.Puzzle;
			Piece piece = this.searchPiece.Pieces[0][0];

			int i;
			int k;
			int j;

			// cboSubdivisions is a DropDownList holding only numbers. cboMaxResults is editable,
			// so non-numeric text makes the search return silently.
			int subdivisions = Int32.Parse(cboSubdivisions.Text);
			int maxResults;
			if ( !Int32.TryParse(cboMaxResults.Text, out maxResults) )
			{
				return;
			}

			// Inicializamos la variable puzzleTones
			float[][][] puzzleTones = new float[4][][];
			for ( i = 0; i < 4; i++ )
			{
				puzzleTones[i] = new float[puzzle.HorizontalPieces][];
				for ( k = 0; k < puzzle.HorizontalPieces; k++ )
				{
					puzzleTones[i][k] = new float[puzzle.VerticalPieces];
				}
			}

			// Calculamos los valores 
			for ( i = 0; i < 4; i++ )
			{
				for ( k = 0; k < puzzle.HorizontalPieces; k++ )
				{
					for ( j = 0; j < puzzle.VerticalPieces; j++ )
					{
						if ( puzzle.Pieces[k][j].Found == PieceFoundStatus.False )
						{
							// Rotations 0 and 2 pass 0 and rotations 1 and 3 pass 1. After each
							// pass the piece is turned clockwise, so the piece later given to
							// LoadResults is the result of four RotateCW calls.
							puzzleTones[i][k][j] = puzzle.Pieces[k][j].CompareTones(piece, i%2, subdivisions);
						}
					}
				}
				piece = piece.RotateCW();
			}

			float[][] tones = new float[puzzle.HorizontalPieces][];
			for ( k = 0; k < puzzle.HorizontalPieces; k++ )
			{
				tones[k] = new float[puzzle.VerticalPieces];
				for ( j = 0; j < puzzle.VerticalPieces; j++ )
				{
					// Keeps the smallest score across the four rotations; for scores 0.4, 0.2, 0.7
					// and 0.3 the kept value is 0.2.
					tones[k][j] = puzzleTones[0][k][j];
					for ( i = 1; i < 4; i++ )
					{
						if ( puzzleTones[i][k][j] < tones[k][j] )
						{
							tones[k][j] = puzzleTones[i][k][j];
						}
					}
				}
			}

			Results results = new Results(this);
			results.LoadResults(this.searchPieceFilename, piece, puzzle, tones, maxResults);
			results.Show();
			// Registered so status changes reach this window until Results_Closed removes it.
			this.results.Add(results);
		}

		public void Results_Closed(Results r)
		{
			// ArrayList.Remove does nothing if r is not in the list.
			this.results.Remove(r);
		}

		private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try
			{
				// A failed save is reported, but e.Cancel is left unchanged, so the form still
				// closes.
				this._puzzleInfo.Puzzle.SavePuzzleDataToDisk();
			}
			catch ( Exception ex )
			{
				MessageBox.Show(ex.ToString());
			}
		}

		private System.Drawing.Bitmap DrawPieceMargins(System.Drawing.Bitmap pieceBitmap)
		{
			// Draws on a copy; the caller owns the returned bitmap and the mouse-move handler
			// disposes the one it replaces.
			System.Drawing.Bitmap rbitmap = new System.Drawing.Bitmap(pieceBitmap);
			Graphics g = Graphics.FromImage(rbitmap);

			g.DrawRectangle ( 
				this.marginsPen,
				this.clippingRectLeft,
				this.clippingRectTop,
				this.clippingRectWidth,
				this.clippingRectHeight
				);
			g.Dispose();

			return rbitmap;
		}

		/// <summary>
		/// Last mouse position; drag deltas are measured from it. It is set by MouseDown and
		/// updated on every drag move.
		/// </summary>
		private int lastX = -1;
		private int lastY = -1;

		private void pbSearchPieceOriginal_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if ( this.bmpSearchPieceOriginal == null )
			{
				return;
			}

			this.lastX = e.X;
			this.lastY = e.Y;
		}

		private void pbSearchPieceOriginal_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if ( this.bmpSearchPieceOriginal == null )
			{
				return;
			}

			if ( e.Button == MouseButtons.Left || e.Button == MouseButtons.Right )
			{
				// A left drag from (100,50) to (110,45) moves the rectangle 10 right and 5 up. The
				// same deltas from a right drag grow the width by 10 and shrink the height by 5.
				int difX = e.X - this.lastX;
				int difY = e.Y - this.lastY;
				this.lastX = e.X;
				this.lastY = e.Y;

				if ( e.Button == MouseButtons.Left )
				{
					this.clippingRectLeft += difX;
					this.clippingRectTop += difY;
				}
				else if ( e.Button == MouseButtons.Right )
				{
					this.clippingRectWidth += difX;
					this.clippingRectHeight += difY;
				}
				// Each redraw allocates a new copy, so the one being replaced is disposed once it
				// is no longer displayed.
				Image shown = this.pbSearchPieceOriginal.Image;
				this.pbSearchPieceOriginal.Image = this.DrawPieceMargins(this.bmpSearchPieceOriginal);
				shown.Dispose();
			}
		}

		private void pbSearchPieceOriginal_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if ( this.bmpSearchPieceOriginal == null )
			{
				return;
			}

			// Re-clipping happens only on release; during a drag only the rectangle is redrawn.
			this.ClipSearchPiece();
		}

		private void ClipSearchPiece()
		{
			// Width and height are clamped to at least 1 so the Bitmap constructor gets a positive
			// size; a width of -5 becomes 1.
			System.Drawing.Rectangle src = new System.Drawing.Rectangle ( 
				this.clippingRectLeft,
				this.clippingRectTop,
				Math.Max(1, this.clippingRectWidth),
				Math.Max(1, this.clippingRectHeight)
				);

			System.Drawing.Rectangle dst = new System.Drawing.Rectangle ( 
				0, 
				0, 
				src.Width, 
				src.Height
				);

			this.bmpSearchPieceFixed = new System.Drawing.Bitmap ( dst.Width, dst.Height );

			Graphics g = Graphics.FromImage(this.bmpSearchPieceFixed);
			g.DrawImage(this.bmpSearchPieceOriginal, dst, src, GraphicsUnit.Pixel);
			g.Dispose();

			this.pbSearchPieceFixed.Image = this.bmpSearchPieceFixed;

			// ANDs the clip with mask index 0 of the loaded puzzle, sized to the clip. Together
			// with the later Pieces[0][0] and GetAverageColor(0, 0) calls, the arguments 1, 1
			// treat the clip as a single-piece puzzle.
			this.searchPiece = new Puzzle( Util.BitBlt(this.bmpSearchPieceFixed, this._puzzleInfo.Puzzle.GetMask(0, this.bmpSearchPieceFixed.Width, this.bmpSearchPieceFixed.Height), BitBltOperation.And), this.searchPieceFilename, 1, 1);
		}

		private void MainForm_Load(object sender, System.EventArgs e)
		{
			// Tiles the windows: this form at the top left, PieceInfo below it, the filter window
			// below that, and PuzzleInfo filling the rest of the primary screen to the right.
			this.Left = 0;
			this.Top = 0;
			this.PieceInfo.Left = 0;
			this.PieceInfo.Top = this.Height;

			this._puzzleInfoFilter.Left = 0;
			this._puzzleInfoFilter.Top = this.PieceInfo.Top + this.PieceInfo.Height;

			this.PuzzleInfo.Left = this.Width;
			this.PuzzleInfo.Top = 0;
			this.PuzzleInfo.Width = Screen.PrimaryScreen.Bounds.Width - this.PuzzleInfo.Left;
			this.PuzzleInfo.Height = Screen.PrimaryScreen.Bounds.Height;

		}

		private void btnSaveToCache_Click(object sender, System.EventArgs e)
		{
			this._puzzleInfo.Puzzle.SavePuzzleDataToDisk();			
		}

		private void tkbAlpha_Scroll(object sender, System.EventArgs e)
		{
			// All three trackbars share this handler, so all three values are copied on every
			// scroll. The byte casts cannot overflow because Maximum is 255 and Minimum defaults
			// to 0.
			this._puzzleInfo.foundAlpha = (byte) this.tkbTrue.Value;
			this._puzzleInfo.notFoundAlpha = (byte) this.tkbFalse.Value;
			this._puzzleInfo.hiddenAlpha = (byte) this.tkbHidden.Value;
			this._puzzleInfo.paintPieceFrame(null);
		}

		private void lblStats_Click(object sender, System.EventArgs e)
		{
			Puzzle puzzle = this._puzzleInfo.Puzzle;
			int foundPieces = 0;
			int notFoundPieces = 0;
			int hiddenPieces = 0;
			for ( int w = 0; w < puzzle.HorizontalPieces; w++ )
			{
				for ( int h = 0; h < puzzle.VerticalPieces; h++ )
				{
					// Pieces with a status other than these three are not counted.
					switch ( puzzle.Pieces[w][h].Found )
					{
						case PieceFoundStatus.False:
							notFoundPieces++;
							break;
						case PieceFoundStatus.True:
							foundPieces++;
							break;
						case PieceFoundStatus.Hidden:
							hiddenPieces++;
							break;
					}
				}
			}
			this.lblStats.Text = "Not found: " + notFoundPieces.ToString() + "\r\nFound: " + foundPieces.ToString() + "\r\nHidden: " + hiddenPieces.ToString();
		}

		public void UpdatePieceStatus(Piece piece)
		{
			// Forwards a piece's new status to every open Results window.
			foreach ( Results r in this.results )
			{
				r.UpdatePieceStatus(piece);
			}
		}

		private void btn_CalculateFilter_Click(object sender, System.EventArgs e)
		{
			if ( this.searchPiece == null || this._pieceInfo.SelectedPiece == null  )
			{
				return;
			}

			Piece p = this._pieceInfo.SelectedPiece;
			System.Drawing.Color pc = this.searchPiece.GetAverageColor(0, 0);
			System.Drawing.Color c = p.Puzzle.GetAverageColor(p.Column, p.Row);
			// Scales each channel by the ratio of the search piece's average to the selected
			// piece's average, capped at 255. With pc.R=100 and c.R=200 the result is 127.5,
			// truncated to 127. A zero channel in c with a nonzero pc gives infinity, which is
			// capped to 255.
			byte red = (byte) Math.Min(255.0f, (255.0f * pc.R)/c.R);
			byte green = (byte) Math.Min(255.0f, 255.0f *(pc.G)/c.G);
			byte blue = (byte) Math.Min(255.0f, 255.0f * (pc.B)/c.B);
			this._puzzleInfoFilter.SetFilters(red,green,blue);
		}
	}
}
