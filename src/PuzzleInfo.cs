/*
 * Shows the puzzle picture scaled to fit the primary screen and shades each piece by its found
 * status and by the red, green and blue filter values. LoadDefaultPuzzle builds the Puzzle from
 * stored settings, then ResizePictureBox makes two scaled copies of its bitmap: an untouched
 * display copy and a filtered copy that the picture box shows. paintPieceFrame always reads the
 * untouched copy and writes the filtered one, so repaints never compound. Mouse clicks map screen
 * points back to puzzle coordinates through the two scale factors to cycle a piece's status or
 * show its info. A timer keeps drawing a colour-cycling frame around the piece selected in the
 * main form's piece window.
 */
namespace PuzzleSolver
{
	using System;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Runtime.InteropServices;
	using System.ComponentModel;
	using System.Windows.Forms;

	public class PuzzleInfo : System.Windows.Forms.Form
	{
		/// <summary>
		/// Holds the stored puzzle settings as static fields registered through InitClass;
		/// LoadDefaultPuzzle reads them with GetSetting using these same field names as strings, so
		/// renaming a field breaks that lookup.
		/// </summary>
		public class Settings : ClassSettings
		{
			protected static string PieceMaskImageFileName;
			protected static string PuzzleImageFileName;
			protected static int PuzzleVerticalPieces;
			protected static int PuzzleHorizontalPieces;

			static Settings()
			{
				PieceMaskImageFileName = "";
				PuzzleImageFileName = "";
				PuzzleVerticalPieces = 0;
				PuzzleHorizontalPieces = 0;
				InitClass(typeof(Settings));
			}
		}

		static Settings settings = new Settings();

		private Puzzle _puzzle;
		/// <summary>
		/// Ratio of shown size to puzzle bitmap size, set in ResizePictureBox; every conversion
		/// between puzzle and screen pixels multiplies or divides by these.
		/// </summary>
		private float _scaleX;
		private float _scaleY;
		private MainForm _mainForm;

		// The maximun size fo the puzzle image
		private int ScreenWidth = Screen.PrimaryScreen.Bounds.Width;
		private int ScreenHeight = Screen.PrimaryScreen.Bounds.Height;

		// 3D border width
		private int WindowWidthMargin = 8;
		// 3D border height + Window caption height
		private int WindowHeightMargin = 32;

		private Bitmap puzzleBitmap;
		/// <summary>
		/// Scaled copy of the puzzle image that is only read, so every filter pass starts again
		/// from the unshaded pixels.
		/// </summary>
		private Bitmap displayBitmap;
		/// <summary>
		/// Scaled copy that is shaded, filtered and shown in the picture box.
		/// </summary>
		private Bitmap filteredDisplayBitmap;
		/// <summary>
		/// Created lazily by the timer and reset to null on every resize, so it is rebuilt for the
		/// picture box's new size.
		/// </summary>
		private Graphics pbPuzzleImageGraphics;
		private Graphics displayBitmapGraphics;
		private Graphics filteredDisplayBitmapGraphics;
		// Used for blicking the border of the selected piece
		private Pen selectedPieceHighlightPen;
		private Color[] selectedPieceHighlightColors;
		/// <summary>
		/// Advances by one on each timer tick, wrapping through the three highlight colours.
		/// </summary>
		private int selectedPieceHighlightColorIndex;

		// Alpha trasparency componentes
		public byte foundAlpha = 64;
		/// <summary>
		/// With the picture box's white background, a lower alpha lets more white through:
		/// not-found pieces stay opaque, found ones at 64 are mostly washed out, hidden ones at 128
		/// are half faded.
		/// </summary>
		public byte notFoundAlpha = 255;
		public byte hiddenAlpha = 128;
		// Filter colors
		public byte redFilter = 255;
		public byte greenFilter = 255;
		public byte blueFilter = 255;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		public System.Windows.Forms.PictureBox pbPuzzleImage;
		private System.Windows.Forms.ToolTip toolTip;
		private System.Windows.Forms.Timer timer1;
		/// <summary>
		/// Guards the two-way link between the form's Resize and the picture box's SizeChanged so
		/// that each handler does not set off the other again.
		/// </summary>
		private bool resizing;
		private Piece _piece;

		public PuzzleInfo(MainForm MainForm)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			_mainForm = MainForm;

			selectedPieceHighlightPen = new Pen(Color.Red);
			selectedPieceHighlightPen.Width = 3;
			selectedPieceHighlightPen.DashCap = System.Drawing.Drawing2D.DashCap.Round;

			// Cycled by Timer1_Tick so the selected piece's frame blinks red, green, blue.
			selectedPieceHighlightColors = new Color[] { Color.Red, Color.Green, Color.Blue };

		}

		public Puzzle Puzzle
		{
			get
			{
				return _puzzle;
			}
		}

		public MainForm MainForm
		{
			get
			{
				return _mainForm;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.pbPuzzleImage = new System.Windows.Forms.PictureBox();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			((System.ComponentModel.ISupportInitialize)(this.pbPuzzleImage)).BeginInit();
			this.SuspendLayout();
			// 
			// pbPuzzleImage
			// 
			this.pbPuzzleImage.BackColor = System.Drawing.Color.White;
			this.pbPuzzleImage.Location = new System.Drawing.Point(0, 0);
			this.pbPuzzleImage.Name = "pbPuzzleImage";
			this.pbPuzzleImage.Size = new System.Drawing.Size(400, 200);
			this.pbPuzzleImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pbPuzzleImage.TabIndex = 0;
			this.pbPuzzleImage.TabStop = false;
			this.toolTip.SetToolTip(this.pbPuzzleImage, "-Left mouse button: cycle the piece found status between \'False\', \'True\' and \'Hidd" +
				"en\'.\r\n-Right mouse button: show the piece info in the helper window.");
			this.pbPuzzleImage.SizeChanged += new System.EventHandler(this.pbPuzzleImage_SizeChanged);
			this.pbPuzzleImage.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pbPuzzleImage_MouseDown);
			this.pbPuzzleImage.MouseMove += new System.Windows.Forms.MouseEventHandler(this.pbPuzzleImage_MouseMove);
			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Tick += new System.EventHandler(this.Timer1_Tick);
			// 
			// PuzzleInfo
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(400, 198);
			this.Controls.Add(this.pbPuzzleImage);
			this.Name = "PuzzleInfo";
			this.Text = "PuzzleInfo";
			this.Resize += new System.EventHandler(this.PuzzleInfo_Resize);
			((System.ComponentModel.ISupportInitialize)(this.pbPuzzleImage)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		#region public methods

		public void LoadDefaultPuzzle()
		{
			try
			{
				// Initialize the puzzle
				string FileName = (string)settings.GetSetting("PuzzleImageFileName");
				int HorizontalPieces = (int)settings.GetSetting("PuzzleHorizontalPieces");
				int VerticalPieces = (int)settings.GetSetting("PuzzleVerticalPieces");
				// The puzzle and puzzleBitmap must be set before ResizePictureBox runs, because it
				// reads the bitmap's size and paints every piece of _puzzle.
				_puzzle = new Puzzle(FileName, HorizontalPieces, VerticalPieces);
				puzzleBitmap = _puzzle.Bitmap;

				// Create the piece mask bitmap from a file
				String MaskFileName = (string)settings.GetSetting("PieceMaskImageFileName");
				_puzzle.Mask = new Bitmap(MaskFileName);
			
				ResizePictureBox(puzzleBitmap.Width, puzzleBitmap.Height);	
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString());
			}
		}
		#endregion

		#region private methods

		private void ResizePictureBox(int targetWidth, int targetHeight)
		{
			// Dropping the cached Graphics makes the timer create a new one matching the resized
			// picture box.
			if (this.pbPuzzleImageGraphics != null)
			{
				this.pbPuzzleImageGraphics.Dispose();
			}
			this.pbPuzzleImageGraphics = null;

			// Releases the previous copies, which the picture box must no longer show.
			pbPuzzleImage.Image = null;
			if (displayBitmap != null)
			{
				displayBitmapGraphics.Dispose();
				displayBitmap.Dispose();
				filteredDisplayBitmapGraphics.Dispose();
				filteredDisplayBitmap.Dispose();
			}

            // Only the longer side of the target is capped, by the screen size less the window
            // margins; the other side follows the puzzle bitmap's aspect ratio.
            if (targetWidth > targetHeight)
			{
                
                if (targetWidth > ScreenWidth - WindowWidthMargin)
				{
					pbPuzzleImage.Width = ScreenWidth - WindowWidthMargin;
				}
				else
				{
					pbPuzzleImage.Width = targetWidth;
				}
				// Integer division rounds down, so with a 1920 pixel screen and a 3000x2000 bitmap
				// the width is 1912 and the height is 1912*2000/3000 = 1274.
				pbPuzzleImage.Height = (pbPuzzleImage.Width * puzzleBitmap.Height) / puzzleBitmap.Width;
			}
			else
			{
                if (targetHeight > ScreenHeight - WindowHeightMargin)
				{
					pbPuzzleImage.Height = ScreenHeight - WindowHeightMargin;
				}
				else
				{
                    pbPuzzleImage.Height = targetHeight;
				}
				pbPuzzleImage.Width = (pbPuzzleImage.Height * puzzleBitmap.Width) / puzzleBitmap.Height;
			}

			// Set the cordinate scale
			this._scaleX = (float)pbPuzzleImage.Width / puzzleBitmap.Width;
			// For the example above both scales are about 0.637, so puzzle point (1000, 500) is
			// shown at about (637, 318).
			this._scaleY = (float)pbPuzzleImage.Height / puzzleBitmap.Height;

			// Create a new Bitmap with the correct size
			displayBitmap = new Bitmap(puzzleBitmap, pbPuzzleImage.Width, pbPuzzleImage.Height);
			// Kept for the later LockBits calls in paintPieceFrame; the two copies share width,
			// height and pixel format, so one byte offset fits both.
			displayBitmapGraphics = Graphics.FromImage(displayBitmap);

			// Create a new Bitmap with the correct size
			filteredDisplayBitmap = new Bitmap(puzzleBitmap, pbPuzzleImage.Width, pbPuzzleImage.Height);
			filteredDisplayBitmapGraphics = Graphics.FromImage(filteredDisplayBitmap);

			// Update the displayed image
			paintPieceFrame(null);
			// The filtered bitmap is fully painted before it is shown.
			pbPuzzleImage.Image = filteredDisplayBitmap;
		}

		#endregion

		#region Event Handlers

		private void PuzzleInfo_Resize(object sender, System.EventArgs e)
		{
			// Set while the form itself is being resized, so that changing the picture box size
			// does not snap the form back to the picture.
			if (this.resizing)
			{
				return;
			}
			this.resizing = true;
			try
			{
				ResizePictureBox(this.Width, this.Height);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString());
			}
			this.resizing = false;

		}

		/// <summary>
		/// Inverts the blue, green and red bytes inside the piece's scaled rectangle of the shown
		/// bitmap and leaves alpha alone; it does not refresh the picture box itself.
		/// </summary>
		public void invertPieceColors(Piece p)
		{
			int PixelSize;
			// The byte offsets below assume 4 bytes per pixel, so any other format throws.
			if (filteredDisplayBitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppArgb)
			{
				PixelSize = 4;
			}
			else
			{
				throw new Exception("Formato de pixel no reconocido.");
			}
			int size = filteredDisplayBitmap.Width * filteredDisplayBitmap.Height;
				
			System.Drawing.Rectangle rect = new Rectangle(0,0, filteredDisplayBitmap.Width, filteredDisplayBitmap.Height);
			BitmapData bmpData = filteredDisplayBitmap.LockBits(rect, ImageLockMode.ReadWrite, filteredDisplayBitmap.PixelFormat);


			IntPtr bmpPtr = bmpData.Scan0;

			int bytes = size * PixelSize;
			byte[] rgbValues = new byte[bytes];

			// Works on a managed copy of the whole locked buffer, then copies it back in one call.
			Marshal.Copy(bmpPtr, rgbValues, 0, bytes);

			// Converts the piece's puzzle-space rectangle to display pixels; truncation can leave
			// a one-pixel seam between neighbouring pieces.
			int left = (int)(p.Left * this._scaleX);
			int right = (int)((p.Left + p.Width) * this._scaleX);
			int top = (int)(p.Top * this._scaleY);
			int bottom = (int)((p.Top + p.Height) * this._scaleY);

			for(int i = left; i < right; i++)
			{
				for(int j = top; j < bottom; j ++)
				{
					// Offset of pixel (i, j): row j times the row length in bytes plus 4 bytes per
					// column.
					int pos = j * bmpData.Stride + i * PixelSize;

					// A channel value of 200 becomes 55.
					rgbValues[pos] = (byte)(255 - rgbValues[pos]);
					rgbValues[pos + 1] = (byte)(255 - rgbValues[pos + 1]);
					rgbValues[pos + 2] = (byte)(255 - rgbValues[pos + 2]);
				}
			}

			// Copy the RGB values back to the bitmap
			Marshal.Copy(rgbValues, 0, bmpPtr, bytes);

			// Unlock the bits.
			filteredDisplayBitmap.UnlockBits(bmpData);

		}


		/// <summary>
		/// Paints the desired part od the puzzle image.
		/// </summary>
		/// <param name="p">
		/// The piece that you need highligthed. If null, imply the hole puzzle.
		/// </param>
		public void paintPieceFrame(Piece p)
		{
			// Shades by each piece's found status; passing null repaints the whole puzzle.
			this.paintPieceFrame(p, true, 0);
		}

		/// <summary>
		/// Uses the given alpha for the piece instead of its found-status alpha.
		/// </summary>
		public void paintPieceFrame(Piece p, Byte alpha)
		{
			this.paintPieceFrame(p, false, alpha);
		}

		private void paintPieceFrame(Piece p, bool defaultAlpha, Byte alpha)
		{
			int PixelSize;
			int x1, x2, y1, y2;
			// Pieces are indexed by column, then row; null selects every column and row.
			if ((p == null))
			{
				x1 = 0; x2 = _puzzle.HorizontalPieces;
				y1 = 0; y2 = _puzzle.VerticalPieces;
			}
			else
			{
				x1 = p.Column; y1 = p.Row;
				x2 = p.Column + 1; y2 = p.Row + 1;
			}

			if (filteredDisplayBitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppArgb)
			{
				PixelSize = 4;
			}
			else
			{
				throw new Exception("Formato de pixel no reconocido.");
			}
			int size = filteredDisplayBitmap.Width * filteredDisplayBitmap.Height;

			System.Drawing.Rectangle rect = new Rectangle(0, 0, filteredDisplayBitmap.Width, filteredDisplayBitmap.Height);
			// Reads the unfiltered copy so the filter is applied to the original pixels and not on
			// top of the previous result.
			BitmapData bmpData = this.displayBitmap.LockBits(rect, ImageLockMode.ReadOnly, this.displayBitmap.PixelFormat);
		
			BitmapData filteredBmpData = filteredDisplayBitmap.LockBits(rect, ImageLockMode.ReadWrite, filteredDisplayBitmap.PixelFormat);

			IntPtr bmpPtr = bmpData.Scan0;
			IntPtr filteredBmpPtr = filteredBmpData.Scan0;

			int bytes = size * PixelSize;
			byte[] rgbValues = new byte[bytes];
			byte[] filteredValues = new byte[bytes];

			Marshal.Copy(bmpPtr, rgbValues, 0, bytes);
			Marshal.Copy(filteredBmpPtr, filteredValues, 0, bytes);

			// Turns the 0-255 slider values into factors: a red value of 128 is about 0.502, so a
			// red byte of 200 becomes 100.
			float fRedFilter = redFilter/255.0f;
			float fGreenFilter = greenFilter/255.0f;
			float fBlueFilter = blueFilter/255.0f;
			for (int i = x1; i < x2; i++)
			{
				for(int j = y1; j < y2; j ++)
				{
				
					Byte actualAlpha = alpha;

					// The outer index is the column and the inner one the row, matching how
					// _puzzle.Pieces is laid out.
					p = _puzzle.Pieces[i][j];
					if (defaultAlpha)
					{
						// Statuses outside the three cases keep the passed alpha, which is 0 from
						// the public one-argument overload.
						switch (p.Found)
						{
							case PieceFoundStatus.False:	
								actualAlpha = notFoundAlpha;
								break;
							case PieceFoundStatus.True:
								actualAlpha = foundAlpha;
								break;
							case PieceFoundStatus.Hidden:
								actualAlpha = hiddenAlpha;
								break;
						}
					}
					// All pieces write into the same filteredValues buffer, which is copied back
					// to the bitmap once after the loop.
					setPieceFilter(p, filteredBmpData, rgbValues, filteredValues, PixelSize, fRedFilter, fGreenFilter, fBlueFilter, actualAlpha);
				}
			}
			// Copy the RGB values back to the bitmap
			Marshal.Copy(filteredValues, 0, filteredBmpPtr, bytes);

			// Unlock the bits.
			filteredDisplayBitmap.UnlockBits(filteredBmpData);
			// Both locks are released before Refresh, because the picture box must draw the
			// filtered bitmap while it is unlocked.
			this.displayBitmap.UnlockBits(bmpData);

			// Update the displayed image
			pbPuzzleImage.Refresh();
		}

		/// <summary>
		/// Writes the piece's scaled rectangle into filteredValues, using one byte offset for both
		/// buffers because the two bitmaps share width, height and format.
		/// </summary>
		private void setPieceFilter(Piece p, BitmapData bmpData, byte[] rgbValues, byte[] filteredValues, int pixelSize, float r, float g, float b, Byte alpha)
		{
			int left = (int)(p.Left * this._scaleX);
			int right = (int)((p.Left + p.Width) * this._scaleX);
			int top = (int)(p.Top * this._scaleY);
			int bottom = (int)((p.Top + p.Height) * this._scaleY);

			for(int i = left; i < right; i++)
			{
				for(int j = top; j < bottom; j ++)
				{
					int pos = j * bmpData.Stride + i * pixelSize;
					// In Format32bppArgb memory each pixel is blue, green, red, alpha, so the blue
					// factor goes to the first byte.
					filteredValues[pos]		= (byte)(rgbValues[pos]		* b);
					filteredValues[pos + 1] = (byte)(rgbValues[pos + 1]	* g);
					filteredValues[pos + 2] = (byte)(rgbValues[pos + 2]	* r);
					// Replaces alpha outright instead of scaling it, so the status shading does
					// not depend on the source alpha.
					filteredValues[pos + 3] = alpha;
				}
			}
		}

		/// <summary>
		/// Runs while the timer is enabled and draws only when the piece window has a selected
		/// piece.
		/// </summary>
		private void Timer1_Tick(object sender, EventArgs e)
		{
			if (_mainForm.PieceInfo.SelectedPiece != null)
			{
				if (pbPuzzleImageGraphics == null)
				{
					pbPuzzleImageGraphics = pbPuzzleImage.CreateGraphics();
				}

				Piece piece = _mainForm.PieceInfo.SelectedPiece;
				// Example: with index 2 (blue), the next tick gives (2+1)%3 = 0, red.
				selectedPieceHighlightColorIndex = (selectedPieceHighlightColorIndex + 1) % selectedPieceHighlightColors.Length;
				selectedPieceHighlightPen.Color = selectedPieceHighlightColors[selectedPieceHighlightColorIndex];
				int x = (int)(piece.Left * this._scaleX);
				int w = (int)(piece.Width * this._scaleX);
				int y = (int)(piece.Top * this._scaleY);
				int h = (int)(piece.Height * this._scaleY);

				// Drawn straight on the control, so it is not kept in the image and disappears at
				// the next repaint, such as the Refresh in paintPieceFrame.
				pbPuzzleImageGraphics.DrawRectangle(selectedPieceHighlightPen, x, y, w, h);
			}
		}

		#endregion

		/// <summary>
		/// Grows or shrinks the form to wrap the picture box plus the border and caption margins,
		/// unless the change came from the form's own Resize.
		/// </summary>
		private void pbPuzzleImage_SizeChanged(object sender, System.EventArgs e)
		{
			if (this.resizing)
			{
				return;
			}
			this.resizing = true;
			try
			{
				this.Width = this.pbPuzzleImage.Width + WindowWidthMargin;
				this.Height = this.pbPuzzleImage.Height + WindowHeightMargin;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString());
			}
			this.resizing = false;
		
		}

		private void pbPuzzleImage_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right)
			{
				// Divides by the scale to get puzzle-space coordinates: a click at (637, 318) with
				// scale 0.637 maps to about (1000, 499).
				_piece = _puzzle.GetPieceByPosition((int)(e.X / _scaleX), (int)(e.Y / _scaleY));
				if (_piece != null)
				{
					if (e.Button == MouseButtons.Left)
					{
						// Left click cycles False, True, Hidden and back: Hidden (2) becomes
						// (2+1)%3 = 0, False.
						_piece.Found = (PieceFoundStatus) (((int)_piece.Found + 1) % 3);
					}

					// The main form is told only when the piece becomes True or Hidden; a right
					// click passes the current status unchanged.
					if (_piece.Found != PieceFoundStatus.False)
					{
						
						_mainForm.UpdatePieceStatus(_piece);
					}
					// Runs for both buttons, so a right click only shows the piece without
					// changing it.
					_mainForm.PieceInfo.ShowPieceInfo(_piece);					
				}
			}
		}

		private void pbPuzzleImage_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Dragging with the right button held keeps showing info for whichever piece is under
			// the pointer.
			if (e.Button == MouseButtons.Right)
			{
				_piece = _puzzle.GetPieceByPosition((int)(e.X / _scaleX), (int)(e.Y / _scaleY));
				if (_piece != null)
				{
					_mainForm.PieceInfo.ShowPieceInfo(_piece);
				}
			}
		}

	}
}
