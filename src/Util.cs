/*
 * Combines two bitmaps of equal size and pixel format byte by byte with AND or OR into a new
 * bitmap, leaving both inputs unchanged, and can show any bitmap in a plain window. The enums hold
 * a piece's found status and the combine operation.
 */
namespace PuzzleSolver
{
	using System;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;

	public class Util
	{
		/// <summary>
		/// Checks arguments first, then copies all three locked buffers to managed arrays, combines
		/// them and copies the result back; alpha bytes are combined the same way as colour bytes.
		/// </summary>
		public static Bitmap BitBlt(Bitmap bmp1, Bitmap bmp2, BitBltOperation operation)
		{
			if (bmp1 == null)
			{
				throw new ArgumentNullException("bmp1");
			}
			if (bmp2 == null)
			{
				throw new ArgumentNullException("bmp2");
			}
			if (bmp1.Width != bmp2.Width || bmp1.Height != bmp2.Height)
			{
				throw new ArgumentException("Las imagenes deben tener el mismo tamaño.");
			}
			if (bmp1.PixelFormat != bmp2.PixelFormat)
			{
				throw new ArgumentException("Las imagenes deben tener el mismo formato de pixel.");
			}
			int width = bmp1.Width;
			int height = bmp1.Height;
			int PixelSize;
			Bitmap bmpCopy = new Bitmap(width, height);

			// The format of the new bitmap is checked, and the offsets assume 4 bytes per pixel.
			if (bmpCopy.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppArgb)
			{
				PixelSize = 4;
			}
			else
			{
				throw new Exception("Formato de pixel no reconocido.");
			}
			int size = bmpCopy.Width * bmpCopy.Height;

			System.Drawing.Rectangle rect = new Rectangle(0, 0, bmpCopy.Width, bmpCopy.Height);
			// The inputs are read in the new bitmap's format, whatever their own.
			BitmapData bmp1Data = bmp1.LockBits(rect, ImageLockMode.ReadOnly, bmpCopy.PixelFormat);
			BitmapData bmp2Data = bmp2.LockBits(rect, ImageLockMode.ReadOnly, bmpCopy.PixelFormat);
			BitmapData bmpCopyData = bmpCopy.LockBits(rect, ImageLockMode.ReadWrite, bmpCopy.PixelFormat);


			IntPtr bmp1Ptr = bmp1Data.Scan0;
			IntPtr bmp2Ptr = bmp2Data.Scan0;
			IntPtr bmpCopyPtr = bmpCopyData.Scan0;

			int bytes = size * PixelSize;
			byte[] rgbValues1 = new byte[bytes];
			byte[] rgbValues2 = new byte[bytes];
			byte[] rgbValues = new byte[bytes];

			Marshal.Copy(bmp1Ptr, rgbValues1, 0, bytes);
			Marshal.Copy(bmp2Ptr, rgbValues2, 0, bytes);
			Marshal.Copy(bmpCopyPtr, rgbValues, 0, bytes);

			// Any other operation value leaves the new bitmap's bytes as they were when it was
			// created.
			switch (operation)
			{
				case BitBltOperation.And:
					for (int i = 0; i < rgbValues.Length; i++)
					{
						// Example: bytes 0xF0 and 0x3C give 0x30 with AND and 0xFC with OR.
						rgbValues[i] = (byte)(rgbValues1[i] & rgbValues2[i]);
					}
					break;
				case BitBltOperation.Or:
					for (int i = 0; i < rgbValues.Length; i++)
					{
						rgbValues[i] = (byte)(rgbValues1[i] | rgbValues2[i]);
					}
					break;
			}
			// Copy the RGB values back to the bitmap
			Marshal.Copy(rgbValues, 0, bmpCopyPtr, bytes);


			// Unlock the bits.
			bmp1.UnlockBits(bmp1Data);
			bmp2.UnlockBits(bmp2Data);
			bmpCopy.UnlockBits(bmpCopyData);

			return bmpCopy;
			
		}
		/// <summary>
		/// Opens a window sized to the bitmap plus the same 8 and 32 pixel margins PuzzleInfo uses
		/// for the border and caption.
		/// </summary>
		public static void ShowBitmap(string name, Bitmap bmp)
		{
			Form form = new Form();
			form.Size = new Size(bmp.Width + 8, bmp.Height + 32);

			PictureBox pb = new PictureBox();
			pb.Size = bmp.Size;
			pb.Image = bmp;

			form.Controls.Add(pb);
			form.Text = name;
			form.Show();
		}
	}


	/// <summary>
	/// The values must stay 0, 1 and 2 in this order, because PuzzleInfo cycles the status with
	/// (value + 1) % 3.
	/// </summary>
	public enum PieceFoundStatus : int
	{
		False = 0,
		True = 1,
		Hidden = 2
	}

	public enum BitBltOperation : int
	{
		And = 0,
		Or = 1
	}
}
