#pragma warning disable 1591

namespace Dalnovik.SetupAssistant.Steps
{
	partial class StepBase
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.panelMiddleClient = new System.Windows.Forms.Panel();
			this.panel1 = new System.Windows.Forms.Panel();
			this.pictureState = new System.Windows.Forms.PictureBox();
			this.linkReadMore = new System.Windows.Forms.LinkLabel();
			this.panelRight = new System.Windows.Forms.Panel();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.buttonAction = new System.Windows.Forms.Button();
			this.labelHeader = new System.Windows.Forms.Label();
			this.panelMiddle = new System.Windows.Forms.Panel();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			((System.ComponentModel.ISupportInitialize)(this.pictureState)).BeginInit();
			this.panelRight.SuspendLayout();
			this.panelMiddle.SuspendLayout();
			this.SuspendLayout();
			// 
			// panelMiddleClient
			// 
			this.panelMiddleClient.BackColor = System.Drawing.Color.White;
			this.panelMiddleClient.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelMiddleClient.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.panelMiddleClient.Location = new System.Drawing.Point(8, 32);
			this.panelMiddleClient.Name = "panelMiddleClient";
			this.panelMiddleClient.Size = new System.Drawing.Size(553, 36);
			this.panelMiddleClient.TabIndex = 7;
			// 
			// panel1
			// 
			this.panel1.BackColor = System.Drawing.Color.White;
			this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel1.Location = new System.Drawing.Point(0, 87);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(737, 1);
			this.panel1.TabIndex = 10;
			this.panel1.Paint += new System.Windows.Forms.PaintEventHandler(this.panel1_Paint);
			this.panel1.Resize += new System.EventHandler(this.panel1_Resize);
			// 
			// pictureState
			// 
			this.pictureState.BackColor = System.Drawing.Color.White;
			this.pictureState.Dock = System.Windows.Forms.DockStyle.Left;
			this.pictureState.Location = new System.Drawing.Point(0, 0);
			this.pictureState.Name = "pictureState";
			this.pictureState.Padding = new System.Windows.Forms.Padding(12);
			this.pictureState.Size = new System.Drawing.Size(56, 87);
			this.pictureState.TabIndex = 11;
			this.pictureState.TabStop = false;
			// 
			// linkReadMore
			// 
			this.linkReadMore.BackColor = System.Drawing.Color.White;
			this.linkReadMore.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.linkReadMore.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.linkReadMore.ForeColor = System.Drawing.SystemColors.Window;
			this.linkReadMore.LinkColor = System.Drawing.Color.Goldenrod;
			this.linkReadMore.Location = new System.Drawing.Point(8, 68);
			this.linkReadMore.Name = "linkReadMore";
			this.linkReadMore.Size = new System.Drawing.Size(553, 15);
			this.linkReadMore.TabIndex = 6;
			this.linkReadMore.TabStop = true;
			this.linkReadMore.Text = "Read more...";
			this.linkReadMore.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			this.linkReadMore.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkReadMore_LinkClicked);
			// 
			// panelRight
			// 
			this.panelRight.BackColor = System.Drawing.Color.White;
			this.panelRight.Controls.Add(this.buttonAction);
			this.panelRight.Dock = System.Windows.Forms.DockStyle.Right;
			this.panelRight.Location = new System.Drawing.Point(625, 0);
			this.panelRight.Name = "panelRight";
			this.panelRight.Size = new System.Drawing.Size(112, 87);
			this.panelRight.TabIndex = 12;
			// 
			// progressBar
			// 
			this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			this.progressBar.Location = new System.Drawing.Point(458, 72);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(100, 10);
			this.progressBar.TabIndex = 2;
			this.progressBar.Visible = false;
			// 
			// buttonAction
			// 
			this.buttonAction.Location = new System.Drawing.Point(6, 32);
			this.buttonAction.Name = "buttonAction";
			this.buttonAction.Size = new System.Drawing.Size(103, 23);
			this.buttonAction.TabIndex = 1;
			this.buttonAction.Text = "Action";
			this.buttonAction.UseVisualStyleBackColor = true;
			this.buttonAction.Visible = false;
			this.buttonAction.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonAction.Click += new System.EventHandler(this.btnAction_Click);
			// 
			// labelHeader
			// 
			this.labelHeader.BackColor = System.Drawing.Color.White;
			this.labelHeader.Dock = System.Windows.Forms.DockStyle.Top;
			this.labelHeader.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.labelHeader.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(90)))), ((int)(((byte)(90)))), ((int)(((byte)(90)))));
			this.labelHeader.Location = new System.Drawing.Point(8, 8);
			this.labelHeader.Name = "labelHeader";
			this.labelHeader.Size = new System.Drawing.Size(553, 24);
			this.labelHeader.TabIndex = 4;
			this.labelHeader.Text = "Header";
			// 
			// panelMiddle
			// 
			this.panelMiddle.BackColor = System.Drawing.Color.White;
			this.panelMiddle.Controls.Add(this.progressBar);
			this.panelMiddle.Controls.Add(this.panelMiddleClient);
			this.panelMiddle.Controls.Add(this.linkReadMore);
			this.panelMiddle.Controls.Add(this.labelHeader);
			this.panelMiddle.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelMiddle.Location = new System.Drawing.Point(56, 0);
			this.panelMiddle.Name = "panelMiddle";
			this.panelMiddle.Padding = new System.Windows.Forms.Padding(8, 8, 8, 4);
			this.panelMiddle.Size = new System.Drawing.Size(569, 87);
			this.panelMiddle.TabIndex = 13;
			this.panelMiddle.SizeChanged += new System.EventHandler(this.pnlMiddle_SizeChanged);
			// 
			// toolTip1
			// 
			this.toolTip1.BackColor = System.Drawing.Color.White;
			// 
			// StepBase
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.panelMiddle);
			this.Controls.Add(this.pictureState);
			this.Controls.Add(this.panelRight);
			this.Controls.Add(this.panel1);
			this.Name = "StepBase";
			this.Size = new System.Drawing.Size(737, 88);
			((System.ComponentModel.ISupportInitialize)(this.pictureState)).EndInit();
			this.panelRight.ResumeLayout(false);
			this.panelMiddle.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#endregion

		internal System.Windows.Forms.Panel panelMiddleClient;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.LinkLabel linkReadMore;
		private System.Windows.Forms.Panel panelRight;
		private System.Windows.Forms.Button buttonAction;
		private System.Windows.Forms.Label labelHeader;
		private System.Windows.Forms.Panel panelMiddle;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.PictureBox pictureState;
	}
}
