/*
 * Splits a source image into a grid of pieces, records each column's and row's pixel bounds, and
 * persists each piece's found status and tone grids to a text file next to the image. Both
 * constructors end in Divide, which computes fractional piece sizes, creates one Piece per cell,
 * fills ColumnsInfo and RowsInfo (which Piece reads for its Left, Top, Width and Height), and then
 * loads any cached data. Pieces call back into GetMask for a resized or turned mask and
 * CreatePieceBitmap for their image. SetSubdivisions computes tones for all pieces and then saves,
 * writing a dated backup file first and copying it over the data file only after the write
 * succeeds.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace PuzzleSolver
{
    /// <summary>
    /// Left edge and width in pixels of one grid column of the source bitmap, as set by Divide.
    /// </summary>
    public class PuzzleColumnInfo
    {
        public int Left;
        public int Width;

        public PuzzleColumnInfo(int left, int width)
        {
            Left = left;
            Width = width;
        }
    }

    /// <summary>
    /// Top edge and height in pixels of one grid row of the source bitmap, as set by Divide.
    /// </summary>
    public class PuzzleRowInfo
    {
        public int Top;
        public int Height;

        public PuzzleRowInfo(int top, int height)
        {
            Top = top;
            Height = height;
        }
    }

    public class Puzzle
    {
        private string _imageFilename;
        public string ImageFilename
        {
            get { return _imageFilename; }
        }

        private int _horizontalPieces;
        public int HorizontalPieces
        {
            get { return _horizontalPieces; }
        }

        private int _verticalPieces;
        public int VerticalPieces
        {
            get { return _verticalPieces; }
        }

        /// <summary>
        /// Fractional piece width and height in pixels, e.g. 1000 px over 3 pieces gives 333.33;
        /// GetPieceByPosition divides by them to map a pixel to a cell.
        /// </summary>
        private float dx, dy;

        private Bitmap _bitmap;
        public Bitmap Bitmap
        {
            get { return _bitmap; }
        }

        private Bitmap _mask;
        /// <summary>
        /// Cache of sized masks keyed by rotation, width and height; the Mask setter clears it so
        /// copies scaled from a previous mask are not handed out for the new one.
        /// </summary>
        private Hashtable _masks = new Hashtable();
        public Bitmap Mask
        {
            get { return _mask; }
            set
            {
                _mask = value;

                // Borramos las máscaras anteriores

                _masks.Clear();
            }
        }

        /// <summary>
        /// Indexed [column][row]: the outer array has HorizontalPieces entries, each holding
        /// VerticalPieces pieces.
        /// </summary>
        private Piece[][] _pieces;

        public Piece[][] Pieces
        {
            get { return _pieces; }
        }

        private PuzzleColumnInfo[] _columnsInfo;

        public PuzzleColumnInfo[] ColumnsInfo
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _columnsInfo; }
        }

        private PuzzleRowInfo[] _rowsInfo;

        public PuzzleRowInfo[] RowsInfo
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _rowsInfo; }
        }

        /// <summary>
        /// Manual constructor
        /// </summary>
        /// <param name="imageFilename"></param>
        /// <param name="horizontalPieces"></param>
        /// <param name="verticalPieces"></param>
        public Puzzle(string imageFilename, int horizontalPieces, int verticalPieces)
        {
            _imageFilename = imageFilename;

            _horizontalPieces = horizontalPieces;
            _verticalPieces = verticalPieces;

            // Bitmap(string) loads the image from the file; Divide then splits it and reads the
            // cache.
            _bitmap = new Bitmap(_imageFilename);

            Divide();
        }


        /// <summary>
        /// Uses a bitmap already in memory; the file name is still needed because DataFilename is
        /// built from it.
        /// </summary>
        public Puzzle(Bitmap bitmap, string imageFilename, int horizontalPieces, int verticalPieces)
        {
            _imageFilename = imageFilename;

            _horizontalPieces = horizontalPieces;
            _verticalPieces = verticalPieces;

            _bitmap = bitmap;

            Divide();
        }

        /// <summary>
        /// Cache lives beside the image, e.g. "photo.jpg" gives "photo.jpg.data".
        /// </summary>
        public string DataFilename
        {
            get { return _imageFilename + ".data"; }
        }

        public void SavePuzzleDataToDisk()
        {
            string filename = DataFilename;

            // The backup name embeds today's date in the current culture's short format, with
            // slashes turned into dashes so the date adds no path separators.
            string filenameBak = filename + "." + DateTime.Today.ToShortDateString().Replace('/', '-') + ".bak";

            StreamWriter sw = null;
            try
            {
                sw = new StreamWriter(filenameBak, false);

                // Write found pieces

                sw.WriteLine("Pieces=" + _horizontalPieces.ToString() + ";" + _verticalPieces.ToString());
                // A header with an empty value; the loader switches into its Found section on it,
                // and the following lines hold one grid row each, with statuses in column order
                // separated by semicolons.
                sw.WriteLine("Found=");

                string data;
                for (int row = 0; row < _verticalPieces; ++row)
                {
                    data = "";
                    for (int col = 0; col < _horizontalPieces; ++col)
                    {
                        data +=
                            _pieces[col][row].Found.ToString() +
                            (col < _horizontalPieces - 1 ? ";" : "");
                    }
                    sw.WriteLine(data);
                }

                // Each computed tone grid is written one cell per line as
                // "Tone[r][s][col][row][x][y]=R;G;B", the layout LoadPuzzleDataFromDisk splits
                // back apart.
                for (int col = 0; col < _horizontalPieces; ++col)
                {
                    for (int row = 0; row < _verticalPieces; ++row)
                    {
                        for (int r = 0; r < Piece.MaxMaskRotations; ++r)
                        {
                            for (int s = 1; s <= Piece.MaxSubdivisions; ++s)
                            {
                                Tone[][] tones = _pieces[col][row].Tones[r][s];
                                // Grids never computed are still null and are skipped, so the file
                                // holds only what has been computed.
                                if (tones != null)
                                {
                                    for (int x = 0; x < s; ++x)
                                    {
                                        for (int y = 0; y < s; ++y)
                                        {
                                            sw.WriteLine("Tone[" + r + "][" + s + "][" + col + "][" + row + "][" + x + "][" + y + "]=" +
                                                _pieces[col][row].Tones[r][s][x][y].R + ";" +
                                                _pieces[col][row].Tones[r][s][x][y].G + ";" +
                                                _pieces[col][row].Tones[r][s][x][y].B);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                sw.Flush();
                sw.Close();

                // Nulling the writer keeps the finally block from closing it again; the data file
                // is overwritten only after the backup has been fully written, so a failure
                // mid-write leaves the previous data file untouched.
                sw = null;

                // File has been written successfully, copy it to the correct filename

                File.Copy(filenameBak, filename, true);
            }
            finally
            {
                // Reached with an open writer only when writing threw; the exception still
                // propagates after the close.
                if (sw != null)
                {
                    sw.Close();
                }
            }
        }

        public void LoadPuzzleDataFromDisk()
        {
            string filename = DataFilename;

            StreamReader sr = null;
            try
            {
                // No cache file means nothing to restore; pieces keep their default status and
                // empty tone grids.
                if (!File.Exists(filename))
                {
                    return;
                }

                sr = new StreamReader(filename);

                char[] equalSeparator = { '=' };
                char[] semicolonSeparator = { ';' };
                char[] bracketSeparator = { '[', ']' };

                // We don't care a lot about order, as long as we verify that the
                // tones and found data matches to the current puzzle structure ;-)

                int curColumn = 0;
                int curRow = 0;
                string curSection = null;
                // Each line is split at '=' into command and value (null when there is no '='),
                // then the command is split at brackets, and its first part selects the case
                // below.
                for (string line = sr.ReadLine(); line != null; line = sr.ReadLine())
                {
                    string[] parts = line.Split(equalSeparator);
                    string cmd = parts[0];
                    string val;
                    if (parts.Length > 1)
                    {
                        val = parts[1];
                    }
                    else
                    {
                        val = null;
                    }

                    parts = cmd.Split(bracketSeparator);
                    string type = parts[0];
                    switch (type)
                    {
                        // Lines with no known keyword are status rows when inside the Found
                        // section; with 3 columns, "False;False;False" is split and each field is
                        // parsed case-insensitively into PieceFoundStatus. Rows past
                        // VerticalPieces are ignored.
                        default:
                            if (curSection != null)
                            {
                                switch (curSection)
                                {
                                    case "Found":
                                        if (curRow < _verticalPieces)
                                        {
                                            parts = line.Split(semicolonSeparator);
                                            for (curColumn = 0; curColumn < _horizontalPieces; ++curColumn)
                                            {
                                                _pieces[curColumn][curRow].Found = (PieceFoundStatus)
                                                    Enum.Parse(typeof(PieceFoundStatus), parts[curColumn], true);
                                            }

                                            curRow++;
                                        }
                                        break;

                                }
                            }
                            break;
                        // A grid size differing from this puzzle's throws, and since Divide calls
                        // this loader, the exception leaves the constructor. Setting the section
                        // to "Pieces" makes stray lines be ignored until a Found header.
                        case "Pieces":
                            {
                                curSection = type;

                                parts = val.Split(semicolonSeparator);

                                int h = int.Parse(parts[0]);
                                int v = int.Parse(parts[1]);

                                if (h != _horizontalPieces)
                                {
                                    throw new Exception("No coindide el numero de fichas horizontales del cache.");
                                }
                                if (v != _verticalPieces)
                                {
                                    throw new Exception("No coindide el numero de fichas verticales del cache.");
                                }
                            }
                            break;
                        // Resets the row counter so the status rows that follow fill the grid from
                        // row 0.
                        case "Found":
                            curRow = 0;
                            curSection = type;
                            break;
                        // Splitting "Tone[1][3][2][0][1][2]" at '[' and ']' gives
                        // "Tone","1","","3","","2","","0","","1","","2","": empty strings fall
                        // between each "][" pair, so the numbers sit at the odd indexes 1 to 11.
                        case "Tone":
                            {
                                int r = int.Parse(parts[1]);
                                int s = int.Parse(parts[3]);
                                curColumn = int.Parse(parts[5]);
                                curRow = int.Parse(parts[7]);
                                int x = int.Parse(parts[9]);
                                int y = int.Parse(parts[11]);
                                parts = val.Split(semicolonSeparator);

                                // Values are parsed with the current culture, the same one used
                                // when the floats were concatenated into the line on save.
                                float valr = float.Parse(parts[0]);
                                float valg = float.Parse(parts[1]);
                                float valb = float.Parse(parts[2]);

                                Piece p = _pieces[curColumn][curRow];
                                // The first line seen for a grid allocates all s×s cells as zero
                                // tones so later lines can arrive in any order; Tones returns the
                                // piece's own array, so filling it here makes the piece treat the
                                // grid as already computed.
                                if (p.Tones[r][s] == null)
                                {
                                    p.Tones[r][s] = new Tone[s][];
                                    for (int i = 0; i < s; ++i)
                                    {
                                        p.Tones[r][s][i] = new Tone[s];
                                        // Inicializa los tones para poder sumar.
                                        for (int j = 0; j < s; ++j)
                                        {
                                            p.Tones[r][s][i][j] = new Tone(0, 0, 0);
                                        }
                                    }
                                }

                                // Only the averaged RGB is restored; Ocurrences stays 0 on loaded
                                // tones.
                                p.Tones[r][s][x][y] = new Tone(valr, valg, valb);
                            }
                            break;
                    }
                }

                // Nulling the reader keeps the finally block from closing it a second time.
                sr.Close();

                sr = null;
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }
            }
        }

        /// <summary>
        /// Returns null while no mask is set and nothing is cached; otherwise the key, e.g.
        /// "[1][40][30]", finds or stores a mask fitted to one piece size and rotation.
        /// </summary>
        public Bitmap GetMask(int rotation, int width, int height)
        {
            string key = "[" + rotation + "][" + width + "][" + height + "]";
            Bitmap ret = (Bitmap)_masks[key];

            if (ret == null && _mask != null)
            {
                // Even rotations, 0 and 2, just scale the mask to width×height without turning it.
                if (rotation % 2 == 0)
                {
                    ret = new Bitmap(_mask, width, height);
                }
                else
                {
                    // For a quarter turn the mask is first scaled with the sides swapped, height
                    // wide and width tall, so it fits the target once turned.
                    Bitmap temp = new Bitmap(_mask, height, width);

                    ret = new Bitmap(width, height);

                    Graphics g = Graphics.FromImage(ret);
                    // With width 40 and height 30, temp is 30×40 and drawn at (0,-40), covering x
                    // 0..30 and y -40..0; the clockwise turn maps (x,y) to (-y,x), landing it on
                    // 0..40 by 0..30.
                    g.RotateTransform(rotation * 90);
                    // Drawn where the turn brings it onto the bitmap: above it for a quarter turn, left of it for three.
                    g.DrawImage(temp, rotation == 3 ? -height : 0, rotation == 3 ? 0 : -width);
                    g.Dispose();
                    temp.Dispose();
                }

                // Save it for future usage
                _masks.Add(key, ret);
            }

            // The cached bitmap is shared by every caller asking for the same key, so callers must
            // not dispose it; Piece.CalculateTones disposes only its BitBlt result.
            return ret;
        }

        /// <summary>
        /// Modifica el puzzle para que pase a estar dividido en subfiguras.
        /// </summary>
        private void Divide()
        {
            // For a 1000 px wide image in 3 pieces, dx is 333.33.
            dx = (float)_bitmap.Width / _horizontalPieces;
            dy = (float)_bitmap.Height / _verticalPieces;

            _columnsInfo = new PuzzleColumnInfo[_horizontalPieces];
            _rowsInfo = new PuzzleRowInfo[_verticalPieces];

            // Pieces can be created before the geometry arrays are filled because the Piece
            // constructor reads none of it.
            _pieces = new Piece[_horizontalPieces][];
            for (int i = 0; i < _horizontalPieces; ++i)
            {
                _pieces[i] = new Piece[_verticalPieces];
            }

            for (int x = 0; x < _horizontalPieces; ++x)
            {
                for (int y = 0; y < _verticalPieces; ++y)
                {
                    _pieces[x][y] = new Piece(this, x, y);
                }
            }

            // Edges are truncated multiples of dx: with dx 333.33, columns start at 0, 333 and 666
            // with widths 333, 333 and 334, the last one absorbing the remainder so the columns
            // cover the whole image.
            for (int col = 0; col < _horizontalPieces; ++col)
            {
                int left = (int)(col * dx);

                int width;
                if (col == _horizontalPieces - 1)
                {
                    // La última columna ocupa más píxeles por si la otra no llega
                    width = _bitmap.Width - left;
                }
                else
                {
                    width = (int)((col + 1) * dx) - left;
                }

                _columnsInfo[col] = new PuzzleColumnInfo(left, width);
            }

            for (int row = 0; row < _verticalPieces; ++row)
            {
                int top = (int)(row * dy);

                int height;
                if (row == _verticalPieces - 1)
                {
                    // La última fila ocupa más píxeles por si la otra no llega
                    height = _bitmap.Height - top;
                }
                else
                {
                    height = (int)((row + 1) * dy) - top;
                }

                _rowsInfo[row] = new PuzzleRowInfo(top, height);
            }

            // Loading comes last because it writes statuses and tones into the pieces created
            // above.
            LoadPuzzleDataFromDisk();
        }

        /// <summary>
        /// DrawImage takes the target rectangle first, so src, at the origin, is where the pixels
        /// land in the new bitmap and dst is the piece's region read from the puzzle image.
        /// </summary>
        public Bitmap CreatePieceBitmap(int column, int row)
        {
            int width = _columnsInfo[column].Width;
            int height = _rowsInfo[row].Height;

            Rectangle src = new Rectangle(0, 0, width, height);

            Rectangle dst = new Rectangle(
                _pieces[column][row].Left,
                _pieces[column][row].Top,
                width,
                height);

            Bitmap ret = new Bitmap(src.Width, src.Height);

            Graphics g = Graphics.FromImage(ret);
            g.DrawImage(
                _bitmap, 
                src,
                dst,
                GraphicsUnit.Pixel);
            // The new bitmap belongs to the caller; Piece caches it in its Bitmap property.
            g.Dispose();

            return ret;
        }

        /// <summary>
        /// Busca un piece por su posición en el puzzle.
        /// </summary>
        /// <param name="x">Posición horizontal del piece.</param>
        /// <param name="y">Posición vertical del piece.</param>
        /// <returns>piece correspondiente a la posición indicada, o null si no se encuentra.</returns>
        public Piece GetPieceByPosition(int x, int y)
        {
            if (_pieces == null)
            {
                throw new Exception("Debe dividir el puzzle primero.");
            }

            // Division truncates toward zero, so with dx 333.33, x 700 gives column 2 and a small
            // negative x such as -5 still gives column 0.
            int col = (int)(x / dx);
            int row = (int)(y / dy);
            if (col >= _horizontalPieces || row >= _verticalPieces)
            {
                return null;
            }

            return _pieces[col][row];
        }

        /// <summary>
        /// Only the upper bounds are checked; a negative index throws from the array access.
        /// </summary>
        public Piece GetPiece(int col, int row)
        {
            if (col >= _horizontalPieces || row >= _verticalPieces)
            {
                return null;
            }

            return _pieces[col][row];
        }

        /// <summary>
        /// For both mask rotations, each piece computes any missing tone grid;
        /// Piece.SetSubdivisions caps subdivisions at MaxSubdivisions and skips pieces whose Found
        /// status is not False. Everything is then saved to the cache file.
        /// </summary>
        public void SetSubdivisions(int subdivisions)
        {
            // Least efficient way: calculate tones like if we were counting
            // to infinity on a motherf**king bridge

            for (int rotation = 0; rotation < Piece.MaxMaskRotations; ++rotation)
            {
                for (int col = 0; col < _horizontalPieces; ++col)
                {
                    for (int row = 0; row < _verticalPieces; ++row)
                    {
                        // Just ask for the tones, the rest is done from third
                        // parties :-P
                        _pieces[col][row].SetSubdivisions(rotation, subdivisions);
                    }
                }
            }

            SavePuzzleDataToDisk();
        }

        /// <summary>
        /// Calcula el color medio de las coordenadas de la pieza indicada.
        /// </summary>
        /// <param name="col">Columna en puzzle de la pieza.</param>
        /// <param name="row">Fila en puzzle de la pieza.</param>
        /// <returns>El color medio de la pieza.</returns>
        public Color GetAverageColor(int col, int row)
        {
            // Black is returned for a column or row past the grid.
            Color ret = Color.Black;

            Piece p = GetPiece(col, row);
            if (p == null)
            {
                return ret;
            }

            int pixels = 0;
            System.Drawing.Imaging.PixelFormat pf = _bitmap.PixelFormat;

            // Bytes per pixel in the locked buffer: 3 for 24-bit RGB, 4 for 32-bit ARGB; other
            // formats throw.
            int numColors;
            switch (pf)
            {
                case PixelFormat.Format24bppRgb:
                    numColors = 3;
                    break;
                case PixelFormat.Format32bppArgb:
                    numColors = 4;
                    break;
                default:
                    throw new Exception("Formato de pixel no reconocido.");
            }

            Rectangle r = new Rectangle(0, 0, _bitmap.Width, _bitmap.Height);
            System.Drawing.Imaging.BitmapData bd = _bitmap.LockBits(r, System.Drawing.Imaging.ImageLockMode.ReadOnly, _bitmap.PixelFormat);
            IntPtr ptr1 = bd.Scan0;

            // Rows may be padded, so the buffer covers the whole stride
            int total = Math.Abs(bd.Stride) * _bitmap.Height;
            byte[] img = new byte[total];

            System.Runtime.InteropServices.Marshal.Copy(ptr1, img, 0, total);

            int n;
            long R = 0, G = 0, B = 0;
            int left = p.Left;
            int right = p.Left + p.Width;
            int top = p.Top;
            int bottom = p.Top + p.Height;
            for (int x = left; x < right; ++x)
            {
                for (int y = top; y < bottom; ++y)
                {
                    // Byte offset of pixel (x,y); with a stride of 3000, x 10 and y 2 give 6030.
                    // GDI+ stores the channels blue, green, red, hence the read order.
                    n = y * bd.Stride + x * numColors;
                    B += img[n];
                    G += img[n + 1];
                    R += img[n + 2];
                    ++pixels;
                }
            }

            _bitmap.UnlockBits(bd);

            // The pixel count equals the piece's width times height, and integer division
            // truncates each average.
            B /= pixels;
            G /= pixels;
            R /= pixels;

            // FromArgb with three arguments gives a fully opaque color.
            ret = Color.FromArgb((int) R, (int) G, (int) B);
            return ret;
        }
    }
}
