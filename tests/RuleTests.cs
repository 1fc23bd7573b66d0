/*
 * Checks model and helper rules without the main window. The tests cover how an image is divided
 * into columns and rows, lookup of pieces by pixel and by index, turning and comparing tone grids,
 * byte-wise bitmap combining, turning the mask for pieces that are not square, and how a results
 * window filters and orders scores. Each test builds small bitmaps whose expected values can be
 * worked out by hand.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Xunit;

namespace PuzzleSolver.Tests
{
	public class RuleTests
	{
		static Bitmap Filled(int width, int height, Color color, PixelFormat format = PixelFormat.Format32bppArgb)
		{
			Bitmap bitmap = new Bitmap(width, height, format);
			using (Graphics g = Graphics.FromImage(bitmap))
				g.Clear(color);
			return bitmap;
		}

		[Fact]
		public void DivideGivesTheRemainderToTheLastColumnAndRow()
		{
			// 103 / 5 = 20.6, so the expected lefts equal (int)(i * 20.6) and the last width is
			// 103 - 82 = 21; 52 / 3 gives tops 0, 17, 34 and a last height of 18.
			Puzzle puzzle = new Puzzle(new Bitmap(103, 52), "divide.png", 5, 3);

			Assert.Equal(new[] { 0, 20, 41, 61, 82 }, Array.ConvertAll(puzzle.ColumnsInfo, c => c.Left));
			Assert.Equal(new[] { 20, 21, 20, 21, 21 }, Array.ConvertAll(puzzle.ColumnsInfo, c => c.Width));
			Assert.Equal(new[] { 0, 17, 34 }, Array.ConvertAll(puzzle.RowsInfo, r => r.Top));
			Assert.Equal(new[] { 17, 17, 18 }, Array.ConvertAll(puzzle.RowsInfo, r => r.Height));
		}

		[Fact]
		public void PiecesAreFoundByPositionAndNoneOutsideThePuzzle()
		{
			Puzzle puzzle = new Puzzle(new Bitmap(100, 60), "position.png", 5, 3);

			// In a 100x60 image, 99 and 59 are the last pixels inside; 100 or 60 fall outside, as
			// do column 5 and row 3 of a 5x3 grid.
			Assert.Same(puzzle.Pieces[4][2], puzzle.GetPieceByPosition(99, 59));
			Assert.Same(puzzle.Pieces[1][1], puzzle.GetPieceByPosition(20, 39));
			Assert.Null(puzzle.GetPieceByPosition(100, 0));
			Assert.Null(puzzle.GetPieceByPosition(0, 60));
			Assert.Same(puzzle.Pieces[4][2], puzzle.GetPiece(4, 2));
			Assert.Null(puzzle.GetPiece(5, 0));
			Assert.Null(puzzle.GetPiece(0, 3));
		}

		[Fact]
		public void RotatingAPieceTurnsItsTonesAQuarterClockwise()
		{
			// This is the drawn puzzle's first piece, whose four quarters have different colours,
			// so a turn changes its tones.
			Bitmap image = ProgramTest.DrawPuzzle().Clone(new Rectangle(0, 0, 20, 20), PixelFormat.Format32bppArgb);
			Piece piece = new Puzzle(image, "piece.png", 1, 1).Pieces[0][0];
			Bitmap turnedImage = (Bitmap)image.Clone();
			turnedImage.RotateFlip(RotateFlipType.Rotate90FlipNone);
			Piece turned = new Puzzle(turnedImage, "turned.png", 1, 1).Pieces[0][0];

			// RotateFlip with Rotate90 turns the image clockwise. RotateCW must match it, and four
			// turns must give the tones back.
			Assert.NotEqual(0, turned.CompareTones(piece, 0, 2));
			Assert.Equal(0, turned.CompareTones(piece.RotateCW(), 0, 2));
			Assert.Equal(0, piece.CompareTones(piece.RotateCW().RotateCW().RotateCW().RotateCW(), 1, 2));
		}

		[Fact]
		public void CompareTonesIsTheRootOfTheSummedSquaredDistancesOfTheCells()
		{
			Bitmap image = Filled(20, 20, Color.FromArgb(10, 20, 30));
			Bitmap other = Filled(20, 20, Color.FromArgb(10, 20, 30));
			using (Graphics g = Graphics.FromImage(other))
			{
				g.FillRectangle(new SolidBrush(Color.FromArgb(13, 24, 30)), 0, 0, 10, 10);
				g.FillRectangle(new SolidBrush(Color.FromArgb(10, 26, 38)), 10, 10, 10, 10);
			}
			Piece piece = new Puzzle(image, "a.png", 1, 1).Pieces[0][0];
			Piece otherPiece = new Puzzle(other, "b.png", 1, 1).Pieces[0][0];

			// One cell differs by (3, 4, 0), distance 5, and the other by (0, 6, 8), distance 10,
			// so the expected score is the root of 25 + 100.
			Assert.Equal(Math.Sqrt(5 * 5 + 10 * 10), otherPiece.CompareTones(piece, 0, 2), 4);
			Assert.Equal(0, piece.CompareTones(piece, 0, 2));
		}

		[Fact]
		public void BitBltCombinesEqualBitmapsByteByByte()
		{
			Bitmap a = Filled(2, 2, Color.FromArgb(0xF0, 0x0F, 0xFF));
			Bitmap b = Filled(2, 2, Color.FromArgb(0x3C, 0x3C, 0x00));

			// AND gives 0xF0 & 0x3C = 0x30, 0x0F & 0x3C = 0x0C and 0xFF & 0x00 = 0; OR gives 0xFC,
			// 0x3F and 0xFF.
			Assert.Equal(Color.FromArgb(0x30, 0x0C, 0x00).ToArgb(), Util.BitBlt(a, b, BitBltOperation.And).GetPixel(1, 1).ToArgb());
			Assert.Equal(Color.FromArgb(0xFC, 0x3F, 0xFF).ToArgb(), Util.BitBlt(a, b, BitBltOperation.Or).GetPixel(1, 1).ToArgb());
			// A size or format mismatch must throw ArgumentException, and a null input
			// ArgumentNullException.
			Assert.Throws<ArgumentException>(() => Util.BitBlt(a, new Bitmap(2, 3), BitBltOperation.And));
			Assert.Throws<ArgumentException>(() => Util.BitBlt(a, new Bitmap(2, 2, PixelFormat.Format24bppRgb), BitBltOperation.And));
			Assert.Throws<ArgumentNullException>(() => Util.BitBlt(a, null, BitBltOperation.And));

			// Inputs of another format are read as 32 bits a pixel
			Bitmap a24 = Filled(2, 2, Color.FromArgb(0xF0, 0x0F, 0xFF), PixelFormat.Format24bppRgb);
			Bitmap b24 = Filled(2, 2, Color.FromArgb(0x3C, 0x3C, 0x00), PixelFormat.Format24bppRgb);
			Assert.Equal(Color.FromArgb(0x30, 0x0C, 0x00).ToArgb(), Util.BitBlt(a24, b24, BitBltOperation.And).GetPixel(1, 1).ToArgb());
		}

		[Fact]
		public void TheQuarterTurnedMaskFillsAPieceThatIsNotSquare()
		{
			// Each piece is 400/5 by 300/3, that is 80x100, so the mask has to be scaled into a
			// rectangle that is not square.
			Puzzle puzzle = new Puzzle(new Bitmap(400, 300), "mask.png", 5, 3);
			Bitmap mask = Filled(100, 100, Color.White);
			using (Graphics g = Graphics.FromImage(mask))
				g.FillRectangle(Brushes.Black, 0, 0, 10, 10);
			puzzle.Mask = mask;

			// After one clockwise turn, the black top-left corner is expected at the top right,
			// around (76, 4).
			Bitmap turned = puzzle.GetMask(1, 80, 100);
			Assert.Equal(new Size(80, 100), turned.Size);
			Assert.Equal(Color.White.ToArgb(), turned.GetPixel(5, 50).ToArgb());
			Assert.Equal(Color.White.ToArgb(), turned.GetPixel(40, 95).ToArgb());
			Assert.Equal(Color.Black.ToArgb(), turned.GetPixel(76, 4).ToArgb());
			Assert.Equal(Color.White.ToArgb(), turned.GetPixel(4, 4).ToArgb());

			// Three quarter turns bring the black corner to the bottom left
			Bitmap back = puzzle.GetMask(3, 80, 100);
			Assert.Equal(Color.White.ToArgb(), back.GetPixel(40, 50).ToArgb());
			Assert.Equal(Color.White.ToArgb(), back.GetPixel(76, 4).ToArgb());
			Assert.Equal(Color.Black.ToArgb(), back.GetPixel(4, 96).ToArgb());
		}

		[Fact]
		public void LoadResultsSkipsZeroScoresAndPiecesThatAreNotFalseAndStopsWhenNoneIsLeft()
		{
			Puzzle puzzle = new Puzzle(new Bitmap(40, 10), "results.png", 4, 1);
			puzzle.Pieces[3][0].Found = PieceFoundStatus.Hidden;
			// Piece 1 scores 0 and piece 3 is hidden, so both are skipped, leaving pieces 2 and 0
			// with the lower score listed first.
			float[][] scores = { new[] { 5f }, new[] { 0f }, new[] { 2f }, new[] { 1f } };

			using (Results results = new Results(null))
			{
				results.LoadResults("photo.png", puzzle.Pieces[0][0], puzzle, scores, 3);
				ListView list = ProgramTest.Get<ListView>(results, "lvwResults");
				Assert.Equal(2, list.Items.Count);
				Assert.Same(puzzle.Pieces[2][0], list.Items[0].Tag);
				Assert.Same(puzzle.Pieces[0][0], list.Items[1].Tag);
			}
		}
	}
}
