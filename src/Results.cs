/*
 * Lists the positions whose difference score against a piece is lowest, with a thumbnail of each
 * candidate. Selecting an entry shows that piece beside the searched one and in the main form's
 * piece window; the main form can remove entries and is told when this window closes.
 */
namespace PuzzleSolver
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;

	public class Results : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ImageList imageList;
		private System.Windows.Forms.ListView lvwResults;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private PictureBox pbPiece;
		private MainForm _mainForm;
		private PictureBox pbSelected;
		private Piece _piece;

		public MainForm MainForm
		{
			get
			{
				return this._mainForm;
			}
		}

		public Results(MainForm MainForm)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			this._mainForm = MainForm;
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
			this.lvwResults = new System.Windows.Forms.ListView();
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.pbPiece = new System.Windows.Forms.PictureBox();
			this.pbSelected = new System.Windows.Forms.PictureBox();
			this.SuspendLayout();
			// 
			// lvwResults
			// 
			this.lvwResults.LargeImageList = this.imageList;
			this.lvwResults.Location = new System.Drawing.Point(8, 120);
			this.lvwResults.MultiSelect = false;
			this.lvwResults.Name = "lvwResults";
			this.lvwResults.Size = new System.Drawing.Size(480, 424);
			this.lvwResults.TabIndex = 0;
			this.lvwResults.SelectedIndexChanged += new System.EventHandler(this.lvwResults_SelectedIndexChanged);
			// 
			// imageList
			// 
			this.imageList.ImageSize = new System.Drawing.Size(32, 32);
			this.imageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// pbPiece
			// 
			this.pbPiece.Location = new System.Drawing.Point(8, 8);
			this.pbPiece.Name = "pbPiece";
			this.pbPiece.Size = new System.Drawing.Size(104, 104);
			this.pbPiece.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pbPiece.TabIndex = 2;
			this.pbPiece.TabStop = false;
			// 
			// pbSelected
			// 
			this.pbSelected.Location = new System.Drawing.Point(136, 8);
			this.pbSelected.Name = "pbSelected";
			this.pbSelected.Size = new System.Drawing.Size(104, 104);
			this.pbSelected.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pbSelected.TabIndex = 3;
			this.pbSelected.TabStop = false;
			// 
			// Results
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(504, 558);
			this.Controls.Add(this.pbSelected);
			this.Controls.Add(this.pbPiece);
			this.Controls.Add(this.lvwResults);
			this.Name = "Results";
			this.Text = "Results";
			this.Closed += new System.EventHandler(this.Results_Closed);
			this.ResumeLayout(false);

		}
		#endregion

		#region public methods

		/// <summary>
		/// Runs up to maxResults full scans, each taking the smallest nonzero score among pieces not
		/// yet found and then zeroing it so it is skipped next time, and stops when none is left;
		/// dif is changed in the caller's array. Scores 5, 2 and 9 with maxResults 2 give 2, then 5.
		/// </summary>
		public void LoadResults(string filename, Piece piece, Puzzle puzzle, float[][] dif, int maxResults)
		{
			float minValue;
			float value;
			int row = 0;
			int column = 0;

			this._piece = piece;
			if (_piece.Bitmap != null)
			{
				pbPiece.Image = _piece.Bitmap;
			}

			this.Text = "Results \"" + filename +"\"";

			int i, j;
			for (int k = 0; k < maxResults; k++)
			{
				minValue = float.MaxValue;
				for (i = 0; i < puzzle.HorizontalPieces; i++)
				{
					for (j = 0; j < puzzle.VerticalPieces; j++)
					{
						value = dif[i][j];
						if (puzzle.Pieces[i][j].Found == PieceFoundStatus.False && value != 0 && value < minValue)
						{
							minValue = value;
							column = i;
							row = j;
						}
					}
				}
				if (minValue == float.MaxValue)
				{
					break;
				}
				// Zero is the "already taken" marker, which is why the scan ignores zero scores.
				dif[column][row] = 0;
				this.imageList.Images.Add(puzzle.Pieces[column][row].Bitmap);
				// Image index k matches the kth image just added to imageList, tying the item to
				// its thumbnail.
				ListViewItem lviItem = new ListViewItem(column + "," + row, k);
				lviItem.Tag = puzzle.Pieces[column][row];
				this.lvwResults.Items.Add(lviItem);
			}
		}

		private void lvwResults_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (lvwResults.SelectedItems.Count > 0)
			{
				ListViewItem lviItem = lvwResults.SelectedItems[0];
				this.pbSelected.Image = ((Piece)lviItem.Tag).Bitmap;
				_mainForm.PieceInfo.ShowPieceInfo((Piece)lviItem.Tag);
			}
		}

		private void Results_Closed(object sender, System.EventArgs e)
		{
			this._mainForm.Results_Closed(this);
		}
		/// <summary>
		/// Removes only the first entry whose Column and Row match the given piece.
		/// </summary>
		public void UpdatePieceStatus(Piece piece)
		{
				foreach(ListViewItem item in this.lvwResults.Items)
				{
					Piece p = (Piece)item.Tag;
					if (piece.Column == p.Column && piece.Row == p.Row)
					{
						item.Remove();
						break;
					}
			
				}
		}

		#endregion
	
	}
}
