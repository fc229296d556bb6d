/*
 * A modeless prompt window whose label the main form sets for each provider message; its Cancel
 * button only closes it, which the main form detects.
 */
using System;
using System.Windows.Forms;

namespace batest
{
    public partial class FPDialog : Form
    {
        public bool cancelState;
        public FPDialog()
        {
            InitializeComponent();
            cancelState = false;
        }

        public void SetMessageLabel(string str)
        {
            label1.Text = str;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
