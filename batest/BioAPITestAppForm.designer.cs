namespace batest
{
    partial class BioAPITestAppForm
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.TestNameLB = new System.Windows.Forms.ListBox();
            this.RunTestButton = new System.Windows.Forms.Button();
            this.DoneButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // TestNameLB
            // 
            this.TestNameLB.ForeColor = System.Drawing.SystemColors.WindowText;
            this.TestNameLB.FormattingEnabled = true;
            this.TestNameLB.ItemHeight = 20;
            this.TestNameLB.Items.AddRange(new object[] {
            "Capture",
            "Enroll",
            "Verify"});
            this.TestNameLB.Location = new System.Drawing.Point(0, 0);
            this.TestNameLB.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.TestNameLB.Name = "TestNameLB";
            this.TestNameLB.Size = new System.Drawing.Size(114, 104);
            this.TestNameLB.TabIndex = 0;
            // 
            // RunTestButton
            // 
            this.RunTestButton.Location = new System.Drawing.Point(122, 15);
            this.RunTestButton.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.RunTestButton.Name = "RunTestButton";
            this.RunTestButton.Size = new System.Drawing.Size(107, 29);
            this.RunTestButton.TabIndex = 1;
            this.RunTestButton.Text = "Run Test";
            this.RunTestButton.UseVisualStyleBackColor = true;
            this.RunTestButton.Click += new System.EventHandler(this.RunTestButton_Click);
            // 
            // DoneButton
            // 
            this.DoneButton.Location = new System.Drawing.Point(122, 74);
            this.DoneButton.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.DoneButton.Name = "DoneButton";
            this.DoneButton.Size = new System.Drawing.Size(107, 29);
            this.DoneButton.TabIndex = 2;
            this.DoneButton.Text = "Done";
            this.DoneButton.UseVisualStyleBackColor = true;
            this.DoneButton.Click += new System.EventHandler(this.DoneButton_Click);
            // 
            // BioAPITestAppForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(231, 109);
            this.Controls.Add(this.DoneButton);
            this.Controls.Add(this.RunTestButton);
            this.Controls.Add(this.TestNameLB);
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "BioAPITestAppForm";
            this.Text = "BATest App";
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ListBox TestNameLB;
        private System.Windows.Forms.Button RunTestButton;
        private System.Windows.Forms.Button DoneButton;
        private uint newEnrollTemplate;
        private uint inputBIR;
        private System.Windows.Forms.DialogResult dialogResult;
        private CallbackType callback;
    }
}
