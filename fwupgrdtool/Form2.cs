/*
 * About dialog that titles itself and its first label from the AppTitle string in the
 * fwupgrdtool.fwupgrdtool resources and shows the executing assembly's version below; its single
 * button closes it with OK and answers both Enter and Escape.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.Resources;

namespace fwupgrdtool
{
	/// <summary>
	/// About box, opened from the system menu
	/// </summary>
	public class Form2 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button button1;
		private System.ComponentModel.Container components = null;

		public Form2()
		{
			InitializeComponent();

			// The base name must match the embedded resource's name; GetString returns null for a
			// missing key, which leaves the title and label empty.
			ResourceManager resources = new ResourceManager("fwupgrdtool.fwupgrdtool", Assembly.GetExecutingAssembly());
			this.Text = resources.GetString("AppTitle");
			label1.Text = resources.GetString("AppTitle");
			label2.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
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
			this.label2 = new System.Windows.Forms.Label();
			this.button1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(288, 23);
			this.label1.TabIndex = 0;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(16, 48);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(288, 23);
			this.label2.TabIndex = 1;
			// 
			// button1
			// 
			this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button1.Location = new System.Drawing.Point(120, 88);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(80, 28);
			this.button1.TabIndex = 2;
			this.button1.Text = "OK";
			// 
			// Form2
			// 
			this.AcceptButton = this.button1;
			this.AutoScaleBaseSize = new System.Drawing.Size(8, 19);
			this.CancelButton = this.button1;
			this.ClientSize = new System.Drawing.Size(320, 128);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Form2";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.ResumeLayout(false);

		}
		#endregion form controls
	}
}
