/*
 * Modal prompt for the owner password: the label comes from the OwnerLabel resource and the text
 * box masks what is typed with '*'. OK or Enter closes it with DialogResult.OK, and Cancel or
 * Escape closes it with Cancel. The caller reads the text through GetPassword after the dialog
 * closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.Resources;

namespace fwupgrdtool
{
	/// <summary>
	/// Asks for the owner password when the command line gives only the file
	/// </summary>
	public class Form3 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;
		private System.ComponentModel.Container components = null;

		public Form3()
		{
			InitializeComponent();

			ResourceManager resources = new ResourceManager("fwupgrdtool.fwupgrdtool", Assembly.GetExecutingAssembly());
			this.Text = resources.GetString("AppTitle");
			label1.Text = resources.GetString("OwnerLabel");
		}

		/// <summary>
		/// the password typed
		/// </summary>
		public string GetPassword()
		{
			// Returns the text whichever button closed the dialog, and an empty string when
			// nothing was typed, so only the dialog result tells OK from Cancel.
			return textBox1.Text;
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
				if (components != null)
					components.Dispose();
			base.Dispose( disposing );
		}

		#region form controls
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(288, 23);
			this.label1.TabIndex = 0;
			// 
			// textBox1
			// 
			this.textBox1.Location = new System.Drawing.Point(16, 40);
			this.textBox1.Name = "textBox1";
			this.textBox1.PasswordChar = '*';
			this.textBox1.Size = new System.Drawing.Size(288, 26);
			this.textBox1.TabIndex = 1;
			this.textBox1.Text = "";
			// 
			// button1
			// 
			this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button1.Location = new System.Drawing.Point(128, 80);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(80, 28);
			this.button1.TabIndex = 2;
			this.button1.Text = "OK";
			// 
			// button2
			// 
			this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button2.Location = new System.Drawing.Point(224, 80);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(80, 28);
			this.button2.TabIndex = 3;
			this.button2.Text = "Cancel";
			// 
			// Form3
			// 
			this.AcceptButton = this.button1;
			this.AutoScaleBaseSize = new System.Drawing.Size(8, 19);
			this.CancelButton = this.button2;
			this.ClientSize = new System.Drawing.Size(320, 120);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Form3";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.ResumeLayout(false);

		}
		#endregion form controls
	}
}
