/*
 * A small fixed dialog for the FTP address, user, password and passive mode of the Infinite-mode
 * JPEG upload. Its properties read and write the controls directly, so values set before the
 * dialog is shown appear in its fields, and edits made before OK are read back afterwards. Upload
 * sends one file through a single FtpWebRequest built from those values. It returns the server's
 * status text on success or the exception's message on failure, so callers always get a string and
 * tell the two apart by its content.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AutoFlats
{
	/// <summary>
	/// FTP settings for uploading the JPEG of Infinite mode, and the upload itself.
	/// </summary>
	public class FormFTP : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox textAddres;
		private System.Windows.Forms.TextBox textUser;
		private System.Windows.Forms.TextBox textPassword;
		private System.Windows.Forms.CheckBox checkPassive;
		private System.Windows.Forms.Button buttonOK;

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.textAddres = new System.Windows.Forms.TextBox();
			this.textUser = new System.Windows.Forms.TextBox();
			this.textPassword = new System.Windows.Forms.TextBox();
			this.checkPassive = new System.Windows.Forms.CheckBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 15);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(45, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Address";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(12, 41);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(29, 13);
			this.label2.TabIndex = 2;
			this.label2.Text = "User";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(12, 67);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(53, 13);
			this.label3.TabIndex = 4;
			this.label3.Text = "Password";
			// 
			// textAddres
			// 
			this.textAddres.Location = new System.Drawing.Point(71, 12);
			this.textAddres.Name = "textAddres";
			this.textAddres.Size = new System.Drawing.Size(200, 20);
			this.textAddres.TabIndex = 1;
			// 
			// textUser
			// 
			this.textUser.Location = new System.Drawing.Point(71, 38);
			this.textUser.Name = "textUser";
			this.textUser.Size = new System.Drawing.Size(200, 20);
			this.textUser.TabIndex = 3;
			// 
			// textPassword
			// 
			this.textPassword.Location = new System.Drawing.Point(71, 64);
			this.textPassword.Name = "textPassword";
			this.textPassword.PasswordChar = '*';
			this.textPassword.Size = new System.Drawing.Size(200, 20);
			this.textPassword.TabIndex = 5;
			// 
			// checkPassive
			// 
			this.checkPassive.AutoSize = true;
			this.checkPassive.Location = new System.Drawing.Point(71, 90);
			this.checkPassive.Name = "checkPassive";
			this.checkPassive.Size = new System.Drawing.Size(63, 17);
			this.checkPassive.TabIndex = 6;
			this.checkPassive.Text = "Passive";
			this.checkPassive.UseVisualStyleBackColor = true;
			// 
			// buttonOK
			// 
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Location = new System.Drawing.Point(196, 113);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(75, 23);
			this.buttonOK.TabIndex = 7;
			this.buttonOK.Text = "OK";
			this.buttonOK.UseVisualStyleBackColor = true;
			// 
			// FormFTP
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(283, 148);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.checkPassive);
			this.Controls.Add(this.textPassword);
			this.Controls.Add(this.textUser);
			this.Controls.Add(this.textAddres);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "FormFTP";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Upload JPG to ftp";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		public FormFTP()
		{
			InitializeComponent();
		}

		public String Addres
		{
			get { return this.textAddres.Text; }
			set { this.textAddres.Text = value; }
		}

		public String User
		{
			get { return this.textUser.Text; }
			set { this.textUser.Text = value; }
		}

		public String Password
		{
			get { return this.textPassword.Text; }
			set { this.textPassword.Text = value; }
		}

		public bool Passive
		{
			get { return this.checkPassive.Checked; }
			set { this.checkPassive.Checked = value; }
		}

		/// <summary>
		/// Sends the file to the folder at Addres under its own name; returns the server's answer or the error.
		/// </summary>
		public String Upload(String fileName)
		{
			try
			{
				// Trailing slashes are trimmed and exactly one added, so an Addres with or without
				// a final slash gives the same URI; only the file name of the local path is kept,
				// so ".../f.jpg" goes to Addres plus "/f.jpg".
				System.Net.FtpWebRequest request = (System.Net.FtpWebRequest)System.Net.WebRequest.Create(
					this.Addres.TrimEnd('/') + "/" + System.IO.Path.GetFileName(fileName));
				request.Method = System.Net.WebRequestMethods.Ftp.UploadFile;
				request.Credentials = new System.Net.NetworkCredential(this.User, this.Password);
				request.UsePassive = this.Passive;
				byte[] data = System.IO.File.ReadAllBytes(fileName);
				System.IO.Stream stream = request.GetRequestStream();
				stream.Write(data, 0, data.Length);
				stream.Close();
				// Closing the request stream first finishes the transfer; the response then
				// carries the final reply, whose description begins with its code, such as 226.
				System.Net.FtpWebResponse response = (System.Net.FtpWebResponse)request.GetResponse();
				String answer = response.StatusDescription;
				response.Close();
				return answer;
			}
			catch (Exception ex)
			{
				// Any failure, from an unreadable file to an unreachable server, comes back as its
				// message rather than as an exception.
				return ex.Message;
			}
		}
	}
}
