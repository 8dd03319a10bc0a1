/*
 * Drives a camera through the MaxIm automation objects to shoot flat frames for each checked
 * filter and binning, rescaling the exposure until the mean level of the image centre falls
 * between the configured light limits. Settings are read from the current user's registry on load
 * and written back on Start and on close. Start launches a BackgroundWorker whose doWork measures
 * bias per binning, then loops over binnings and filters, shooting, measuring with avrCenter and
 * adjusting exposure. doWork talks to the form only through ReportProgress, which progressChanged
 * turns into a status log and into unchecking finished filters. If some pair could not reach a
 * usable exposure and retry is enabled, doWork counts down the retry time and makes another pass,
 * keeping the counts already saved.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using MaxIm;

namespace AutoFlats
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button buttonStart;
		private System.Windows.Forms.CheckedListBox checkedListBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
		private System.Windows.Forms.Button buttonPath;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.TextBox expMax;
		private System.Windows.Forms.TextBox expMin;
		private System.Windows.Forms.TextBox expInitial;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.TextBox lightMax;
		private System.Windows.Forms.TextBox lightMin;
		private System.Windows.Forms.TextBox lightTarget;
		private System.Windows.Forms.Label label12;
		private System.Windows.Forms.Label label13;
		private System.Windows.Forms.Label label14;
		private System.Windows.Forms.TextBox textPath;
		private System.Windows.Forms.Label label15;
		private System.Windows.Forms.TextBox textCount;
		private System.Windows.Forms.TextBox textStatus;
		private System.Windows.Forms.Button buttonAbort;
		private System.Windows.Forms.Label labelName;
		private System.Windows.Forms.TextBox fileName;
		private System.Windows.Forms.Label label16;
		private System.Windows.Forms.TextBox retryTime;
		private System.Windows.Forms.Label label18;
		private System.Windows.Forms.CheckBox checkRetry;
		private System.Windows.Forms.Button buttonUp;
		private System.Windows.Forms.Button buttonDown;
		private System.Windows.Forms.CheckedListBox checkedListBining;
		private System.Windows.Forms.CheckBox checkBayer;
		private System.Windows.Forms.TextBox expCorrection;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.TextBox lightBias;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.CheckBox checkInfinite;
		private System.Windows.Forms.CheckBox checkUpload;
		private System.Windows.Forms.CheckBox checkCalibrate;
		private System.ComponentModel.BackgroundWorker backgroundWorker;
		/// <summary>
		/// Status log lines shown in textStatus; progressChanged appends to it or overwrites its
		/// last entry, and Start clears it.
		/// </summary>
		private ArrayList messages;
		/// <summary>
		/// FTP settings dialog whose address, user, password and passive flag are loaded and saved
		/// with the other settings; its Upload is called for each JPEG in infinite mode when upload
		/// is checked.
		/// </summary>
		private FormFTP ftpParams;
		/// <summary>
		/// When set true before the form loads, Form1_Load ends by calling the Start handler, so a
		/// run begins without a click.
		/// </summary>
		public bool runAtStart;
		/// <summary>
		/// Bias level per binning, index 0 for 1x; Form1_Load fills it with -1 and doWork treats
		/// any value above 0 as already measured. It is allocated in Form1_Load, once a camera is
		/// found.
		/// </summary>
		private double[] biasVal;
		/// <summary>
		/// Number of binnings offered: 4 until Form1_Load replaces it with the smaller of the
		/// camera's X and Y maximum binning. It sizes biasVal, the binning list and the count table
		/// in doWork.
		/// </summary>
		private int maxBin;

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.buttonStart = new System.Windows.Forms.Button();
			this.checkedListBox1 = new System.Windows.Forms.CheckedListBox();
			this.label1 = new System.Windows.Forms.Label();
			this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
			this.buttonPath = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.expCorrection = new System.Windows.Forms.TextBox();
			this.label6 = new System.Windows.Forms.Label();
			this.expMax = new System.Windows.Forms.TextBox();
			this.expMin = new System.Windows.Forms.TextBox();
			this.expInitial = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.lightBias = new System.Windows.Forms.TextBox();
			this.label7 = new System.Windows.Forms.Label();
			this.lightMax = new System.Windows.Forms.TextBox();
			this.lightMin = new System.Windows.Forms.TextBox();
			this.lightTarget = new System.Windows.Forms.TextBox();
			this.label12 = new System.Windows.Forms.Label();
			this.label13 = new System.Windows.Forms.Label();
			this.label14 = new System.Windows.Forms.Label();
			this.textPath = new System.Windows.Forms.TextBox();
			this.label15 = new System.Windows.Forms.Label();
			this.textCount = new System.Windows.Forms.TextBox();
			this.textStatus = new System.Windows.Forms.TextBox();
			this.buttonAbort = new System.Windows.Forms.Button();
			this.labelName = new System.Windows.Forms.Label();
			this.fileName = new System.Windows.Forms.TextBox();
			this.label16 = new System.Windows.Forms.Label();
			this.retryTime = new System.Windows.Forms.TextBox();
			this.label18 = new System.Windows.Forms.Label();
			this.checkRetry = new System.Windows.Forms.CheckBox();
			this.buttonUp = new System.Windows.Forms.Button();
			this.buttonDown = new System.Windows.Forms.Button();
			this.checkedListBining = new System.Windows.Forms.CheckedListBox();
			this.checkBayer = new System.Windows.Forms.CheckBox();
			this.checkInfinite = new System.Windows.Forms.CheckBox();
			this.checkUpload = new System.Windows.Forms.CheckBox();
			this.checkCalibrate = new System.Windows.Forms.CheckBox();
			this.groupBox1.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.SuspendLayout();
			// 
			// buttonStart
			// 
			this.buttonStart.Location = new System.Drawing.Point(12, 403);
			this.buttonStart.Name = "buttonStart";
			this.buttonStart.Size = new System.Drawing.Size(84, 30);
			this.buttonStart.TabIndex = 0;
			this.buttonStart.Text = "Start";
			this.buttonStart.UseVisualStyleBackColor = true;
			this.buttonStart.Click += new System.EventHandler(this.button1_Click);
			// 
			// checkedListBox1
			// 
			this.checkedListBox1.CheckOnClick = true;
			this.checkedListBox1.FormattingEnabled = true;
			this.checkedListBox1.Location = new System.Drawing.Point(165, 19);
			this.checkedListBox1.Name = "checkedListBox1";
			this.checkedListBox1.Size = new System.Drawing.Size(158, 199);
			this.checkedListBox1.TabIndex = 1;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(163, 5);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(34, 13);
			this.label1.TabIndex = 2;
			this.label1.Text = "Filters";
			// 
			// folderBrowserDialog1
			// 
			this.folderBrowserDialog1.HelpRequest += new System.EventHandler(this.folderBrowserDialog1_HelpRequest);
			// 
			// buttonPath
			// 
			this.buttonPath.Location = new System.Drawing.Point(6, 319);
			this.buttonPath.Name = "buttonPath";
			this.buttonPath.Size = new System.Drawing.Size(75, 23);
			this.buttonPath.TabIndex = 3;
			this.buttonPath.Text = "Path...";
			this.buttonPath.UseVisualStyleBackColor = true;
			this.buttonPath.Click += new System.EventHandler(this.buttonPath_Click);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.expCorrection);
			this.groupBox1.Controls.Add(this.label6);
			this.groupBox1.Controls.Add(this.expMax);
			this.groupBox1.Controls.Add(this.expMin);
			this.groupBox1.Controls.Add(this.expInitial);
			this.groupBox1.Controls.Add(this.label4);
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Location = new System.Drawing.Point(12, 128);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(139, 113);
			this.groupBox1.TabIndex = 6;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Exposure";
			// 
			// expCorrection
			// 
			this.expCorrection.Location = new System.Drawing.Point(70, 85);
			this.expCorrection.Name = "expCorrection";
			this.expCorrection.Size = new System.Drawing.Size(56, 20);
			this.expCorrection.TabIndex = 7;
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point(14, 88);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(55, 13);
			this.label6.TabIndex = 6;
			this.label6.Text = "Correction";
			// 
			// expMax
			// 
			this.expMax.Location = new System.Drawing.Point(71, 62);
			this.expMax.Name = "expMax";
			this.expMax.Size = new System.Drawing.Size(56, 20);
			this.expMax.TabIndex = 5;
			// 
			// expMin
			// 
			this.expMin.Location = new System.Drawing.Point(71, 40);
			this.expMin.Name = "expMin";
			this.expMin.Size = new System.Drawing.Size(56, 20);
			this.expMin.TabIndex = 4;
			// 
			// expInitial
			// 
			this.expInitial.Location = new System.Drawing.Point(71, 18);
			this.expInitial.Name = "expInitial";
			this.expInitial.Size = new System.Drawing.Size(56, 20);
			this.expInitial.TabIndex = 3;
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(15, 65);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(27, 13);
			this.label4.TabIndex = 2;
			this.label4.Text = "Max";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(15, 43);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(24, 13);
			this.label3.TabIndex = 1;
			this.label3.Text = "Min";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(15, 21);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(31, 13);
			this.label2.TabIndex = 0;
			this.label2.Text = "Initial";
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(174, 234);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(69, 13);
			this.label5.TabIndex = 8;
			this.label5.Text = "Binning (ISO)";
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.lightBias);
			this.groupBox3.Controls.Add(this.label7);
			this.groupBox3.Controls.Add(this.lightMax);
			this.groupBox3.Controls.Add(this.lightMin);
			this.groupBox3.Controls.Add(this.lightTarget);
			this.groupBox3.Controls.Add(this.label12);
			this.groupBox3.Controls.Add(this.label13);
			this.groupBox3.Controls.Add(this.label14);
			this.groupBox3.Location = new System.Drawing.Point(12, 12);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(139, 112);
			this.groupBox3.TabIndex = 8;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Light";
			// 
			// lightBias
			// 
			this.lightBias.Location = new System.Drawing.Point(70, 85);
			this.lightBias.Name = "lightBias";
			this.lightBias.Size = new System.Drawing.Size(56, 20);
			this.lightBias.TabIndex = 7;
			// 
			// label7
			// 
			this.label7.AutoSize = true;
			this.label7.Location = new System.Drawing.Point(14, 88);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(27, 13);
			this.label7.TabIndex = 6;
			this.label7.Text = "Bias";
			// 
			// lightMax
			// 
			this.lightMax.Location = new System.Drawing.Point(71, 62);
			this.lightMax.Name = "lightMax";
			this.lightMax.Size = new System.Drawing.Size(56, 20);
			this.lightMax.TabIndex = 5;
			// 
			// lightMin
			// 
			this.lightMin.Location = new System.Drawing.Point(71, 40);
			this.lightMin.Name = "lightMin";
			this.lightMin.Size = new System.Drawing.Size(56, 20);
			this.lightMin.TabIndex = 4;
			// 
			// lightTarget
			// 
			this.lightTarget.Location = new System.Drawing.Point(71, 18);
			this.lightTarget.Name = "lightTarget";
			this.lightTarget.Size = new System.Drawing.Size(56, 20);
			this.lightTarget.TabIndex = 3;
			// 
			// label12
			// 
			this.label12.AutoSize = true;
			this.label12.Location = new System.Drawing.Point(15, 65);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(27, 13);
			this.label12.TabIndex = 2;
			this.label12.Text = "Max";
			// 
			// label13
			// 
			this.label13.AutoSize = true;
			this.label13.Location = new System.Drawing.Point(15, 43);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(24, 13);
			this.label13.TabIndex = 1;
			this.label13.Text = "Min";
			// 
			// label14
			// 
			this.label14.AutoSize = true;
			this.label14.Location = new System.Drawing.Point(15, 21);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(38, 13);
			this.label14.TabIndex = 0;
			this.label14.Text = "Target";
			// 
			// textPath
			// 
			this.textPath.Location = new System.Drawing.Point(87, 320);
			this.textPath.Name = "textPath";
			this.textPath.ReadOnly = true;
			this.textPath.Size = new System.Drawing.Size(250, 20);
			this.textPath.TabIndex = 9;
			// 
			// label15
			// 
			this.label15.AutoSize = true;
			this.label15.Location = new System.Drawing.Point(27, 251);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(35, 13);
			this.label15.TabIndex = 11;
			this.label15.Text = "Count";
			// 
			// textCount
			// 
			this.textCount.Location = new System.Drawing.Point(83, 248);
			this.textCount.Name = "textCount";
			this.textCount.Size = new System.Drawing.Size(56, 20);
			this.textCount.TabIndex = 10;
			// 
			// textStatus
			// 
			this.textStatus.Location = new System.Drawing.Point(111, 362);
			this.textStatus.Multiline = true;
			this.textStatus.Name = "textStatus";
			this.textStatus.ReadOnly = true;
			this.textStatus.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textStatus.Size = new System.Drawing.Size(225, 131);
			this.textStatus.TabIndex = 12;
			// 
			// buttonAbort
			// 
			this.buttonAbort.Location = new System.Drawing.Point(12, 449);
			this.buttonAbort.Name = "buttonAbort";
			this.buttonAbort.Size = new System.Drawing.Size(84, 30);
			this.buttonAbort.TabIndex = 13;
			this.buttonAbort.Text = "Abort";
			this.buttonAbort.UseVisualStyleBackColor = true;
			this.buttonAbort.Click += new System.EventHandler(this.buttonAbort_Click);
			// 
			// labelName
			// 
			this.labelName.AutoSize = true;
			this.labelName.Location = new System.Drawing.Point(27, 346);
			this.labelName.Name = "labelName";
			this.labelName.Size = new System.Drawing.Size(54, 13);
			this.labelName.TabIndex = 15;
			this.labelName.Text = "File Name";
			// 
			// fileName
			// 
			this.fileName.Location = new System.Drawing.Point(25, 362);
			this.fileName.Name = "fileName";
			this.fileName.Size = new System.Drawing.Size(56, 20);
			this.fileName.TabIndex = 14;
			// 
			// label16
			// 
			this.label16.AutoSize = true;
			this.label16.Location = new System.Drawing.Point(111, 347);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(58, 13);
			this.label16.TabIndex = 16;
			this.label16.Text = "Status Log";
			// 
			// retryTime
			// 
			this.retryTime.Location = new System.Drawing.Point(83, 272);
			this.retryTime.Name = "retryTime";
			this.retryTime.Size = new System.Drawing.Size(56, 20);
			this.retryTime.TabIndex = 18;
			// 
			// label18
			// 
			this.label18.AutoSize = true;
			this.label18.Location = new System.Drawing.Point(142, 278);
			this.label18.Name = "label18";
			this.label18.Size = new System.Drawing.Size(23, 13);
			this.label18.TabIndex = 20;
			this.label18.Text = "min";
			// 
			// checkRetry
			// 
			this.checkRetry.AutoSize = true;
			this.checkRetry.Location = new System.Drawing.Point(18, 274);
			this.checkRetry.Name = "checkRetry";
			this.checkRetry.Size = new System.Drawing.Size(62, 17);
			this.checkRetry.TabIndex = 21;
			this.checkRetry.Text = "Retry in";
			this.checkRetry.UseVisualStyleBackColor = true;
			this.checkRetry.CheckedChanged += new System.EventHandler(this.checkRetry_CheckedChanged);
			// 
			// buttonUp
			// 
			this.buttonUp.Location = new System.Drawing.Point(329, 63);
			this.buttonUp.Name = "buttonUp";
			this.buttonUp.Size = new System.Drawing.Size(18, 41);
			this.buttonUp.TabIndex = 22;
			this.buttonUp.Text = "Up";
			this.buttonUp.UseVisualStyleBackColor = true;
			this.buttonUp.Click += new System.EventHandler(this.buttonUp_Click);
			// 
			// buttonDown
			// 
			this.buttonDown.Location = new System.Drawing.Point(329, 143);
			this.buttonDown.Name = "buttonDown";
			this.buttonDown.Size = new System.Drawing.Size(18, 41);
			this.buttonDown.TabIndex = 23;
			this.buttonDown.Text = "Dn";
			this.buttonDown.UseVisualStyleBackColor = true;
			this.buttonDown.Click += new System.EventHandler(this.buttonDown_Click);
			// 
			// checkedListBining
			// 
			this.checkedListBining.CheckOnClick = true;
			this.checkedListBining.FormattingEnabled = true;
			this.checkedListBining.Location = new System.Drawing.Point(221, 250);
			this.checkedListBining.Name = "checkedListBining";
			this.checkedListBining.Size = new System.Drawing.Size(46, 64);
			this.checkedListBining.TabIndex = 24;
			// 
			// checkBayer
			// 
			this.checkBayer.AutoSize = true;
			this.checkBayer.Location = new System.Drawing.Point(275, 272);
			this.checkBayer.Name = "checkBayer";
			this.checkBayer.Size = new System.Drawing.Size(81, 17);
			this.checkBayer.TabIndex = 25;
			this.checkBayer.Text = "Color Matrix";
			this.checkBayer.UseVisualStyleBackColor = true;
			// 
			// checkInfinite
			// 
			this.checkInfinite.AutoSize = true;
			this.checkInfinite.Location = new System.Drawing.Point(19, 297);
			this.checkInfinite.Name = "checkInfinite";
			this.checkInfinite.Size = new System.Drawing.Size(57, 17);
			this.checkInfinite.TabIndex = 26;
			this.checkInfinite.Text = "Infinite";
			this.checkInfinite.UseVisualStyleBackColor = true;
			// 
			// checkUpload
			// 
			this.checkUpload.AutoSize = true;
			this.checkUpload.Location = new System.Drawing.Point(87, 296);
			this.checkUpload.Name = "checkUpload";
			this.checkUpload.Size = new System.Drawing.Size(119, 17);
			this.checkUpload.TabIndex = 27;
			this.checkUpload.Text = "Upload JPG to ftp...";
			this.checkUpload.UseVisualStyleBackColor = true;
			this.checkUpload.CheckedChanged += new System.EventHandler(this.checkUpload_CheckedChanged);
			// 
			// checkCalibrate
			// 
			this.checkCalibrate.AutoSize = true;
			this.checkCalibrate.Location = new System.Drawing.Point(275, 296);
			this.checkCalibrate.Name = "checkCalibrate";
			this.checkCalibrate.Size = new System.Drawing.Size(67, 17);
			this.checkCalibrate.TabIndex = 28;
			this.checkCalibrate.Text = "Calibrate";
			this.checkCalibrate.UseVisualStyleBackColor = true;
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(348, 526);
			this.Controls.Add(this.checkCalibrate);
			this.Controls.Add(this.checkUpload);
			this.Controls.Add(this.checkInfinite);
			this.Controls.Add(this.checkBayer);
			this.Controls.Add(this.checkedListBining);
			this.Controls.Add(this.buttonDown);
			this.Controls.Add(this.buttonUp);
			this.Controls.Add(this.checkRetry);
			this.Controls.Add(this.label18);
			this.Controls.Add(this.retryTime);
			this.Controls.Add(this.label16);
			this.Controls.Add(this.labelName);
			this.Controls.Add(this.fileName);
			this.Controls.Add(this.buttonAbort);
			this.Controls.Add(this.textStatus);
			this.Controls.Add(this.label15);
			this.Controls.Add(this.textCount);
			this.Controls.Add(this.textPath);
			this.Controls.Add(this.groupBox3);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.buttonPath);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.checkedListBox1);
			this.Controls.Add(this.buttonStart);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Name = "Form1";
			this.Text = "Flats Auto Shooter";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
			this.Load += new System.EventHandler(this.Form1_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.groupBox3.ResumeLayout(false);
			this.groupBox3.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion


		/// <summary>
		/// The worker is created in code with progress reporting and cancellation on; its progress
		/// and completion events reach progressChanged and workDone, which are the only handlers
		/// here that update controls for it.
		/// </summary>
		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			this.backgroundWorker = new System.ComponentModel.BackgroundWorker();
			this.backgroundWorker.WorkerReportsProgress = true;
			this.backgroundWorker.WorkerSupportsCancellation = true;
			this.backgroundWorker.DoWork += new DoWorkEventHandler(doWork);
			this.backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(workDone);
			this.backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(progressChanged);
			ftpParams = new FormFTP();
			this.runAtStart = false;
			this.messages = new ArrayList();
			this.maxBin = 4;
		}

		/// <summary>
		/// The progress value is a command, not a percentage: above 0 appends msg as a new line, 0
		/// overwrites the last line, and a negative value overwrites the last line and unchecks
		/// filter list item -p-1. For example doWork sends -3 after finishing filter index 2, so
		/// item 2 is unchecked and skipped on later passes.
		/// </summary>
		private void progressChanged(object sender, ProgressChangedEventArgs e)
		{
			string msg = (string)e.UserState;
			if (e.ProgressPercentage > 0) this.messages.Add(msg);
			else
			{
				if (e.ProgressPercentage < 0) this.checkedListBox1.SetItemChecked(-e.ProgressPercentage-1, false);
				// Overwriting needs an existing line; doWork's first report uses 1 and so appends.
				this.messages[this.messages.Count-1] = msg;
			}
			// The whole box is rebuilt from the list, then the caret is moved to the end so the
			// newest line scrolls into view.
			textStatus.Lines = (String[]) this.messages.ToArray(typeof(String));
			textStatus.Select(textStatus.Text.Length, 0);
			textStatus.ScrollToCaret();
		}

		private void doWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				// These conversions only validate the exposure fields; a bad value throws before
				// any camera access and the outer catch logs it.
				Convert.ToSingle(expInitial.Text);
				Convert.ToSingle(expMin.Text);
				Convert.ToSingle(expMax.Text);
				backgroundWorker.ReportProgress(1, "Init Camera");
				MaxIm.Application ap = new MaxIm.ApplicationClass();
				ICCDCamera cam = ap.CCDCamera;
				if (cam != null)
				{
					if (!cam.LinkEnabled) cam.LinkEnabled = true;
					cam.CoolerOn = true;

					if (backgroundWorker.CancellationPending) return;
					// setting name of filters
					System.Array names = (System.Array)cam.FilterNames;
					// An empty name list is replaced by one name, "No Filters", the same text
					// Form1_Load puts in the filter list, so the loops below still run once and
					// find it.
					if (names.Length == 0)
					{
						names = new string[] { "No Filters" };
					}

					// measuring bias level
					double bias = 0;
					// Bias is measured only when the camera has a shutter and the Bias field does
					// not parse; otherwise the else branch gives every binning one value, the
					// parsed number, or 0 when the camera has no shutter.
					if (cam.HasShutter && !Double.TryParse(lightBias.Text, out bias))
						for (short bin = 0; bin < this.maxBin; bin++)
					{
						// A positive value measured earlier in this session is reused; unchecked
						// binnings without one stay at -1.
						if (this.biasVal[bin] > 0)
							backgroundWorker.ReportProgress(1, "Bin=" + (bin + 1) + " Stored Bias=" + this.biasVal[bin].ToString("0.##"));
						else if (checkedListBining.GetItemChecked(bin))
						{
							try
							{
								cam.SetFullFrame();
								cam.BinX = Convert.ToInt16(bin + 1);
								cam.BinY = Convert.ToInt16(bin + 1);
								cam.SetFullFrame();
								backgroundWorker.ReportProgress(1, "Calculate Bias bin" + (bin + 1));
								// The bias frame lasts one second with second argument 0, where
								// flats pass 1; after a one second wait the status is polled every
								// 200 ms until idle, returning at once on cancel.
								cam.Expose(1, 0, 0);
								System.Threading.Thread.Sleep(1000);
								while (cam.CameraStatus != CameraStatusCode.csIdle)
								{
									if (backgroundWorker.CancellationPending) return;
									System.Threading.Thread.Sleep(200);
								}
								// Bias is taken with the same centre average as the flats, so the
								// levels compared later subtract a like value.
								this.biasVal[bin] = this.avrCenter((System.Array)cam.ImageArray, 100, bin + 1);
								backgroundWorker.ReportProgress(0, "Bin=" + (bin + 1) + " Calculated Bias=" + this.biasVal[bin].ToString("0.##"));
								lightBias.Text = this.biasVal[bin].ToString();
							}
							catch (Exception)
							{
								// A binning the camera refuses only logs a line; its bias keeps
								// its previous value.
								backgroundWorker.ReportProgress(1, "Can't set bin" + (bin + 1));
							}
						}
					}
					else for (short bin = 0; bin < this.maxBin; bin++) this.biasVal[bin] = bias;

					// variable used to loop while one of binning used long exposure
					bool overExpose = true;
					// cnt[bin, fi] counts saved flats per binning and filter list position, and it
					// survives retry passes so finished pairs are not reshot.
					int[,] cnt = new int[this.maxBin, names.Length];
					for (int bin = 0; bin < this.maxBin; bin++)
					{
						// Unchecked binnings start at 1000, so their shooting loop never runs and,
						// with Count up to 1000, they count as finished when deciding whether a
						// filter is done.
						int add = checkedListBining.GetItemChecked(bin) ? 0 : 1000;
						for (int i = 0; i < names.Length; i++) cnt[bin, i] = add;
					}

					// main loop = overExpose
					while (overExpose)
					{
						// this loop executed only if overExpose variable is set to true
						// assing initial value to this variable
						overExpose = false;
						// loop in binnings
						for (int bin = this.maxBin - 1; bin >= 0; bin--)
						{
							// Binnings are visited from the highest down to 1x, and the whole
							// sweep repeats on each retry pass.
							string binS = (bin + 1).ToString();
							if (checkedListBining.GetItemChecked(bin))
							{
								cam.BinX = Convert.ToInt16(bin + 1);
								cam.BinY = Convert.ToInt16(bin + 1);
								cam.SetFullFrame();
								// loop in filters
								for (int fi = 0; fi < names.Length; fi++)
								{
									// Filters are shot in list order, which Up and Dn change; only
									// checked entries are shot.
									if (checkedListBox1.GetItemChecked(fi))
									{
										String nameFi = checkedListBox1.GetItemText(checkedListBox1.Items[fi]);
										// i becomes the wheel position: the index in the camera's
										// name list whose text equals the list entry, searched
										// because list order and wheel order can differ.
										int i = 0;
										for (; i < names.Length; i++)
										{
											String s = (String)names.GetValue(i);
											if (s == nameFi) break;
										}

										// Each pair starts from the Initial exposure. The camera
										// is sent expNow minus Correction, while rescaling works
										// on expNow itself, and the worker sleeps expNow plus
										// three seconds before polling the camera status.
										backgroundWorker.ReportProgress(1, nameFi +
											" bin" + binS + " Start Exp=" +
											expInitial.Text + "sec");
										// set initial exposure
										double expNow = Convert.ToSingle(expInitial.Text);

										// measure how many flats have been shot in this filter/binning
										while (cnt[bin, fi] < Convert.ToInt32(textCount.Text))
										{
											// set filter
											if (cam.Filter != i)
											{
												// A filter change is followed by a one second wait
												// before exposing.
												cam.Filter = Convert.ToInt16(i);
												System.Threading.Thread.Sleep(1000);
											}
											// expose flat
											cam.Expose(expNow - Convert.ToDouble(expCorrection.Text), 1, i);
											// whether to calibrate
											if (checkCalibrate.Checked) cam.Calibrate();
											// sleep expNow + 3 seconds
											System.Threading.Thread.Sleep(Convert.ToInt32(expNow * 1000) + 3000);
											if (backgroundWorker.CancellationPending) return;
											// while camera busy
											while (cam.CameraStatus != CameraStatusCode.csIdle)
											{
												if (backgroundWorker.CancellationPending) return;
												System.Threading.Thread.Sleep(200);
											}
											// get average 
											double lev = this.avrCenter((System.Array)cam.ImageArray, 100, bin + 1);
											// ok marks a frame whose centre level lay strictly
											// between Min and Max.
											bool ok = false;
											if (lev > Convert.ToSingle(lightMin.Text)
												&& lev < Convert.ToSingle(lightMax.Text))
											{
												// In infinite mode every accepted frame overwrites
												// one JPEG per filter and binning, saved from the
												// application's first document, and cnt is never
												// raised, so shooting goes on until cancel or an
												// exposure limit ends the pair.
												if (checkInfinite.Checked)
												{
													string serFileName = folderBrowserDialog1.SelectedPath + System.IO.Path.DirectorySeparatorChar +
														fileName.Text + "_" + nameFi +
														"_bin" + binS + ".jpg";
													if (System.IO.File.Exists(serFileName))
														System.IO.File.Delete(serFileName);
													Document doc = ap.FirstDocument;
													doc.SaveFile(serFileName, ImageFormatType.ifJpeg);
													// The upload lines overwrite the previous line, and
													// ">" is appended so the next overwriting message
													// lands on it.
													if (checkUpload.Checked)
													{
														backgroundWorker.ReportProgress(0, "FTP uploading:" + serFileName + " to " + this.ftpParams.Addres);
														String res = this.ftpParams.Upload(serFileName);
														backgroundWorker.ReportProgress(0, "FTP upload:" + res);
														backgroundWorker.ReportProgress(1, ">");
													}
												}
												else
												{
													// Otherwise the first free number from the current
													// count up to 999 is used, with at least two digits,
													// e.g. fl_R_bin1_03.fit; existing files are skipped,
													// never overwritten.
													for (int num = cnt[bin, fi]; num < 1000; num++)
													{
														string serFileName = folderBrowserDialog1.SelectedPath + System.IO.Path.DirectorySeparatorChar +
															fileName.Text + "_" + nameFi +
															"_bin" + binS + "_" + num.ToString("00") + ".fit";
														if (!System.IO.File.Exists(serFileName))
														{
															cam.SetFITSKey("IMAGETYP", "Flat");
															cam.SaveImage(serFileName);
															cnt[bin, fi]++;
															break;
														}
													}
												}
												ok = true;
											}
											// Above 60000 the frame counts as saturated: the
											// exposure is cut to a fifth but not below Min, e.g. 3
											// s becomes max(0.6, 1) = 1 s; already at Min, the
											// pair is abandoned for this pass.
											if (lev > 60000)
											{
												// overexposure
												if (expNow <= Convert.ToSingle(expMin.Text))
												{
													backgroundWorker.ReportProgress(0, nameFi +
														" bin" + binS + " Overexposed on " + expMin.Text + "sec");
													overExpose = true;
													// break leaves the shooting loop of this pair only;
													// the filter loop goes on and overExpose asks for
													// another pass.
													break;
												}
												else
												{
													expNow = Math.Max(expNow / 5, Convert.ToSingle(expMin.Text));
												}
											}
											else
											{
												// adjust to needed level
												expNow *= (Convert.ToSingle(lightTarget.Text) - this.biasVal[bin])
													/ (lev - this.biasVal[bin]);
												// The exposure was just scaled by (Target - bias) /
												// (level - bias): with bias 1000, Target 20000 and
												// level 10500, 3 s becomes 3 × 19000 / 9500 = 6 s.
												// This also runs after an accepted frame, so the
												// next one aims at Target. Above Max, or not
												// positive, the pair is abandoned.
												if (expNow > Convert.ToSingle(expMax.Text) || expNow <= 0)
												{
													backgroundWorker.ReportProgress(0, nameFi + " bin" + binS +
														" Too dark, required " + expNow.ToString("0.##sec"));
													overExpose = true;
													break;
												}
												else
												{
													// required exposure shorter than minimum
													if (expNow < Convert.ToSingle(expMin.Text))
													{
														// A required exposure below Min also abandons the
														// pair for this pass.
														backgroundWorker.ReportProgress(0, nameFi + " bin" + binS +
															" Too bright, required "
															+ expNow.ToString("0.###sec"));
														overExpose = true;
														break;
													}
												}
											}
											// try to print messages nicely in messages list
											if (ok)
											{
												// pr starts as the code that unchecks filter fi and
												// becomes 0 while any binning still needs frames in
												// it; e.g. fi = 1 gives -2, which unchecks item 1
												// once every binning reaches Count.
												int pr = -1 - fi;
												// pr=subtrahend indicates that filter completed and need to uncheck it
												for (int ii = 0; ii < maxBin; ii++)
												{
													if (cnt[ii, fi] < Convert.ToInt32(textCount.Text))
														pr = 0;
												}
												// A value of 0 or less overwrites the previous line,
												// so each pair's status updates in place under its
												// "Start Exp" line.
												backgroundWorker.ReportProgress(pr, nameFi +
													" bin" + binS + " L=" + lev.ToString("0.") +
													" Saved " + cnt[bin, fi] + " of " + textCount.Text +
													" Exp=" + expNow.ToString("0.#sec"));
											}
											else
												backgroundWorker.ReportProgress(0, nameFi + " bin" + binS + " L=" + lev.ToString("0.") +
													" Adjust to " + expNow.ToString("0.#sec"));
										}
									}
								}
							}
						}
						// exit if retry not enabled or measured all
						if (!checkRetry.Checked || !overExpose)
						{
							// A pass with nothing abandoned, or with retry off, ends the run with
							// a beep.
							System.Console.Beep(2500, 300);
							return;
						}
						// A retry time that does not parse leaves min at 0, giving a single
						// one-second step.
						int min = 0;
						try
						{
							min = (int)(60 * Convert.ToSingle(this.retryTime.Text));
						}
						catch (Exception)
						{
						}
						int pr1 = 1;
						// Counts down one second per step and rereads the retry time each step, so
						// shortening it cuts the wait, e.g. changing 10 to 2 minutes at s = 500
						// jumps to 120. Unchecking Retry or cancelling ends the run; otherwise the
						// outer loop makes a new pass.
						for (int s = min; s >= 0; s--)
						{
							// check retry not changed
							try
							{
								min = (int)(60 * Convert.ToSingle(this.retryTime.Text));
							}
							catch (Exception)
							{
							}
							if (s > min) s = min;
							int mm = s / 60;
							int ss = s % 60;
							backgroundWorker.ReportProgress(pr1, "Waiting " + mm + ":" + ss.ToString("00") + "sec");
							// pr1 is 1 only on the first step, so the countdown line is appended
							// once and then overwritten.
							pr1 = 0;
							System.Threading.Thread.Sleep(1000);
							if (backgroundWorker.CancellationPending) return;
							if (!checkRetry.Checked) return;
						}
					}
				}
			}
			catch (Exception ex1)
			{
				// Any exception ends the run with one log line.
				backgroundWorker.ReportProgress(1, "Error: " + ex1.Message);
			}
			System.Console.Beep(2500, 300);
		}

		/// <summary>
		/// Averages a central square of at most rectSize pixels per side. A two-dimensional array
		/// is read as a colour matrix in 2x2 cells, a three-dimensional one as up to four colour
		/// planes; each position or plane gets its own mean, then the result is either their
		/// maximum or their average.
		/// </summary>
		private double avrCenter(System.Array arr, int rectSize, int usedBinning)
		{
			// indicates whether Bayer matrix or not
			int rank = arr.Rank;
			// number of fractions = bayer matrix or color camera
			double[] fr = { 0, 0, 0, 0 };
			double sum = 0;
			int w = arr.GetLength(0);
			int h = arr.GetLength(1);
			int frN = 4;
			int hW = Math.Min(w, rectSize);
			int hH = Math.Min(h, rectSize);
			// hF and hT are the top-left corner of the square; for a 3000 x 2000 frame and
			// rectSize 100 they are 1450 and 950.
			int hF = (w - hW) / 2;
			int hT = (h - hH) / 2;
			// process bayer matrix
			if (rank == 2)
			{
				// hW and hH now count 2x2 cells, 50 each for a 100 pixel square, and the four cell
				// positions are summed separately.
				hW /= 2;
				hH /= 2;
				for (int i = hF; i < hW * 2 + hF; i += 2)
					for (int j = hT; j < hT + hH * 2; j += 2)
					{
						fr[0] += Convert.ToSingle(arr.GetValue(i, j));
						fr[1] += Convert.ToSingle(arr.GetValue(i + 1, j));
						fr[2] += Convert.ToSingle(arr.GetValue(i, j + 1));
						fr[3] += Convert.ToSingle(arr.GetValue(i + 1, j + 1));
					}
			}
			// process color image
			if (rank == 3)
			{
				// Up to four planes are summed per pixel of the square.
				frN = Math.Min(frN, arr.GetLength(2));
				for (int i = hF; i < hW + hF; i++)
					for (int j = hT; j < hT + hH; j++)
						for (int k = 0; k < frN; k++)
							fr[k] += Convert.ToSingle(arr.GetValue(i, j, k));
			}
			// calculate average depending on source and color matrix checkbox
			for (int i = 0; i < frN; i++)
			{
				// Each sum becomes a mean: divided by 2500 cells in the 100 pixel matrix case or
				// 10000 pixels in the plane case. An array of any other rank leaves every sum at
				// 0, so the result is 0.
				fr[i] /= hW * hH;
				// With Color Matrix checked, unbinned matrix data or plane data gives the
				// brightest position's mean; otherwise the means are averaged, e.g. 100, 200, 200,
				// 300 gives 200 instead of 300.
				if (checkBayer.Checked && (usedBinning == 1 || rank == 3))
				{
					// get peak if actually color camera
					sum = i == 0 ? fr[i] : Math.Max(fr[i], sum);
				}
				else sum += fr[i] / frN;
			}
			return sum;
		}

		/// <summary>
		/// Writes every setting under HKCU\Software\FlatsAutoShooter as strings, with check boxes
		/// stored as "1" or "0"; Form1_Load reads the same names back.
		/// </summary>
		private void SaveToRegistry()
		{
			Microsoft.Win32.RegistryKey appKey;
			appKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\FlatsAutoShooter");
			// One value per binning, Binning1 upward, from the binning list filled in Form1_Load.
			for (int bin = 0; bin < this.maxBin; bin++)
			{
				String s = (bin + 1).ToString();
				appKey.SetValue("Binning" + s, checkedListBining.GetItemChecked(bin) ? "1" : "0");
			}
			appKey.SetValue("ExpInit", this.expInitial.Text);
			appKey.SetValue("ExpMin", this.expMin.Text);
			appKey.SetValue("ExpMax", this.expMax.Text);
			appKey.SetValue("ExpCorrection", this.expCorrection.Text);
			appKey.SetValue("LightTarget", this.lightTarget.Text);
			appKey.SetValue("LightMin", this.lightMin.Text);
			appKey.SetValue("LightMax", this.lightMax.Text);
			appKey.SetValue("LightBias", this.lightBias.Text);
			appKey.SetValue("FileName", this.fileName.Text);
			appKey.SetValue("FilePath", folderBrowserDialog1.SelectedPath);
			appKey.SetValue("Count", textCount.Text);
			appKey.SetValue("RetryTime", this.retryTime.Text);
			appKey.SetValue("Retry", checkRetry.Checked ? "1" : "0");
			appKey.SetValue("Bayer", checkBayer.Checked ? "1" : "0");
			appKey.SetValue("Calibrate", checkCalibrate.Checked ? "1" : "0");
			appKey.SetValue("Infinite", checkInfinite.Checked ? "1" : "0");
			appKey.SetValue("UploadFTP", checkUpload.Checked ? "1" : "0");
			appKey.SetValue("FTPAddress", ftpParams.Addres);
			appKey.SetValue("FTPUser", ftpParams.User);
			appKey.SetValue("FTPPassw", ftpParams.Password);
			appKey.SetValue("FTPPassive", ftpParams.Passive ? "1" : "0");
		}

		/// <summary>
		/// Settings are saved before the run, Start is disabled and Abort enabled while the worker
		/// runs; workDone reverses both.
		/// </summary>
		private void button1_Click(object sender, System.EventArgs e)
		{
			SaveToRegistry();
			this.textStatus.Text = "";
			this.messages.Clear();
			this.buttonStart.Enabled = false;
			this.backgroundWorker.RunWorkerAsync();
			this.buttonAbort.Enabled = true;
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
			Microsoft.Win32.RegistryKey appKey;
			appKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\FlatsAutoShooter");
			expInitial.Text = Convert.ToString(appKey.GetValue("ExpInit", "3"));
			expMin.Text = Convert.ToString(appKey.GetValue("ExpMin", "1"));
			expMax.Text = Convert.ToString(appKey.GetValue("ExpMax", "30"));
			expCorrection.Text = Convert.ToString(appKey.GetValue("ExpCorrection", "0"));
			lightTarget.Text = Convert.ToString(appKey.GetValue("LightTarget", 20000));
			lightMin.Text = Convert.ToString(appKey.GetValue("LightMin", 16000));
			lightMax.Text = Convert.ToString(appKey.GetValue("LightMax", 30000));
			lightBias.Text = Convert.ToString(appKey.GetValue("LightBias", ""));
			fileName.Text = Convert.ToString(appKey.GetValue("FileName", "fl"));
			folderBrowserDialog1.SelectedPath = Convert.ToString(appKey.GetValue("FilePath", "C:\\"));
			textPath.Text = folderBrowserDialog1.SelectedPath;
			this.textCount.Text = Convert.ToString(appKey.GetValue("Count", 10));
			this.retryTime.Text = Convert.ToString(appKey.GetValue("RetryTime", "0"));
			this.checkRetry.Checked = Convert.ToInt32(appKey.GetValue("Retry", "0")) == 1;
			this.checkBayer.Checked = Convert.ToInt32(appKey.GetValue("Bayer", "0")) == 1;
			this.checkCalibrate.Checked = Convert.ToInt32(appKey.GetValue("Calibrate", "0")) == 1;
			this.checkInfinite.Checked = Convert.ToInt32(appKey.GetValue("Infinite", "0")) == 1;
			// Upload is disabled while its state is restored, because checkUpload_CheckedChanged
			// opens the FTP dialog only when the box is enabled.
			checkUpload.Enabled = false;
			this.checkUpload.Checked = Convert.ToInt32(appKey.GetValue("UploadFTP", "0")) == 1;
			ftpParams.Addres = Convert.ToString(appKey.GetValue("FTPAddress", ""));
			ftpParams.User = Convert.ToString(appKey.GetValue("FTPUser", ""));
			ftpParams.Password = Convert.ToString(appKey.GetValue("FTPPassw", ""));
			ftpParams.Passive = Convert.ToInt32(appKey.GetValue("FTPPassive", "0")) == 1;
			checkUpload.Enabled = true;

			this.retryTime.Enabled = this.checkRetry.Checked;
			this.buttonAbort.Enabled = false;
			// get filters
			try
			{
				// Any camera failure here is swallowed, leaving the filter and binning lists
				// empty.
				MaxIm.Application ap = new MaxIm.ApplicationClass();
				ap.LockApp = true;
				ICCDCamera cam = ap.CCDCamera;
				if (cam != null)
				{
					if (!cam.LinkEnabled) cam.LinkEnabled = true;
					System.Array names = (System.Array)cam.FilterNames;
					if (names.Length == 0)
						this.checkedListBox1.Items.Add("No Filters", true);
					this.checkedListBining.Items.Clear();
					// The number of binnings follows the camera, and each starts with no measured
					// bias.
					this.maxBin = Math.Min(cam.MaxBinX, cam.MaxBinY);
					this.biasVal = new double[this.maxBin];
					for (int bin = 0; bin < this.maxBin; bin++)
					{
						this.biasVal[bin] = -1;
						String s = (bin + 1).ToString();
						// Each binning is checked from its stored BinningN value, checked by
						// default.
						this.checkedListBining.Items.Add(s + "x", Convert.ToString(appKey.GetValue("Binning" + s, "1")) == "1");
					}
					for (int i = 0; i < names.Length; i++)
						this.checkedListBox1.Items.Add((string)names.GetValue(i), false);
					// With no filter names the single "No Filters" item stays checked but the list
					// is disabled.
					if (names.Length == 0)
						this.checkedListBox1.Enabled = false;
					cam.CoolerOn = true;
					this.buttonStart.Enabled = true;
				}
			}
			catch (Exception)
			{
			}
			// if called by external program
			if (this.runAtStart) this.button1_Click(null, null);
		}

		private void buttonPath_Click(object sender, System.EventArgs e)
		{
			// The box shows the dialog's path whether it was accepted or cancelled.
			folderBrowserDialog1.ShowDialog();
			textPath.Text = folderBrowserDialog1.SelectedPath;
		}

		private void folderBrowserDialog1_HelpRequest(object sender, System.EventArgs e)
		{
		}

		private void workDone(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
		{
			this.buttonStart.Enabled = true;
			this.buttonAbort.Enabled = false;
		}

		private void Form1_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			SaveToRegistry();
		}

		/// <summary>
		/// CancelAsync only sets a flag; doWork stops at its next cancellation check, after the
		/// current wait.
		/// </summary>
		private void buttonAbort_Click(object sender, System.EventArgs e)
		{
			backgroundWorker.CancelAsync();
			this.buttonAbort.Enabled = false;
		}

		private void checkRetry_CheckedChanged(object sender, System.EventArgs e)
		{
			this.retryTime.Enabled = this.checkRetry.Checked;
		}

		/// <summary>
		/// Swaps the selected filter with the one above; check states are read first and reapplied
		/// crosswise so each name keeps its own, and the selection follows the moved item.
		/// </summary>
		private void buttonUp_Click(object sender, System.EventArgs e)
		{
			if (checkedListBox1.SelectedIndex > 0)
			{
				// store values
				int indexUp = checkedListBox1.SelectedIndex;
				int indexDn = indexUp - 1;
				bool checkUp = checkedListBox1.GetItemChecked(indexUp);
				bool checkDn = checkedListBox1.GetItemChecked(indexDn);
				Object obj = this.checkedListBox1.Items[indexUp];
				// exchange lines
				checkedListBox1.Items[indexUp] = checkedListBox1.Items[indexDn];
				checkedListBox1.Items[indexDn] = obj;
				checkedListBox1.SelectedIndex = indexDn;
				checkedListBox1.SetItemChecked(indexUp, checkDn);
				checkedListBox1.SetItemChecked(indexDn, checkUp);

			}

		}

		/// <summary>
		/// Same swap with the item below, allowed only when one exists.
		/// </summary>
		private void buttonDown_Click(object sender, System.EventArgs e)
		{
			int item = checkedListBox1.SelectedIndex;
			if (item >= 0 && item < checkedListBox1.Items.Count - 1)
			{
				// store values
				int indexUp = item;
				int indexDn = indexUp + 1;
				bool checkUp = checkedListBox1.GetItemChecked(indexUp);
				bool checkDn = checkedListBox1.GetItemChecked(indexDn);
				Object obj = this.checkedListBox1.Items[indexUp];
				// exchange lines
				checkedListBox1.Items[indexUp] = checkedListBox1.Items[indexDn];
				checkedListBox1.Items[indexDn] = obj;
				checkedListBox1.SelectedIndex = indexDn;
				checkedListBox1.SetItemChecked(indexUp, checkDn);
				checkedListBox1.SetItemChecked(indexDn, checkUp);
			}
		}

		private void checkUpload_CheckedChanged(object sender, System.EventArgs e)
		{
			// The enabled test keeps Form1_Load's restore from opening the dialog; a user check
			// opens it modally.
			if (checkUpload.Checked && checkUpload.Enabled)
			{
				ftpParams.ShowDialog(this);
			}
		}
	}
}
