using System;
using System.Drawing;

namespace PuzzleSolver
{
    public class Piece
    {
        public const int MaxSubdivisions = 10;
        public const int MaxMaskRotations = 2;

        protected Puzzle _puzzle;

        protected int _column;
        public int Column
        {
            get { return _column; }
        }

        protected int _row;
        public int Row
        {
            get { return _row; }
        }

        public int Left
        {
            get { return _puzzle.ColumnsInfo[_column].Left; }
        }

        public int Top
        {
            get { return _puzzle.RowsInfo[_row].Top; }
        }

        public int Width
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _puzzle.ColumnsInfo[_column].Width; }
        }

        public int Height
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _puzzle.RowsInfo[_row].Height; }
        }

        protected Bitmap _bitmap;
        public Bitmap Bitmap
        {
            get
            {
                if (_bitmap == null)
                {
                    _bitmap = _puzzle.CreatePieceBitmap(_column, _row);
                }
                return _bitmap;
            }
            set { _bitmap = value; }
        }

        protected PieceFoundStatus _found;
        public PieceFoundStatus Found
        {
            get { return _found; }
            set { _found = value; }
        }

        protected Tone[][][][] _tones;
        public Tone[][][][] Tones
        {
            get { return _tones; }
        }

        public Puzzle Puzzle
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _puzzle; }
        }

        public Piece(Puzzle Puzzle, int Column, int Row)
        {
            _puzzle = Puzzle;
            _column = Column;
            _row = Row;

            // Makes array
            _tones = new Tone[MaxMaskRotations][][][];
            for (int i = 0; i < MaxMaskRotations; ++i)
            {
                _tones[i] = new Tone[MaxSubdivisions + 1][][];
            }
        }

        /// <summary>
        /// Returns a rotated clone of the Piece.
        /// </summary>
        /// <returns>The rotated piece.</returns>
        public Piece RotateCW()
        {
            Piece p = new Piece(_puzzle, _column, _row);
            p._bitmap = Bitmap;
            p._found = _found;

            // Make Tones array
            p._tones = new Tone[MaxMaskRotations][][][];

            // Calculate tones that does not exist and copy them to the new clone
            for (int i = 0; i < MaxMaskRotations; ++i)
            {
                for (int s = 1; s <= MaxSubdivisions; ++s)
                {
                    if (_tones[i][s] == null)
                    {
                        CalculateTones(i, s);
                    }
                }
            }

            // Compute the clone tones
            for (int i = 0; i < MaxMaskRotations; ++i)
            {
                p._tones[i] = new Tone[MaxSubdivisions + 1][][];
                for (int s = 1; s <= MaxSubdivisions; ++s)
                {
                    p._tones[i][s] = new Tone[s][];
                    for (int a = 0; a < s; ++a)
                    {
                        p._tones[i][s][a] = new Tone[s];
                    }

                    // Retreive the values form the original image and copy it
                    // to the cloned image transposed by 90 degrees.
                    for (int a = 0; a < s; ++a)
                    {
                        for (int b = 0; b < s; ++b)
                        {
                            p._tones[i][s][s - 1 - b][a] = _tones[i][s][a][b];
                        }
                    }
                }
            }

            return p;
        }

        /// <summary>
        /// Calcula la diferencia entre los tonos de dos piezas, aplicando la operación correspondiente
        /// en cada subdivisión de cada pieza.
        /// Se aplica el método de adición de potencias para que todas las diferencias
        /// afecten al resultado.
        /// </summary>
        /// <param name="p">Pieza contra la que se va a comparar el grado de similitud.</param>
        /// <returns>Variación de tonos de las dos piezas.</returns>
        public float CompareTones(Piece p, int rotation, int subdivisions)
        {
            // Make sure that the tones are calculated for this piece.
            if (_tones[rotation][subdivisions] == null)
            {
                SetSubdivisions(rotation, subdivisions);
            }

            // Make sure that the tones are calculated for the other piece.
            if (p.Tones[rotation][subdivisions] == null)
            {
                p.SetSubdivisions(rotation, subdivisions);
            }

            // Add the tones difference for each subdivision
            float s = 0;
            int a, b;
            for (a = 0; a < subdivisions; ++a)
            {
                for (b = 0; b < subdivisions; ++b)
                {
                    float v = _tones[rotation][subdivisions][a][b].Compare(p.Tones[rotation][subdivisions][a][b]);
                    s += v * v;
                }
            }

            // Raíz cuadrada de la cantidad obtenida en el bucle anterior.
            return (float)Math.Sqrt(s);
        }

        /// <summary>
        /// Calcula, si no se ha calculado ya, los tonos para esta pieza con la
        /// rotación y partición indicadas.
        /// </summary>
        /// <param name="rotation">Rotación del puzzle.</param>
        /// <param name="subdivisions">Partición del puzzle.</param>
        public void SetSubdivisions(int rotation, int subdivisions)
        {
            // If the puzzle has been solved, we don't care about tones or
            // mathches any more :-(

            if (_found != PieceFoundStatus.False)
            {
                return;
            }

            // Only 2 rotations allowed
            if (rotation >= MaxMaskRotations)
            {
                rotation = 0;
            }

            // Max subdivisions set
            if (subdivisions > MaxSubdivisions)
            {
                subdivisions = MaxSubdivisions;
            }

            if (_tones[rotation][subdivisions] == null)
            {
                CalculateTones(rotation, subdivisions);
            }
        }

        /// <summary>
        /// Creates a bitmap displaying the calculated tones for this piece.
        /// </summary>
        /// <param name="rotation">The rotation of the tones.</param>
        /// <param name="subdivisions">The number of subdivisions of the puzzle.</param>
        /// <returns>The bitmap.</returns>
        public Bitmap CreateTonesBitmap(int rotation, int subdivisions)
        {
            if (Tones[rotation][subdivisions] != null)
            {
                Bitmap b = new Bitmap(subdivisions, subdivisions);
                Rectangle r = new Rectangle(0, 0, subdivisions, subdivisions);
                System.Drawing.Imaging.BitmapData bd = b.LockBits(r, System.Drawing.Imaging.ImageLockMode.ReadWrite, b.PixelFormat);
                IntPtr ptr1 = bd.Scan0;

                int pixelSize;
                switch (b.PixelFormat)
                {
                    case System.Drawing.Imaging.PixelFormat.Format32bppArgb:
                        pixelSize = 4;
                        break;
                    default:
                        throw new Exception("Formato de pixel no reconocido.");
                }

                int total = subdivisions * subdivisions * pixelSize;
                byte[] img = new byte[total];

                for (int rows = 0; rows < subdivisions; ++rows)
                {
                    for (int cols = 0; cols < subdivisions; ++cols)
                    {
                        Tone t = Tones[rotation][subdivisions][cols][rows];
                        int i = (rows * subdivisions + cols) * pixelSize;
                        img[i] = (byte)t.R;
                        img[i + 1] = (byte)t.G;
                        img[i + 2] = (byte)t.B;
                        img[i + 3] = 255; // Alpha
                    }
                }

                System.Runtime.InteropServices.Marshal.Copy(img, 0, ptr1, total);

                b.UnlockBits(bd);
                return b;
            }
            return null;
        }

        /// <summary>
        /// Calcula los tonos de la pieza para la rotación y partición indicadas, y los guarda en el objeto.
        /// </summary>
        /// <param name="rotation">Rotación del puzzle.</param>
        /// <param name="subdivisions">Partición del puzzle.</param>
        private void CalculateTones(int rotation, int subdivisions)
        {
            _tones[rotation][subdivisions] = new Tone[subdivisions][];

            // Size of the subfigure.
            float w = (float)Width / subdivisions;
            float h = (float)Height / subdivisions;

            // Loop variables
            int col, row;
            int pixelSize;

            // Get the mask
            Bitmap mask = _puzzle.GetMask(rotation, Width, Height);
            Bitmap orig = Bitmap;
            if (mask != null)
            {
                orig = Util.BitBlt(orig, mask, BitBltOperation.And);
            }

            switch (orig.PixelFormat)
            {
                case System.Drawing.Imaging.PixelFormat.Format32bppArgb:
                    pixelSize = 4;
                    break;
                default:
                    throw new Exception("Formato de pixel no reconocido.");
            }

            int pixels = orig.Width * orig.Height;

            Rectangle r = new Rectangle(0, 0, orig.Width, orig.Height);
            System.Drawing.Imaging.BitmapData bd = orig.LockBits(r, System.Drawing.Imaging.ImageLockMode.ReadOnly, orig.PixelFormat);
            IntPtr ptr = bd.Scan0;

            int len = pixels * pixelSize;
            byte[] img = new byte[len];


            System.Runtime.InteropServices.Marshal.Copy(ptr, img, 0, len);

            for (col = 0; col < subdivisions; ++col)
            {
                _tones[rotation][subdivisions][col] = new Tone[subdivisions];
                for (row = 0; row < subdivisions; ++row)
                {
                    _tones[rotation][subdivisions][col][row] = new Tone(0, 0, 0);
                }
            }

            for (int i = 0; i < img.Length; i += pixelSize)
            {
                int x = (i % bd.Stride) / pixelSize;
                int y = (i / bd.Stride);
                
                col = (int) (x / w);
                row = (int) (y / h);

                Tone t = _tones[rotation][subdivisions][col][row];

                t.R += img[i];
                t.G += img[i + 1];
                t.B += img[i + 2];

                ++t.Ocurrences;
            }

            for (col = 0; col < subdivisions; ++col)
            {
                for (row = 0; row < subdivisions; ++row)
                {
                    int d = _tones[rotation][subdivisions][col][row].Ocurrences;
                    _tones[rotation][subdivisions][col][row].R /= d;
                    _tones[rotation][subdivisions][col][row].G /= d;
                    _tones[rotation][subdivisions][col][row].B /= d;
                }
            }

            orig.UnlockBits(bd);
            if (mask != null)
            {
                orig.Dispose();
            }
        }
    }
}
