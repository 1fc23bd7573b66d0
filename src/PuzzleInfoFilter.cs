/*
 * Three vertical 0-255 sliders set the red, green and blue filter factors of the puzzle window and
 * repaint the whole puzzle at once. The constructor reads the main form's PuzzleInfo, so that
 * window must exist before this one is built.
 */
namespace PuzzleSolver
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	/// <summary>
	/// Summary description for PuzzleInfoFilter.
	/// </summary>
	public class PuzzleInfoFilter : System.Windows.Forms.Form
	{
		private PuzzleInfo _puzzleInfo;
		private MainForm _mainForm;
		private System.Windows.Forms.TrackBar tkbRed;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TrackBar tkbGreen;
		private System.Windows.Forms.TrackBar tkbBlue;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;

		public MainForm MainForm
		{
			get
			{
				return this._mainForm;
			}
		}

		public PuzzleInfoFilter(MainForm MainForm)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			this._mainForm = MainForm;
			this._puzzleInfo = this._mainForm.PuzzleInfo;
		}

		private void tkbFilter_Scroll(object sender, System.EventArgs e)
		{
			// All three sliders share this handler and always write all three values, so the
			// handler ignores which slider moved.
			_puzzleInfo.redFilter = (byte)tkbRed.Value;
			_puzzleInfo.greenFilter = (byte)tkbGreen.Value;
			_puzzleInfo.blueFilter = (byte)tkbBlue.Value;
			// Null repaints every piece with its found-status alpha and the new filter.
			_puzzleInfo.paintPieceFrame(null);
		}

		/// <summary>
		/// Setting a TrackBar's Value in code does not raise Scroll, so the handler is called
		/// directly to apply the values.
		/// </summary>
		public void SetFilters(byte red, byte green, byte blue)
		{
			this.tkbRed.Value = red;
			this.tkbGreen.Value = green;
			this.tkbBlue.Value = blue;
			this.tkbFilter_Scroll(null, null);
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
			this.tkbRed = new System.Windows.Forms.TrackBar();
			this.tkbGreen = new System.Windows.Forms.TrackBar();
			this.tkbBlue = new System.Windows.Forms.TrackBar();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.tkbRed)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.tkbGreen)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.tkbBlue)).BeginInit();
			this.SuspendLayout();
			// 
			// tkbRed
			// 
			this.tkbRed.Location = new System.Drawing.Point(6, 25);
			this.tkbRed.Maximum = 255;
			this.tkbRed.Name = "tkbRed";
			this.tkbRed.Orientation = System.Windows.Forms.Orientation.Vertical;
			this.tkbRed.Size = new System.Drawing.Size(45, 160);
			this.tkbRed.SmallChange = 5;
			this.tkbRed.TabIndex = 6;
			this.tkbRed.TickFrequency = 5;
			this.tkbRed.TickStyle = System.Windows.Forms.TickStyle.Both;
			this.tkbRed.Value = 255;
			this.tkbRed.Scroll += new System.EventHandler(this.tkbFilter_Scroll);
			// 
			// tkbGreen
			// 
			this.tkbGreen.Location = new System.Drawing.Point(57, 25);
			this.tkbGreen.Maximum = 255;
			this.tkbGreen.Name = "tkbGreen";
			this.tkbGreen.Orientation = System.Windows.Forms.Orientation.Vertical;
			this.tkbGreen.Size = new System.Drawing.Size(45, 160);
			this.tkbGreen.SmallChange = 5;
			this.tkbGreen.TabIndex = 7;
			this.tkbGreen.TickFrequency = 5;
			this.tkbGreen.TickStyle = System.Windows.Forms.TickStyle.Both;
			this.tkbGreen.Value = 255;
			this.tkbGreen.Scroll += new System.EventHandler(this.tkbFilter_Scroll);
			// 
			// tkbBlue
			// 
			this.tkbBlue.Location = new System.Drawing.Point(108, 25);
			this.tkbBlue.Maximum = 255;
			this.tkbBlue.Name = "tkbBlue";
			this.tkbBlue.Orientation = System.Windows.Forms.Orientation.Vertical;
			this.tkbBlue.Size = new System.Drawing.Size(45, 160);
			this.tkbBlue.SmallChange = 5;
			this.tkbBlue.TabIndex = 8;
			this.tkbBlue.TickFrequency = 5;
			this.tkbBlue.TickStyle = System.Windows.Forms.TickStyle.Both;
			this.tkbBlue.Value = 255;
			this.tkbBlue.Scroll += new System.EventHandler(this.tkbFilter_Scroll);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(3, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(27, 13);
			this.label1.TabIndex = 9;
			this.label1.Text = "Red";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(54, 9);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(36, 13);
			this.label2.TabIndex = 10;
			this.label2.Text = "Green";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(105, 9);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(28, 13);
			this.label3.TabIndex = 11;
			this.label3.Text = "Blue";
			// 
			// PuzzleInfoFilter
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(322, 210);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.tkbBlue);
			this.Controls.Add(this.tkbGreen);
			this.Controls.Add(this.tkbRed);
			this.Name = "PuzzleInfoFilter";
			this.Text = "PuzzleInfoFilter";
			((System.ComponentModel.ISupportInitialize)(this.tkbRed)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.tkbGreen)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.tkbBlue)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

	}
}
