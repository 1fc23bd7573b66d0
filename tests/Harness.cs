using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The tests share the working folder and the windows, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PuzzleSolver.Tests
{
	/// <summary>
	/// Starts the program as MainForm.Main does, from its own settings, in a new folder that holds
	/// the puzzle image and the mask those settings name; closes every window afterwards.
	/// </summary>
	public abstract class ProgramTest : IDisposable
	{
		// From the program's App.config
		public const int Columns = 8, Rows = 6;
		public static readonly Rectangle Clip = new Rectangle(100, 100, 200, 200);
		// Each piece of a drawn puzzle is 20x20 pixels, four 10x10 quarters of its own colours
		public const int PieceSize = 20;

		static readonly string shipped = AppDomain.CurrentDomain.BaseDirectory;
		readonly string startFolder = Environment.CurrentDirectory;
		protected string folder;

		protected MainForm Start(Bitmap puzzle = null, Bitmap mask = null)
		{
			if (folder == null)
			{
				folder = Path.Combine(Path.GetTempPath(), "puzzle-" + Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(folder);
				Save(puzzle, "DefaultPuzzle.png");
				Save(mask, "PieceMask.png");
			}
			Environment.CurrentDirectory = folder;
			MainForm main = new MainForm();
			main.Show();
			return main;
		}

		void Save(Bitmap bitmap, string name)
		{
			if (bitmap == null)
				File.Copy(Path.Combine(shipped, name), Path.Combine(folder, name));
			else
				bitmap.Save(Path.Combine(folder, name), System.Drawing.Imaging.ImageFormat.Png);
		}

		public void Dispose()
		{
			foreach (Form form in new ArrayList(Application.OpenForms))
				form.Dispose();
			Environment.CurrentDirectory = startFolder;
			if (folder != null)
				Directory.Delete(folder, true);
		}

		public static T Get<T>(object owner, string field)
		{
			return (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
		}

		/// <summary>Raises a control's event the way Windows Forms does, through its On method.</summary>
		public static void Raise(object control, string evt, EventArgs e = null)
		{
			control.GetType().GetMethod("On" + evt, BindingFlags.Instance | BindingFlags.NonPublic)
				.Invoke(control, new object[] { e ?? EventArgs.Empty });
		}

		public static void Mouse(Control control, string evt, MouseButtons button, int x, int y)
		{
			Raise(control, evt, new MouseEventArgs(button, 1, x, y, 0));
		}

		protected void Drop(MainForm main, Bitmap photo, string name = "photo.png")
		{
			string path = Path.Combine(folder, name);
			photo.Save(path, System.Drawing.Imaging.ImageFormat.Png);
			IDataObject data = new DataObject(DataFormats.FileDrop, new string[] { path });
			Raise(main, "DragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
		}

		/// <summary>The colour of quarter (qx, qy) of piece (col, row) of a drawn puzzle.</summary>
		public static Color Quarter(int col, int row, int qx, int qy)
		{
			Random random = new Random(((col * Rows + row) * 2 + qx) * 2 + qy);
			return Color.FromArgb(random.Next(256), random.Next(256), random.Next(256));
		}

		public static Bitmap DrawPuzzle()
		{
			Bitmap bitmap = new Bitmap(Columns * PieceSize, Rows * PieceSize);
			using (Graphics g = Graphics.FromImage(bitmap))
				for (int col = 0; col < Columns; col++)
					for (int row = 0; row < Rows; row++)
						for (int q = 0; q < 4; q++)
							using (Brush brush = new SolidBrush(Quarter(col, row, q % 2, q / 2)))
								g.FillRectangle(brush, col * PieceSize + q % 2 * 10, row * PieceSize + q / 2 * 10, 10, 10);
			return bitmap;
		}

		/// <summary>
		/// A photo of piece (col, row), a little lighter than in the puzzle, lying inside the
		/// clipping rectangle of the settings and turned clockwise by the given quarters.
		/// </summary>
		public static Bitmap PhotoOfPiece(int col, int row, int quarters)
		{
			Bitmap photo = new Bitmap(400, 400);
			using (Graphics g = Graphics.FromImage(photo))
			{
				g.Clear(Color.DimGray);
				for (int q = 0; q < 4; q++)
				{
					int qx = q % 2, qy = q / 2;
					for (int i = 0; i < quarters; i++)
					{
						int turned = 1 - qx;
						qx = qy;
						qy = turned;
					}
					Color c = Quarter(col, row, qx, qy);
					using (Brush brush = new SolidBrush(Color.FromArgb(Math.Min(c.R + 6, 255), Math.Min(c.G + 6, 255), Math.Min(c.B + 6, 255))))
						g.FillRectangle(brush, Clip.Left + q % 2 * 100, Clip.Top + q / 2 * 100, 100, 100);
				}
			}
			return photo;
		}
	}
}
