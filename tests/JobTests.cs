/*
 * Drives the running program through its private controls. Each test starts the main window in a
 * fresh folder, feeds it photos through a simulated file drop, raises clicks, scrolls and mouse
 * events through the controls' On methods, and reads the outcome back by reflection. Helpers map
 * puzzle cells to puzzle-window coordinates, run a search at a chosen subdivision count and read
 * the ranked pieces out of the newest results window. Most tests use DrawPuzzle and PhotoOfPiece,
 * so the expected best match and the expected colours are known in advance.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PuzzleSolver.Tests
{
	public class JobTests : ProgramTest
	{
		/// <summary>
		/// Pure red is what the checks expect on the outline of the clipping rectangle; a colour
		/// that is only close to red does not count.
		/// </summary>
		static bool IsRed(Color c)
		{
			return c.R == 255 && c.G == 0 && c.B == 0;
		}

		/// <summary>
		/// Red is 0, green follows x/2 and blue follows y/2, so no pixel is pure red, and a pixel's
		/// position can be read back to within two pixels; for example, (150, 160) has green 75 and
		/// blue 80.
		/// </summary>
		static Bitmap Gradient()
		{
			Bitmap photo = new Bitmap(400, 400);
			for (int x = 0; x < 400; x++)
				for (int y = 0; y < 400; y++)
					photo.SetPixel(x, y, Color.FromArgb(0, x / 2, y / 2));
			return photo;
		}

		/// <summary>
		/// The original must show red on the rectangle's left edge and at Right, which is one past
		/// the last column (300 for the settings rectangle). The clipped image must have the
		/// rectangle's size and hold the photo pixel found at offset (50, 60) inside it.
		/// </summary>
		static void AssertClippedAt(MainForm main, Bitmap photo, Rectangle clip)
		{
			Bitmap original = (Bitmap)Get<PictureBox>(main, "pbSearchPieceOriginal").Image;
			Bitmap clipped = (Bitmap)Get<PictureBox>(main, "pbSearchPieceFixed").Image;
			Assert.True(IsRed(original.GetPixel(clip.Left, clip.Top + 50)));
			Assert.True(IsRed(original.GetPixel(clip.Right, clip.Bottom - 50)));
			Assert.Equal(clip.Size, clipped.Size);
			Assert.Equal(photo.GetPixel(clip.Left + 50, clip.Top + 60).ToArgb(), clipped.GetPixel(50, 60).ToArgb());
		}

		/// <summary>Where a point inside the top left quarter of piece (col, row) is shown in the puzzle window.</summary>
		static Point OnScreen(PuzzleInfo puzzleInfo, int col, int row)
		{
			// With the 160-pixel-wide drawn puzzle shown 320 wide, the scale is 2, and piece (2,
			// 1) maps to ((40 + 5) * 2, (20 + 5) * 2) = (90, 50); the +5 keeps the point inside
			// the piece's top-left 10x10 quarter.
			float scale = (float)puzzleInfo.pbPuzzleImage.Width / puzzleInfo.Puzzle.Bitmap.Width;
			return new Point((int)((col * PieceSize + 5) * scale), (int)((row * PieceSize + 5) * scale));
		}

		static Piece PieceAt(PuzzleInfo puzzleInfo, MouseButtons button, int col, int row, string evt = "MouseDown")
		{
			// The piece is taken from the grid rather than from the event, so callers can check
			// what the click did to it.
			Point point = OnScreen(puzzleInfo, col, row);
			Mouse(puzzleInfo.pbPuzzleImage, evt, button, point.X, point.Y);
			return puzzleInfo.Puzzle.Pieces[col][row];
		}

		/// <summary>
		/// Combo index 0 stands for one subdivision. The newest results window is the last one in
		/// the main form's list; null means the click added none, as happens before any photo is
		/// dropped.
		/// </summary>
		static Results Search(MainForm main, int subdivisions)
		{
			Get<ComboBox>(main, "cboSubdivisions").SelectedIndex = subdivisions - 1;
			Raise(Get<Button>(main, "btnSearch"), "Click");
			ArrayList results = Get<ArrayList>(main, "results");
			return results.Count == 0 ? null : (Results)results[results.Count - 1];
		}

		static Piece[] Entries(Results results)
		{
			// Each item carries its Piece in Tag, so the pieces come back in the order the list
			// ranks them.
			ListView list = Get<ListView>(results, "lvwResults");
			Piece[] entries = new Piece[list.Items.Count];
			for (int i = 0; i < entries.Length; i++)
				entries[i] = (Piece)list.Items[i].Tag;
			return entries;
		}

		[Fact]
		public void StartLoadsTheDefaultPuzzleFromTheSettingsAndShowsTheWindows()
		{
			MainForm main = Start();

			Puzzle puzzle = main.PuzzleInfo.Puzzle;
			Assert.Equal("DefaultPuzzle.png", puzzle.ImageFilename);
			Assert.Equal(Columns, puzzle.HorizontalPieces);
			Assert.Equal(Rows, puzzle.VerticalPieces);
			Assert.Equal(new Size(100, 100), puzzle.Mask.Size);
			Assert.NotNull(main.PuzzleInfo.pbPuzzleImage.Image);
			Assert.True(main.PieceInfo.Visible && main.PuzzleInfo.Visible && Get<PuzzleInfoFilter>(main, "_puzzleInfoFilter").Visible);
			// These are the expected starting alphas for the not found, found and hidden statuses.
			Assert.Equal(255, Get<TrackBar>(main, "tkbFalse").Value);
			Assert.Equal(64, Get<TrackBar>(main, "tkbTrue").Value);
			Assert.Equal(128, Get<TrackBar>(main, "tkbHidden").Value);

			// Resizing the puzzle window shows new copies of the puzzle and releases the old ones
			Image shown = main.PuzzleInfo.pbPuzzleImage.Image;
			main.PuzzleInfo.Width -= 100;
			Assert.NotSame(shown, main.PuzzleInfo.pbPuzzleImage.Image);
			// Reading Width on a disposed GDI+ image throws ArgumentException, so this shows that
			// the old copy was released.
			Assert.Throws<ArgumentException>(() => shown.Width);
		}

		[Fact]
		public void ADroppedPhotoIsClippedWithTheRectangleFromTheSettingsAndMasked()
		{
			Bitmap mask = new Bitmap(100, 100);
			using (Graphics g = Graphics.FromImage(mask))
			{
				g.Clear(Color.White);
				// After the mask is scaled to the piece, the black top-left quarter clears the
				// piece's pixels, because AND with black gives black, while white keeps the
				// photo's pixels.
				g.FillRectangle(Brushes.Black, 0, 0, 50, 50);
			}
			MainForm main = Start(null, mask);
			Bitmap photo = Gradient();
			Drop(main, photo);
			AssertClippedAt(main, photo, Clip);

			// The piece to search is the clipped photo ANDed with the mask
			Bitmap piece = Get<Puzzle>(main, "searchPiece").Bitmap;
			Assert.Equal(Clip.Size, piece.Size);
			Assert.Equal(Color.Black.ToArgb(), piece.GetPixel(20, 20).ToArgb());
			Assert.Equal(photo.GetPixel(Clip.Left + 150, Clip.Top + 150).ToArgb(), piece.GetPixel(150, 150).ToArgb());

			// After the rectangle is moved, the next photo is drawn and clipped with the one from the settings
			PictureBox box = Get<PictureBox>(main, "pbSearchPieceOriginal");
			// The rectangle is moved by (20, 30) without a MouseUp; the next drop must still clip
			// with the settings rectangle, and the old left edge at (120, 180) must no longer be
			// drawn red.
			Mouse(box, "MouseDown", MouseButtons.Left, 150, 150);
			Mouse(box, "MouseMove", MouseButtons.Left, 170, 180);
			Drop(main, photo, "photo2.png");
			AssertClippedAt(main, photo, Clip);
			Assert.False(IsRed(((Bitmap)box.Image).GetPixel(Clip.Left + 20, Clip.Top + 80)));
		}

		[Fact]
		public void TheLeftButtonMovesAndTheRightButtonResizesTheClippingRectangle()
		{
			MainForm main = Start();
			Bitmap photo = Gradient();
			Drop(main, photo);
			PictureBox box = Get<PictureBox>(main, "pbSearchPieceOriginal");

			Image drawn = box.Image;
			// A left drag by (20, 30) moves the corner from (100, 100) to (120, 130) and keeps the
			// 200x200 size.
			Mouse(box, "MouseDown", MouseButtons.Left, 150, 150);
			Mouse(box, "MouseMove", MouseButtons.Left, 170, 180);
			Mouse(box, "MouseUp", MouseButtons.Left, 170, 180);
			AssertClippedAt(main, photo, new Rectangle(120, 130, 200, 200));
			// Each move releases the copy it replaces
			Assert.Throws<ArgumentException>(() => drawn.Width);

			// A right drag by (-20, -30) keeps the corner and shrinks the size by those amounts,
			// to 180x170.
			Mouse(box, "MouseDown", MouseButtons.Right, 170, 180);
			Mouse(box, "MouseMove", MouseButtons.Right, 150, 150);
			Mouse(box, "MouseUp", MouseButtons.Right, 150, 150);
			AssertClippedAt(main, photo, new Rectangle(120, 130, 180, 170));

			// Dragged past its left edge, the rectangle clips a column one pixel wide
			Mouse(box, "MouseDown", MouseButtons.Right, 150, 150);
			// A drag of -250 would make the width 180 - 250 = -70; instead one column is expected,
			// and the height stays 170.
			Mouse(box, "MouseMove", MouseButtons.Right, -100, 150);
			Mouse(box, "MouseUp", MouseButtons.Right, -100, 150);
			Assert.Equal(new Size(1, 170), Get<PictureBox>(main, "pbSearchPieceFixed").Image.Size);
		}

		[Fact]
		public void SearchRanksTheNotFoundPiecesInFourRotations()
		{
			MainForm main = Start(DrawPuzzle());
			// No photo has been dropped yet, so the search must open no results window.
			Assert.Null(Search(main, 2));

			// The photo of piece (5, 2) is turned a quarter clockwise, and it must still rank
			// first, so the search has to compare rotations.
			Drop(main, PhotoOfPiece(5, 2, 1));
			Piece[] entries = Entries(Search(main, 2));
			Assert.Equal(10, entries.Length);
			Assert.Same(main.PuzzleInfo.Puzzle.Pieces[5][2], entries[0]);

			// Once the top two pieces are marked found and hidden, the next search must leave both
			// out, and the former third must move to the top.
			entries[0].Found = PieceFoundStatus.True;
			entries[1].Found = PieceFoundStatus.Hidden;
			Piece[] again = Entries(Search(main, 2));
			Assert.DoesNotContain(entries[0], again);
			Assert.DoesNotContain(entries[1], again);
			Assert.Same(entries[2], again[0]);
		}

		[Fact]
		public void SelectingAResultShowsThePieceAndClosingTheWindowDropsIt()
		{
			MainForm main = Start(DrawPuzzle());
			Drop(main, PhotoOfPiece(3, 4, 0));
			Results results = Search(main, 1);

			ListViewItem first = Get<ListView>(results, "lvwResults").Items[0];
			// Selecting the item must show the piece's own bitmap, the same object, and select the
			// piece in the piece window.
			first.Selected = true;
			Piece piece = main.PuzzleInfo.Puzzle.Pieces[3][4];
			Assert.Same(piece, first.Tag);
			Assert.Same(piece.Bitmap, Get<PictureBox>(results, "pbSelected").Image);
			Assert.Same(piece, main.PieceInfo.SelectedPiece);

			// Closing the window must remove it from the main form's results list.
			results.Close();
			Assert.Empty(Get<ArrayList>(main, "results"));
		}

		[Fact]
		public void ALeftClickCyclesAPieceStatusAndARightClickOnlyShowsIt()
		{
			MainForm main = Start(DrawPuzzle());
			Drop(main, PhotoOfPiece(2, 1, 0));
			Results results = Search(main, 1);
			Piece piece = main.PuzzleInfo.Puzzle.Pieces[2][1];
			Assert.Contains(piece, Entries(results));

			// A left click marks a not found piece found, selects it and removes it from the open
			// results list; further clicks cycle the status to hidden and then back to not found.
			Assert.Same(piece, PieceAt(main.PuzzleInfo, MouseButtons.Left, 2, 1));
			Assert.Equal(PieceFoundStatus.True, piece.Found);
			Assert.Same(piece, main.PieceInfo.SelectedPiece);
			Assert.DoesNotContain(piece, Entries(results));
			PieceAt(main.PuzzleInfo, MouseButtons.Left, 2, 1);
			Assert.Equal(PieceFoundStatus.Hidden, piece.Found);
			PieceAt(main.PuzzleInfo, MouseButtons.Left, 2, 1);
			Assert.Equal(PieceFoundStatus.False, piece.Found);

			// The right button changes no status. MouseMove with the right button held also
			// selects the piece under the pointer.
			Piece other = PieceAt(main.PuzzleInfo, MouseButtons.Right, 6, 3);
			Assert.Equal(PieceFoundStatus.False, other.Found);
			Assert.Same(other, main.PieceInfo.SelectedPiece);
			Assert.Same(PieceAt(main.PuzzleInfo, MouseButtons.Right, 7, 5, "MouseMove"), main.PieceInfo.SelectedPiece);
		}

		/// <summary>
		/// The alpha of this pixel shows which status alpha was applied to the piece.
		/// </summary>
		static Color Shown(PuzzleInfo puzzleInfo, int col, int row)
		{
			Point point = OnScreen(puzzleInfo, col, row);
			return ((Bitmap)puzzleInfo.pbPuzzleImage.Image).GetPixel(point.X, point.Y);
		}

		[Fact]
		public void TheAlphaSlidersRepaintEachStatusWithItsAlpha()
		{
			MainForm main = Start(DrawPuzzle());
			Puzzle puzzle = main.PuzzleInfo.Puzzle;
			puzzle.Pieces[1][1].Found = PieceFoundStatus.True;
			puzzle.Pieces[2][2].Found = PieceFoundStatus.Hidden;
			TrackBar found = Get<TrackBar>(main, "tkbTrue");
			TrackBar hidden = Get<TrackBar>(main, "tkbHidden");
			TrackBar notFound = Get<TrackBar>(main, "tkbFalse");
			found.Value = 200;
			hidden.Value = 100;
			notFound.Value = 150;
			// One Scroll event must repaint with all three slider values; piece (3, 3) keeps the
			// not found status.
			Raise(found, "Scroll");

			Assert.Equal(200, Shown(main.PuzzleInfo, 1, 1).A);
			Assert.Equal(100, Shown(main.PuzzleInfo, 2, 2).A);
			Assert.Equal(150, Shown(main.PuzzleInfo, 3, 3).A);
		}

		[Fact]
		public void TheFilterSlidersScaleThePuzzleColours()
		{
			MainForm main = Start(DrawPuzzle());
			PuzzleInfoFilter filter = Get<PuzzleInfoFilter>(main, "_puzzleInfoFilter");
			// Red is scaled by 128/255, blue by 0 and green stays full, and scrolling the green
			// slider repaints. For example, a red of 200 becomes (int)(200 * 0.502) = 100.
			Get<TrackBar>(filter, "tkbRed").Value = 128;
			Get<TrackBar>(filter, "tkbBlue").Value = 0;
			Raise(Get<TrackBar>(filter, "tkbGreen"), "Scroll");

			Color c = Quarter(4, 3, 0, 0);
			Color shown = Shown(main.PuzzleInfo, 4, 3);
			Assert.Equal((int)(c.R * (128 / 255.0f)), shown.R);
			Assert.Equal(c.G, shown.G);
			Assert.Equal(0, shown.B);
		}

		[Fact]
		public void TheStatsLabelCountsThePiecesByStatus()
		{
			MainForm main = Start();
			Puzzle puzzle = main.PuzzleInfo.Puzzle;
			puzzle.Pieces[0][0].Found = PieceFoundStatus.True;
			puzzle.Pieces[7][5].Found = PieceFoundStatus.True;
			puzzle.Pieces[3][2].Found = PieceFoundStatus.Hidden;
			Label stats = Get<Label>(main, "lblStats");
			// The grid has 8 x 6 = 48 pieces, so 2 found and 1 hidden leave 45 not found; the
			// label is expected to refresh on click.
			Raise(stats, "Click");
			Assert.Equal("Not found: 45\r\nFound: 2\r\nHidden: 1", stats.Text);
		}

		[Fact]
		public void SavedStatusesAndTonesAreRestoredAtTheNextStart()
		{
			MainForm main = Start(DrawPuzzle());
			Puzzle puzzle = main.PuzzleInfo.Puzzle;
			puzzle.Pieces[1][2].Found = PieceFoundStatus.True;
			puzzle.Pieces[6][0].Found = PieceFoundStatus.Hidden;
			// SetSubdivisions(1, 2) fills Tones[1][2] of piece (4, 4), which the save must carry
			// over to the next start.
			puzzle.Pieces[4][4].SetSubdivisions(1, 2);
			Raise(Get<Button>(main, "btnSaveDataToDisk"), "Click");

			// The data file must sit next to the image, with exactly one backup matching the .bak
			// pattern.
			string data = Path.Combine(folder, "DefaultPuzzle.png.data");
			Assert.True(File.Exists(data));
			Assert.Single(Directory.GetFiles(folder, "DefaultPuzzle.png.data.*.bak"));

			// Start reuses the same folder, so this window reads the file just saved.
			MainForm again = Start();
			Puzzle restored = again.PuzzleInfo.Puzzle;
			Assert.Equal(PieceFoundStatus.True, restored.Pieces[1][2].Found);
			Assert.Equal(PieceFoundStatus.Hidden, restored.Pieces[6][0].Found);
			Assert.NotNull(restored.Pieces[4][4].Tones[1][2]);
			Assert.Equal(0, restored.Pieces[4][4].CompareTones(puzzle.Pieces[4][4], 1, 2));

			// Closing the main window saves too
			restored.Pieces[1][2].Found = PieceFoundStatus.Hidden;
			// No save button is pressed here, so closing the window alone must write the hidden
			// status.
			again.Close();
			Assert.Equal(PieceFoundStatus.Hidden, Start().PuzzleInfo.Puzzle.Pieces[1][2].Found);

			// A data file made for other piece counts is refused
			Exception refused = Assert.Throws<Exception>(() => new Puzzle(Path.Combine(folder, "DefaultPuzzle.png"), Columns + 1, Rows));
			Assert.Contains("horizontales", refused.Message);
		}
	}
}
