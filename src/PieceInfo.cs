/*
 * A Windows Forms window that shows one puzzle piece: a label with its grid column and row, its
 * pixel offsets and its found status, plus the piece bitmap twice, once at natural size and once
 * stretched to fill a 200x200 box. It remembers the piece it is showing and, when the selection
 * changes, asks the owning main form's PuzzleInfo view to paint piece frames for the old and new
 * pieces.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PuzzleSolver
{
	public class PieceInfo : System.Windows.Forms.Form
	{
        private System.Windows.Forms.Label lblPieceInfo;
        private System.Windows.Forms.PictureBox pbPiece;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components;
        private MainForm _mainForm;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.PictureBox pbPiece2;
        /// <summary>
        /// Piece currently on display; null until ShowPieceInfo first runs, and used to find the
        /// previous piece's frame.
        /// </summary>
        private Piece _selectedPiece;

        public Piece SelectedPiece
        {
            get { return _selectedPiece; }
            set { _selectedPiece = value; }
        }

        public MainForm MainForm
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _mainForm; }
        }

        /// <summary>
        /// The main form is kept so ShowPieceInfo can reach its PuzzleInfo view.
        /// </summary>
        public PieceInfo(MainForm MainForm)
		{
            InitializeComponent();

            _mainForm = MainForm;
		}

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblPieceInfo = new System.Windows.Forms.Label();
            this.pbPiece = new System.Windows.Forms.PictureBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.pbPiece2 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize) (this.pbPiece)).BeginInit();
            ((System.ComponentModel.ISupportInitialize) (this.pbPiece2)).BeginInit();
            this.SuspendLayout();
            // 
            // lblPieceInfo
            // 
            this.lblPieceInfo.Location = new System.Drawing.Point(8, 8);
            this.lblPieceInfo.Name = "lblPieceInfo";
            this.lblPieceInfo.Size = new System.Drawing.Size(117, 104);
            this.lblPieceInfo.TabIndex = 0;
            // 
            // pbPiece
            // 
            this.pbPiece.Location = new System.Drawing.Point(131, 24);
            this.pbPiece.Name = "pbPiece";
            this.pbPiece.Size = new System.Drawing.Size(200, 200);
            this.pbPiece.TabIndex = 1;
            this.pbPiece.TabStop = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(131, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(40, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Normal";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(338, 8);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(46, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Zoomed";
            // 
            // pbPiece2
            // 
            this.pbPiece2.Location = new System.Drawing.Point(337, 24);
            this.pbPiece2.Name = "pbPiece2";
            this.pbPiece2.Size = new System.Drawing.Size(200, 200);
            this.pbPiece2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pbPiece2.TabIndex = 4;
            this.pbPiece2.TabStop = false;
            // 
            // PieceInfo
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(542, 228);
            this.Controls.Add(this.pbPiece2);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.pbPiece);
            this.Controls.Add(this.lblPieceInfo);
            this.Name = "PieceInfo";
            this.Text = "PieceInfo";
            ((System.ComponentModel.ISupportInitialize) (this.pbPiece)).EndInit();
            ((System.ComponentModel.ISupportInitialize) (this.pbPiece2)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// The label is refreshed on every call, even when p is already selected, so a changed
        /// Found status shows up.
        /// </summary>
        public void ShowPieceInfo(Piece p)
        {
            lblPieceInfo.Text = "Column: " + p.Column +
               "\nRow: " + p.Row +
               "\nLeft: " + p.Left +
               "\nTop: " + p.Top +
               "\nFound: " + p.Found;

            // Quita el cuadro del piece anterior
            if (_selectedPiece != null)
            {
                _mainForm.PuzzleInfo.paintPieceFrame(_selectedPiece);
            }

            // Re-selecting the same piece stops here, so the images and the selection stay as they
            // were.
            if (p == _selectedPiece)
            {
                return;
            }

            // Quita el cuadro del piece anterior
            if (_selectedPiece != null)
            {
                _mainForm.PuzzleInfo.paintPieceFrame(_selectedPiece);
            }

            // Selecciona la bitmap del nuevo piece
            if (p.Bitmap != null)
            {
                // Both boxes share one Bitmap instance; pbPiece2 only differs by its StretchImage
                // mode.
                pbPiece.Image = p.Bitmap;
                pbPiece2.Image = p.Bitmap;
            }

            // Marca las fronteras del nuevo piece
            _mainForm.PuzzleInfo.paintPieceFrame(p);

            // Apunta hacia el nuevo piece
            _selectedPiece = p;
        }
	}
}
