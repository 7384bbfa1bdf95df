/*
 * Shows a fixed-size, always-on-top window without a control box or taskbar entry; it holds the
 * caller's message above a marquee bar that signals ongoing work, not a percentage.
 */
using System.Windows.Forms;

namespace MinoNex.Managed.Code
{
	public class ProgressBarForm : Form
	{
		private System.ComponentModel.IContainer components;
		private ProgressBar pB_status;
		private Label lbl_progress;



		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="title">The progress form name.</param>
		/// <param name="progressmsg">The label.</param>
		public ProgressBarForm(string title, string progressmsg)
		{
			InitializeComponent();
			lbl_progress.Text = progressmsg;
			this.Text = title;
			// Assigned after InitializeComponent, which sets its own Name and Text, so the
			// caller's title replaces both.
			this.Name = title;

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
			this.pB_status = new System.Windows.Forms.ProgressBar();
			this.lbl_progress = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// pB_status
			// 
			this.pB_status.Location = new System.Drawing.Point(13, 68);
			this.pB_status.Name = "pB_status";
			this.pB_status.Size = new System.Drawing.Size(339, 23);
			this.pB_status.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
			this.pB_status.TabIndex = 0;
			// 
			// lbl_progress
			// 
			this.lbl_progress.AutoSize = true;
			this.lbl_progress.Location = new System.Drawing.Point(13, 49);
			this.lbl_progress.Name = "lbl_progress";
			this.lbl_progress.Size = new System.Drawing.Size(63, 13);
			this.lbl_progress.TabIndex = 1;
			this.lbl_progress.Text = "lbl_progress";
			// 
			// ProgressBarForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(364, 103);
			this.ControlBox = false;
			this.Controls.Add(this.lbl_progress);
			this.Controls.Add(this.pB_status);
			this.MaximizeBox = false;
			this.MaximumSize = new System.Drawing.Size(380, 141);
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(380, 141);
			this.Name = "ProgressBarForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "ProgressBarForm";
			this.TopMost = true;
			this.ResumeLayout(false);
			this.PerformLayout();

		}

	}
}
