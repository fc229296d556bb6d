/*
 * Upgrades TPM firmware from an image file, either through a Windows form or from the command
 * line, by sending TPM commands through whichever of several driver libraries is found at startup.
 * Main picks and opens the library, reads the current firmware version and the upgrade capability
 * bytes into the static upgradeInfo, then routes to the form, a password dialog, TPM_CreateEKPair
 * or a direct upgrade. The upgrade path runs button1_Click, then upgradeFromFile, which hashes the
 * owner password and calls TPMUpgradeFirmware, retrying with other password encodings after an
 * authorization failure. TPMUpgradeFirmware opens a plain or authorized upgrade session, streams
 * the image in chunks and records the outcome in the start button's text, which every caller reads
 * back. Exit codes report command-line results, and a finished upgrade can end in a system
 * shutdown.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;
using System.Reflection;
using System.Resources;
using System.Management;
using System.Security.Principal;
using System.IO;
using System.Data;
using System.Net;
using System.Threading;

namespace fwupgrdtool
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		#region constants

		/// <summary>
		/// Length of SHA-1 digests, HMACs and the password hash; authInData and the authorized
		/// command layout are sized from it by hand.
		/// </summary>
		public const int TCPA_HASH_SIZE		=					20;
		/// <summary>
		/// Size of the odd and even nonces; TPM_OIAP copies exactly this many bytes of the even
		/// nonce out of its reply.
		/// </summary>
		public const int TCPA_NONCE_SIZE	=					20;
		/// <summary>
		/// Every response carries its 4-byte big-endian return code here, and each command helper
		/// reads it only after the driver status was zero.
		/// </summary>
		public const int TCPA_RETURN_OFFSET	=					6;

		/// <summary>
		/// Size of each image signature: the first goes with the start command, the last rides in
		/// the final update command.
		/// </summary>
		public const int SIGSIZE			=					256;
		public const int MAXCHUNK_OFFSET	=					20;
		/// <summary>
		/// Payload offset in start and update commands: 10 header bytes, the subcommand byte at 10,
		/// a 4-byte big-endian length at 11..14, so data begins at 15.
		/// </summary>
		public const int SCL_OFFSET			=					15;
		/// <summary>
		/// Descriptor bytes at the front of the image file, sent whole in the start command.
		/// </summary>
		public const int SCL_SIZE			=					432;
		public const int IMAGESIZE_OFFSET	=					20;
		/// <summary>
		/// Code bytes per update command; TPMUpgradeFirmware initialises maxChunk from it and never
		/// changes it.
		/// </summary>
		public const int MAXCHUNK_DEFAULT	=					256;

		/// <summary>
		/// Written as the last header byte, index 9, of each upgrade command, and hashed as a
		/// big-endian 32-bit value into both HMAC digests.
		/// </summary>
		public const byte TPM_ORD_FieldUpgrade =				0xaa;
		public const byte TPM_ORD_OIAP =		 				0x0a;
		public const byte TPM_ORD_Terminate_Handle =		    0x96;

		/// <summary>
		/// First byte after the 10-byte header: the subcommand byte in FieldUpgrade commands, and
		/// the start of returned data in responses.
		/// </summary>
		public const int	TCPA_DATA_OFFSET	=					0x0a;
		/// <summary>
		/// Result upgradeFromFile treats as a wrong password; TPMUpgradeFirmware returns it on a
		/// response HMAC mismatch, and a TPM return code of 1 compares equal to it too.
		/// </summary>
		public const int	AUTH_FAILURE		=					1;
		public const int	NO_TPM_MODE			=					0;

		/// <summary>with TBS driver</summary>
		public const string DLLName3 = "tpm.dll";
		/// <summary>with Pelrebex TPM 1.2 driver</summary>
		public const string DLLName2 = "ifxtpm.dll";
		/// <summary>with new TPM 1.2 driver</summary>
		public const string DLLName1 = "tpmddl.dll";
		/// <summary>with Vista driver</summary>
		public const string DLLName  = "tbs.dll";
		/// <summary> when no tpm related driver is found</summary>
		public const string NODLL  = "no.dll";

		public const string NewLine = "\n";
		public const string NewLineSpl = "\r\n";
		public const string EscapeBS = "\\";
		/// <summary>
		/// dot and nLine are written as single raw bytes to standard output: one dot per update
		/// chunk, then a line feed after the last chunk.
		/// </summary>
		public const  byte dot  = 0x2E;
		public const  string dots  = ".";
		public const  byte nLine = 0x0A;
		public const string   space  = " ";
		#endregion constants

		#region imported
		//For disabling close button

		[DllImport("user32.dll")]
		static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

		/// <summary>
		/// Used by the constructor to add entries, including the About item, to the window's system
		/// menu.
		/// </summary>
		[DllImport("user32.dll")]
		static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		static extern bool AppendMenu(IntPtr hMenu, uint uIDEnableItem, uint uIDNewItem, string menuName);

		[DllImport("user32.dll")]
		static extern bool GetInputState();

		/// <summary>
		/// Fills the buffer Main uses to look for the driver libraries in the system folder.
		/// </summary>
		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern int GetSystemDirectory(StringBuilder sysDirBuffer, int size);

		[DllImport("kernel32.dll")]
		private static extern bool FreeConsole();

		/// <summary>
		/// Command-line runs get a new console for the raw standard-output writes that replace
		/// message boxes.
		/// </summary>
		[DllImport("kernel32.dll")]
		private static extern bool AllocConsole();

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool AttachConsole(int pid);

		/// <summary>
		/// System-menu close command that ToggleCloseButton greys and re-enables around the chunk
		/// transfer.
		/// </summary>
		private const int SC_CLOSE = 0xF060;
		private const uint MF_BYCOMMAND = 0x00000000;
		private const uint MF_GRAYED = 0x00000001;
		private const uint MF_ENABLED = 0x00000000;

		#endregion imported

		#region form Controls
		/// <summary>
		/// Owner password; hidden unless upgradeInfo[3] has bit 0x02, and filled from Form3 or
		/// args[1] in command-line runs.
		/// </summary>
		private System.Windows.Forms.TextBox textBox1;
		/// <summary>
		/// Maximum is set to the code size, and it advances by one chunk per accepted update
		/// command in GUI mode.
		/// </summary>
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Label label1;
		/// <summary>
		///  Button to start/exit app
		/// </summary>
		protected System.Windows.Forms.Button button1;
		private System.Windows.Forms.Label label2;
		/// <summary>
		/// Image path; its TextChanged handler gates button1, and doFirmwareUpgrade writes args[0]
		/// into it.
		/// </summary>
		private System.Windows.Forms.TextBox textBox2;
		/// <summary>
		/// ... button
		/// </summary>
		private System.Windows.Forms.Button button3;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		/// <summary>
		/// Four ROM code version bytes as dotted decimals with a trailing dot, printed in
		/// command-line mode.
		/// </summary>
		private string bRomCodeVersionStr;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.HelpProvider helpProvider1;
		private System.ComponentModel.IContainer components;
		#endregion form Controls

		/// <summary>
		/// resource class to return messages 
		/// </summary>
		private System.Resources.ResourceManager resources = new System.Resources.ResourceManager("fwupgrdtool.fwupgrdtool", System.Reflection.Assembly.GetExecutingAssembly());

		/// <summary>
		/// True when output goes to the console rather than message boxes; Main sets it for any
		/// argument and doFirmwareUpgrade sets it again.
		/// </summary>
		private bool clMode = false;
		/// <summary>
		/// Set by a trailing /b: suppresses the reboot question, the skipped-shutdown message, and
		/// the closing keypress wait after /k.
		/// </summary>
		private bool batchMode = false;
		/// <summary>
		/// UpdateUI sets its prefix text, and GetCurrentFirmwareVersion appends the version digits
		/// to it afterwards.
		/// </summary>
		private System.Windows.Forms.Label label3;
		/// <summary>
		/// Set when textBox1 is still empty after the password dialog; Main then exits with code 2
		/// unless an upgrade succeeded.
		/// </summary>
		private bool passwordMissing = false;
		/// <summary>
		/// Set when the ROM code version exceeds 528; Main then ignores bit 0x08 of upgradeInfo[3]
		/// when deciding whether an owner is required.
		/// </summary>
		private bool skipCheckforEKPresence = false;
		/// <summary>
		/// Capability bytes shared statically; byte 3 steers each path: bit 0x02 means owner
		/// authorization is needed, and bit 0x04, or 0x08 unless skipped, makes Main refuse with
		/// exit code 3.
		/// </summary>
		private static byte[] upgradeInfo = new byte[64];
		/// <summary>
		/// Reused start-command buffer; 767 bytes holds the 703 bytes sent, 15 + 432 + 256.
		/// </summary>
		private static byte[] upgradeStartCmd = new byte[767];
		/// <summary>
		/// Reused update-command buffer; 544 bytes holds the largest command, a final one of 15 +
		/// 256 + 256 = 527 bytes.
		/// </summary>
		private static byte[] upgradeUpdateCmd = new byte[544];
		/// <summary>
		/// Bytes 2 and 3 read big-endian give the value compared with 528 and the /i exit code.
		/// </summary>
		private static byte[] bRomCodeVersion = new byte[4];
		/// <summary>
		/// Last two bytes of the current firmware version, read big-endian as the /v exit code;
		/// zero if the version query failed.
		/// </summary>
		private static byte[] bFWVersion = new byte[2];
		/// <summary>
		/// Runs the GUI upgrade on a worker thread; its Update event is wired to upgradeFromFile in
		/// the constructor.
		/// </summary>
		private updater updater1;

		#region form

        /// <summary>
        /// Builds the controls, loads the localized strings, creates updater1 and adds the About
        /// entry to the system menu.
        /// </summary>
        public Form1()
		{
			InitializeComponent();
			
			if ((upgradeInfo[3] & 0x02) == 0x02)
			{
				textBox1.Visible = true;
				label1.Visible = true;
			}

			//localize the strings if they are supported
			UpdateUI();

			updater1 = new updater();
			updater1.Update += new fwupgrdtool.updater.UpdateHandler(this.upgradeFromFile);

			// add About to application menu
			AppendMenu(GetSystemMenu(this.Handle,false),0xA00,0,null);
			// The first append adds an entry with flags 0xA00 and no text before the About entry;
			// WndProc matches the About command ID 1234 to open Form2.
			AppendMenu(GetSystemMenu(this.Handle,false),MF_ENABLED,1234,resources.GetString("AboutMenu"));

			progressBar1.Enabled = true;
			
		}

		/// <summary>
		/// Replaces designer text with resource strings; GetString returns null for a key missing
		/// from fwupgrdtool.fwupgrdtool.
		/// </summary>
		public void UpdateUI()
		{

			label1.Text = resources.GetString("OwnerLabel");
			button1.Text = resources.GetString("StartbtnText");
			label2.Text = resources.GetString("FWUpGrdFileLabel");
			label3.Text = resources.GetString("FWVersion");
			this.Text = resources.GetString("AppTitle"); //change title
			toolTip1.SetToolTip(textBox1,resources.GetString("PasswordHelp"));
			toolTip1.SetToolTip(textBox2,resources.GetString("ChooseFileHelp"));
			toolTip1.SetToolTip(button1,resources.GetString("StartAction"));
			// Help file is the startup folder plus the namespace name, giving <startup
			// folder>\fwupgrdtool.chm.
			helpProvider1.HelpNamespace=Application.StartupPath + EscapeBS + this.GetType().Namespace + ".chm";

			//fill Open dialog file name and initial dir
			openFileDialog1.Filter = resources.GetString("OpenDialogFilter");
			// The file dialog opens in the program's own folder, filtered by the localized filter
			// string.
			openFileDialog1.InitialDirectory = Application.StartupPath;
		}

		/// <summary>
		/// Reads the image named in textBox2, hashes the owner password and runs
		/// TPMUpgradeFirmware, retrying with other password encodings on AUTH_FAILURE. Returns true
		/// only while button1 still shows its start text, so a run that set DoneStr or FailStr
		/// returns false and a plain authorization failure returns true.
		/// </summary>
		public bool upgradeFromFile(int steps)
		{

			byte[] MsgBytes;

			int result;

			// The descriptor is the first 432 bytes of the file; the rest goes into fwimage.
			byte[] descriptor = new byte[SCL_SIZE];
			byte[] ownpass = new byte [TCPA_HASH_SIZE];
			int codeSize=0;

			// OpenRead throws if the path no longer exists; callers arrive here only after a
			// File.Exists check or with button1 enabled by one.
			FileStream fsSrc = File.OpenRead(textBox2.Text);
			fsSrc.Read(descriptor, 0, SCL_SIZE);

			// The image file is a 432-byte descriptor, then two 256-byte signatures with the code
			// between them. For a 100,000-byte file, codeSize = 100000 - 432 - 512 = 99,056. A
			// file shorter than 944 bytes makes codeSize negative: it is no image, and nothing is
			// sent to the TPM.
			codeSize =	(int) (fsSrc.Length  - SCL_SIZE - SIGSIZE*2);
			if (codeSize < 0)
			{
				fsSrc.Close();
				MsgBytes = new ASCIIEncoding().GetBytes(resources.GetString("FileTooShort")+NewLine);
				if (!clMode)
					MessageBox.Show(resources.GetString("FileTooShort"),resources.GetString("AppTitle"));
				else
					System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
				return false;
			}

			// fwimage holds the first signature at 0..255, the code from 256 onwards and the last
			// signature in its final 256 bytes; TPMUpgradeFirmware relies on this layout.
			byte[] fwimage = new byte[codeSize+SIGSIZE*2];
			fsSrc.Read(fwimage, 0, codeSize+SIGSIZE*2);
			fsSrc.Close();

			SHA1 sha = new SHA1CryptoServiceProvider();
			// First attempt: SHA-1 of the password as UTF-16LE, so "ab" is hashed as the bytes 61
			// 00 62 00.
			ownpass = sha.ComputeHash((new UnicodeEncoding()).GetBytes(textBox1.Text));

			if (clMode)
			{
				MsgBytes = new ASCIIEncoding().GetBytes(resources.GetString("FWProgress")+NewLine);
				System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);			
			}

			// Each attempt is a complete TPMUpgradeFirmware run, with a new OIAP session and the
			// 10-second pause after the session command.
			result = TPMUpgradeFirmware(ownpass, descriptor, fwimage, codeSize);
			
			// convert the password to be non unicode. for BIOS supporting legacy and Vista
			// try only if the authentiction failed
			if (result == AUTH_FAILURE)
			{
				bool has_null_char = false;
				// ASCII gives one byte per character, so "ab" hashes 61 62; characters outside
				// ASCII become '?'.
				ownpass = sha.ComputeHash((new ASCIIEncoding()).GetBytes(textBox1.Text));
				result = TPMUpgradeFirmware(ownpass, descriptor, fwimage, codeSize);

				// for Vista, try entered password separated by null as UNICODE or ASCII
				if (((Form1.tpmlib.usedDll == DLLName) && result == AUTH_FAILURE))
				{
					// The Unicode form with a trailing null runs only when the text does not
					// already end in '\0'; has_null_char records that this attempt ran.
					if (!textBox1.Text.EndsWith("\0"))
					{
						ownpass = sha.ComputeHash((new UnicodeEncoding()).GetBytes(textBox1.Text+'\0'));

						has_null_char = true;
						result = TPMUpgradeFirmware(ownpass, descriptor, fwimage, codeSize);
					}

					if (Form1.tpmlib.usedDll == DLLName && 
						result == AUTH_FAILURE)
					{
						// The ASCII form with a trailing null runs only after the
						// Unicode-with-null attempt, so "ab" becomes 61 62 00.
						if (has_null_char)
						{
							ownpass = sha.ComputeHash((new ASCIIEncoding()).GetBytes(textBox1.Text+'\0'));
							result = TPMUpgradeFirmware(ownpass, descriptor, fwimage, codeSize);
						}
					}
				}
			}

			// Any result other than 0 and 1 is a TPM or driver code (a driver's may have the high bit
			// set, so be negative here). It is shown as eight hex digits, and the same hex string is
			// used as the resource key for its description.
			if (result > 1 || result < 0)
			{
				if (!clMode)
				{
					// If no description exists for the code, GetString returns null, which
					// concatenates as empty and leaves only the hex code.
					MessageBox.Show(resources.GetString("UpgradeFail")+result.ToString("X8")+NewLine+resources.GetString(result.ToString("X8")),resources.GetString("AppTitle"));
				}
				else
				{
					MsgBytes = new ASCIIEncoding().GetBytes(resources.GetString("UpgradeFail")+result.ToString("X8")+NewLine+resources.GetString(result.ToString("X8")));
					System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);			
				}
				// FailStr makes the next click on button1 exit the program.
				button1.Text = resources.GetString("FailStr");
			}
			else if (result==AUTH_FAILURE)
			{
				if (!clMode)
				{
					MessageBox.Show(resources.GetString("AuthFailure"),resources.GetString("AppTitle"));
				}
				else
				{
					MsgBytes = new ASCIIEncoding().GetBytes(resources.GetString("AuthFailure")+NewLine);
					System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);			
				}
			}
			// if not an error return true
			return (button1.Text == resources.GetString("StartbtnText"));
		}

		/// <summary>
		/// close the dll handle
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose( bool disposing )
		{
			// Closes the driver through tpmlib on every dispose, before the components are freed,
			// whichever library usedDll names.
			tpmlib.TDDL_Close();
			if( disposing )
				if (components != null)
					components.Dispose();		
			base.Dispose( disposing );
		}

		/// <summary>
		/// Add about dialog
		/// </summary>
		/// <param name="m"></param>
		protected override void WndProc(ref Message m)
		{
			// Base handling runs first; then 0x112, the system command message, is checked for the
			// About ID 1234 added in the constructor.
			base.WndProc(ref m);
			if (m.Msg == 0x112)
			{
				if (m.WParam.ToInt32()==1234)
				{
					Form2 spl = new Form2();
					spl.ShowDialog(this);

				}
			}
		}

		#endregion form

		#region form controls
		/// <summary>
		/// Designer layout: button1 starts disabled until textBox2 holds an existing path, and the
		/// password box and its label start hidden until Main shows them for owner-authorized
		/// upgrades.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.label1 = new System.Windows.Forms.Label();
			this.button1 = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.textBox2 = new System.Windows.Forms.TextBox();
			this.button3 = new System.Windows.Forms.Button();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.helpProvider1 = new System.Windows.Forms.HelpProvider();
			this.label3 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// textBox1
			// 
			this.helpProvider1.SetHelpNavigator(this.textBox1, System.Windows.Forms.HelpNavigator.Topic);
			this.helpProvider1.SetHelpString(this.textBox1, "Type owner password");
			this.textBox1.Location = new System.Drawing.Point(168, 128);
			this.textBox1.Name = "textBox1";
			this.textBox1.PasswordChar = '*';
			this.helpProvider1.SetShowHelp(this.textBox1, true);
			this.textBox1.Size = new System.Drawing.Size(144, 26);
			this.textBox1.TabIndex = 1;
			this.textBox1.Text = "";
			this.textBox1.Visible = false;
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(64, 264);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(392, 23);
			this.progressBar1.TabIndex = 5;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(168, 104);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(144, 23);
			this.label1.TabIndex = 0;
			this.label1.Visible = false;
			// 
			// button1
			// 
			this.button1.Enabled = false;
			this.helpProvider1.SetHelpNavigator(this.button1, System.Windows.Forms.HelpNavigator.Topic);
			this.helpProvider1.SetHelpString(this.button1, "Start Firmware Upgrade");
			this.button1.Location = new System.Drawing.Point(224, 312);
			this.button1.Name = "button1";
			this.helpProvider1.SetShowHelp(this.button1, true);
			this.button1.TabIndex = 6;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(168, 168);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(184, 23);
			this.label2.TabIndex = 2;
			// 
			// textBox2
			// 
			this.helpProvider1.SetHelpNavigator(this.textBox2, System.Windows.Forms.HelpNavigator.Topic);
			this.helpProvider1.SetHelpString(this.textBox2, "select firmware upgrade file");
			this.textBox2.Location = new System.Drawing.Point(168, 192);
			this.textBox2.Name = "textBox2";
			this.helpProvider1.SetShowHelp(this.textBox2, true);
			this.textBox2.Size = new System.Drawing.Size(192, 26);
			this.textBox2.TabIndex = 3;
			this.textBox2.Text = "";
			this.textBox2.TextChanged += new System.EventHandler(this.textBox2_TextChanged);
			// 
			// button3
			// 
			this.button3.Location = new System.Drawing.Point(368, 192);
			this.button3.Name = "button3";
			this.button3.Size = new System.Drawing.Size(32, 23);
			this.button3.TabIndex = 4;
			this.button3.Text = "...";
			this.button3.Click += new System.EventHandler(this.button3_Click);
			// 
			// toolTip1
			// 
			this.toolTip1.ShowAlways = true;
			// 
			// helpProvider1.HelpNamespace
			// 
			this.helpProvider1.HelpNamespace = "";
			// 
			// label3
			// 
			this.label3.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.label3.Location = new System.Drawing.Point(144, 56);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(256, 23);
			this.label3.TabIndex = 7;
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(8, 19);
			this.ClientSize = new System.Drawing.Size(538, 351);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.button3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.textBox2);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.textBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.HelpButton = true;
			this.helpProvider1.SetHelpNavigator(this, System.Windows.Forms.HelpNavigator.Topic);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Form1";
			this.helpProvider1.SetShowHelp(this, true);
			this.ResumeLayout(false);

		}
		#endregion form controls

		/// <summary>
		/// main function
		/// </summary>
		/// <param name="args"></param>
		[STAThread]
		static void Main(string[] args)
		{
			// batchSuccess stays false unless an upgrade reached DoneStr; it picks the closing
			// branch for command-line runs.
			bool batchSuccess = false;
			byte[] MsgBytes;
			StringBuilder sysdir = new StringBuilder(256);
			uint dllstat;
			bool getfwver=false;
			bool gettpmver = false;
			bool HelpRequested = false;
			bool createEKRequested = false;

			// The form is created before any driver is chosen, so its constructor makes no TPM
			// calls; the steps below fill its controls and state.
			Form1 myform = new Form1();

			ResourceManager resources = new ResourceManager("fwupgrdtool.fwupgrdtool", Assembly.GetExecutingAssembly());

			//assume all is well
			Environment.ExitCode = 0;
			
			// if there are more than 0 arguments, change to command line mode
			if ( args.Length>0)
			{
				// Any argument switches to command-line mode and allocates a console for the
				// standard-output writes.
				myform.clMode = true;
				AllocConsole();
			}

			// Libraries are probed in a fixed order and the first one present wins, so tbs.dll is
			// used whenever it exists in the system folder.
			GetSystemDirectory(sysdir, 256);

			//find appropriate dll
			if (File.Exists(sysdir + EscapeBS + DLLName))
			{
				Form1.tpmlib.usedDll = DLLName;
			}
			else if (File.Exists(sysdir + EscapeBS + DLLName1))
			{
				Form1.tpmlib.usedDll = DLLName1;
			}
			else if (File.Exists(sysdir + EscapeBS + DLLName2))
			{
				Form1.tpmlib.usedDll = DLLName2;
			}
			//Try to find the TPM-dll in the local app directory as last option
			else if (File.Exists(DLLName3))
			{
				// File.Exists on a bare name resolves against the current directory, not
				// necessarily the program's folder.
				Form1.tpmlib.usedDll = DLLName3;
			}

			// Help needs no driver: help.txt is read from the current directory and copied to the
			// console line by line.
			if (args.Length==1 
				&& (args[0]=="/?" || args[0]=="/h"))
			{
				string line;
				TextReader tr = new StreamReader("help.txt");
				while ( (line=tr.ReadLine())!=null)
				{
					MsgBytes = new ASCIIEncoding().GetBytes(NewLineSpl+line);
					System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
				}
				tr.Close();
				HelpRequested=true;
			}
			else if (Form1.tpmlib.usedDll == NODLL)
			{
				// With no arguments a message box is the only output; with arguments the same text
				// goes to the console.
				if (args.Length==0)
				{
					MessageBox.Show(resources.GetString("MissingDLL")+sysdir+EscapeBS+Form1.tpmlib.usedDll,resources.GetString("AppTitle"));
					Application.Exit();
				}
				else
				{
					MsgBytes = new ASCIIEncoding().GetBytes(NewLine+resources.GetString("MissingDLL")+sysdir+EscapeBS+Form1.tpmlib.usedDll+NewLine);
					System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
				}

			}
			else if ((dllstat = tpmlib.TDDL_Open()) != 0)
			{
				// dllstat holds the open call's status; for tbs.dll its hex code is shown, other
				// libraries get a generic no-driver message.
				if (Form1.tpmlib.usedDll == DLLName)
				{
					if (args.Length==0)
					{
						MessageBox.Show(resources.GetString("TBSSvcError")+dllstat.ToString("X8"),resources.GetString("AppTitle"));
					}
					else
					{
						MsgBytes = new ASCIIEncoding().GetBytes(resources.GetString("TBSSvcError")+dllstat.ToString("X8")+NewLine);
						System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
					}
				}
				else
				{
					if (args.Length==0)
					{
						MessageBox.Show(resources.GetString("NoTPMDriver"),resources.GetString("AppTitle"));
						Application.Exit();
					}
					else
					{
						MsgBytes = new ASCIIEncoding().GetBytes(resources.GetString("NoTPMDriver")+NewLine);
						System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
					}
				}
			}
			else
			{
				// The version read has no result to check; the upgrade info read must return 0
				// before any option is acted on.
				myform.GetCurrentFirmwareVersion();
				if (myform.GetTPMFirmwareUpgradeInfo() == 0)
				{

					// /i and /v only set flags here; the matching version becomes the exit code
					// after this block.
					if (args.Length==1 
						&& (args[0]=="/i" || args[0]=="/I"))
					{
						gettpmver = true;
					}
					else if (args.Length==1 
						&& (args[0]=="/v" || args[0]=="/V"))
					{
						getfwver = true;
					}
					else
					{

						// Owner-authorized upgrade: no arguments opens the form with the password
						// box shown; otherwise the forms accepted are file, file /b, file password
						// and file password /b.
						if ((upgradeInfo[3] & 0x02) == 0x02)
						{
							if (args.Length==0)
							{
								myform.textBox1.Visible = true;
								myform.label1.Visible = true;
								Application.Run(myform);
							}
							// more than 3 parameters?
							else if (args.Length>3)
							{
								// Usage text for more than three arguments; the exit code stays 0.
								MsgBytes = new ASCIIEncoding().GetBytes(resources.GetString("IncorrectUse") 
									+ typeof(Form1).Namespace 
									+ resources.GetString("Usage")+NewLine);
								System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);

								MsgBytes = new ASCIIEncoding().GetBytes(typeof(Form1).Namespace+
									resources.GetString("CommandLineArgs2")+NewLine); 
								System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
							}
							else
							{
								// /b is recognised only as the last of two or three arguments.
								if ((args.Length == 3 && args[2]=="/b") ||
									(args.Length == 2 && args[1]=="/b"))
								{
									myform.batchMode = true;
								}

								// Form3 supplies the password when none is on the command line.
								// The upgrade runs only on OK, and passwordMissing is set whenever
								// textBox1 is still empty afterwards, whether the dialog was
								// cancelled or OK was pressed with nothing typed.
								if (args.Length == 1 || 
									(args.Length == 2 && args[1]=="/b"))
								{
									Form3 pwd = new Form3();
									if (pwd.ShowDialog(myform) == DialogResult.OK)
									{
										myform.textBox1.Text = pwd.GetPassword();
										batchSuccess = myform.doFirmwareUpgrade(args);
										if (batchSuccess == false)
										Environment.ExitCode = 1;
									}

									if (myform.textBox1.Text.Length == 0)
									{
										myform.passwordMissing = true;
									}
								}
								else if (args.Length >1)
								{
									// The second argument is the password; with three arguments
									// the third is either /b or not read.
									myform.textBox1.Text = args[1];	
									batchSuccess = myform.doFirmwareUpgrade(args);
									if (batchSuccess == false)
									Environment.ExitCode = 1;
								}
							}
						}
						else if ((upgradeInfo[3] & 0x04) == 0x04 || ((upgradeInfo[3] & 0x08) == 0x08 && !myform.skipCheckforEKPresence))
						{
							// Bit 0x04, or bit 0x08 when the ROM version check did not skip it,
							// blocks the upgrade: the program only reports and exits with code 3.
							if (args.Length==0)
							{
								MessageBox.Show(resources.GetString("OwnerRequired"),resources.GetString("AppTitle"));
								Application.Exit();
							}
							else
							{
								MsgBytes = new ASCIIEncoding().GetBytes(resources.GetString("OwnerRequired")+NewLine);
								System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
							}
							Environment.ExitCode = 3;
						}
						else
						{
							// No owner needed: no arguments opens the form with the password box
							// hidden, /k with optional /b runs TPM_CreateEKPair, and file with
							// optional /b upgrades.
							if (args.Length==0)
							{
								Application.Run(myform);
							}

							// add a /k option to create TPM_CreateEK
							// only /k should work
							else if(args.Length==1
								&& (args[0]=="/k" || args[0]=="/K"))
							{
								myform.TPM_CreateEKPair();
								createEKRequested = true;
							}
							else if(args.Length==2
								&& (args[0]=="/k" || args[0]=="/K")
								&& (args[1]=="/b"))
							{
								myform.TPM_CreateEKPair();
								createEKRequested = true;
								myform.batchMode = true;
							}
							else if (args.Length > 2)
							{
								// More than two arguments is a usage error on this path, since no
								// password is taken here.
								MsgBytes = new ASCIIEncoding().GetBytes(resources.GetString("IncorrectUse") 
								                                        + typeof(Form1).Namespace 
								                                        + resources.GetString("Usage")+NewLine);
								System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);

								MsgBytes = new ASCIIEncoding().GetBytes(typeof(Form1).Namespace+
								                                        resources.GetString("CommandLineArgs1")+NewLine); 
								System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
							}
							else
							{
								if (args.Length == 2 && 
									args[1]=="/b")
								{
									myform.batchMode = true;
								}

								// args[0] is the image file; a second argument other than /b is
								// not read.
								batchSuccess = myform.doFirmwareUpgrade(args);
								if (batchSuccess == false)
								Environment.ExitCode = 1;
							}
						}
					}
				}
			}
			// Sets the final exit code for command-line runs: 0 success, 1 failed upgrade, 2 no
			// password, 3 owner required, 4 TPM_CreateEKPair failed, or a version number for /i
			// and /v.
			if (args.Length>0)
			{
				// After a successful upgrade, button1_Click sees DoneStr and asks whether to
				// reboot unless /b was given; Main returns without the closing keypress wait.
				if (batchSuccess)
				{
					MsgBytes = new ASCIIEncoding().GetBytes(NewLineSpl);
					System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
					myform.button1_Click(myform, null);
					FreeConsole();
					return;
				}
				else if (gettpmver)
				{
					// ROM version bytes 2 and 3 read big-endian: 0x02 and 0x11 give exit code 529.
					Environment.ExitCode = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(bRomCodeVersion,2));
					MsgBytes = new ASCIIEncoding().GetBytes(NewLineSpl+"ExitCode = "+Environment.ExitCode+NewLineSpl);
					System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
				}
				else if (getfwver)
				{
					// bFWVersion read big-endian: 0x04 and 0x20 give exit code 1056.
					Environment.ExitCode = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(bFWVersion,0));
					MsgBytes = new ASCIIEncoding().GetBytes(NewLineSpl+"ExitCode = "+Environment.ExitCode+NewLineSpl);
					System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
				}
				else if  (myform.passwordMissing)
				{
					Environment.ExitCode = 2;
				}
				// The console waits for a key after exit codes 1 and 2 outside the version
				// queries, after help, and after /k without /b; codes 0, 3 and 4 and the version
				// queries close without waiting.
				if (
					(   !gettpmver && Environment.ExitCode != 3 && 
						!getfwver && Environment.ExitCode != 4 &&
						Environment.ExitCode != 0 ) ||
						(HelpRequested ||
						(createEKRequested && !myform.batchMode) 
					) )
				{
					MsgBytes = new ASCIIEncoding().GetBytes(NewLineSpl+resources.GetString("Prompt")+NewLineSpl);
					System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
					System.Console.OpenStandardInput().ReadByte();
				}
				FreeConsole();
			}
		}

		/// <summary>
		/// Command-line upgrade for an existing image at args[0]. Setting textBox2 enables button1
		/// through textBox2_TextChanged, and the simulated click runs upgradeFromFile on this
		/// thread because clMode is true. Success is read back from the button text, which only
		/// TPMUpgradeFirmware sets to DoneStr.
		/// </summary>
		private bool doFirmwareUpgrade(string [] args)
		{
			if (File.Exists(args[0]))
			{
				this.textBox2.Text = args[0];
				this.clMode = true;
				this.button1_Click(this, null);
				return (this.button1.Text == resources.GetString("DoneStr"));
			}
			else
			{
				// A missing file prints a message and returns false, so Main sets exit code 1.
				byte[] MsgBytes = new ASCIIEncoding().GetBytes(resources.GetString("FileNotFound")+NewLine);
				System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);				
			}
			return false;
		}

		private void button3_Click(object sender, System.EventArgs e)
		{			
			if (openFileDialog1.ShowDialog() == DialogResult.OK)
			{
				textBox2.Text = openFileDialog1.FileName;
			}
		}

		/// <summary>
		/// Keeps the start button enabled only while the path names an existing file; this also
		/// runs for edits made in code.
		/// </summary>
		private void textBox2_TextChanged(object sender, System.EventArgs e)
		{
			button1.Enabled = (File.Exists(textBox2.Text));
		}

		/// <summary>
		/// Sends a fixed prebuilt command and prints the outcome to the console; a non-zero driver
		/// status or TPM return code sets exit code 4 and is returned.
		/// </summary>
		private unsafe int TPM_CreateEKPair()
		{
			byte [] CreateEkPair = new byte[54] {
			0,0xc1, 0,0,0,0x36, 0x00, 0,0, 0x78, 0x89,0x09,0x57, 0xcd , 0xa7,0x2c,0x32,0x9e, 0x21 , 0xea, 
			0xd, 0x69, 0x43, 0x84, 0xc6, 0xbf, 0x83  , 0x33 ,0xf2 ,0xfd, 0, 0, 0, 0x1, 0, 0x3, 0, 0x3, 0, 0, 0, 0xc, 0, 0, 8, 0, 0, 0, 0, 0x2, 0,  0, 0, 0 };
			byte[] MsgBytes;
			byte[] CreateEkResult = new byte[1024];
			// Tells the driver the reply buffer holds 1024 bytes.
			uint EKsize= (uint) CreateEkResult.Length;
			int CreateEKReturnCode;
			ResourceManager resources = new ResourceManager("fwupgrdtool.fwupgrdtool", Assembly.GetExecutingAssembly());

			MsgBytes = new ASCIIEncoding().GetBytes(NewLine+resources.GetString("CreateEKStr")+NewLine);
			System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
			CreateEKReturnCode= tpmlib.TDDL_TransmitData(CreateEkPair, (uint) CreateEkPair.Length, CreateEkResult, &EKsize);
			if ( CreateEKReturnCode == 0 ) 
			{
				// A zero driver status is replaced by the TPM's own big-endian return code at
				// offset 6.
				CreateEKReturnCode = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(CreateEkResult,TCPA_RETURN_OFFSET));
			}
			if (CreateEKReturnCode == 0)
			{
				MsgBytes = new ASCIIEncoding().GetBytes(resources.GetString("CreateEKSuccess")+NewLine);
				System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
			}
			else
			{
				MsgBytes = new ASCIIEncoding().GetBytes(resources.GetString("CreateEKFailed")+NewLine);
				System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
				Environment.ExitCode = 0x04;
			}
			return CreateEKReturnCode;
		}
		/// <summary>
		/// Sends an 11-byte query whose header ends in the FieldUpgrade ordinal and fills the
		/// static upgradeInfo and bRomCodeVersion from the reply. Returns 0 on success, otherwise
		/// the driver status or TPM return code after reporting it.
		/// </summary>
		private unsafe int GetTPMFirmwareUpgradeInfo()
		{
			byte [] upgradeInfoCmd = new byte[] {0, 0xc1, 0, 0, 0,0x0b, 0, 0, 0, 0xaa, 0x01};
			byte[] upgradeInfoResult = new byte[64];
			// In/out size: the reply buffer's 64 bytes going in, the reply length coming back.
			uint resultLen = 64;
			int status;
			int counter; 
			byte[] MsgBytes;
			ResourceManager resources = new ResourceManager("fwupgrdtool.fwupgrdtool", Assembly.GetExecutingAssembly());
			
			status = tpmlib.TDDL_TransmitData(upgradeInfoCmd, 11, upgradeInfoResult, &resultLen);
			if ( status == 0 )
			{
				status = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(upgradeInfoResult,TCPA_RETURN_OFFSET));
			}
			if (status == 0) 
			{
				// Reply data starts with a big-endian 16-bit count at offset 10, and that many
				// bytes from offset 12 become upgradeInfo, so upgradeInfo[i] is reply byte 12 + i.
				counter = IPAddress.NetworkToHostOrder( BitConverter.ToInt16(upgradeInfoResult,TCPA_DATA_OFFSET));
				Array.Copy(upgradeInfoResult,TCPA_DATA_OFFSET+2, upgradeInfo, 0, counter);

				// Reply byte 13 is upgradeInfo[1]; above 1, the ROM code version is the four bytes
				// at offset 36, which is 12 + 24, otherwise it defaults to 1.1.1.8.
				if (upgradeInfoResult[TCPA_DATA_OFFSET+3] > 0x01)
				{
					Array.Copy(upgradeInfoResult,TCPA_DATA_OFFSET+2+24, bRomCodeVersion, 0, 4);

					// Bytes 2 and 3 read big-endian: 0x02 and 0x10 give 528 and keep the check;
					// 0x02 and 0x11 give 529 and set skipCheckforEKPresence.
					if (IPAddress.NetworkToHostOrder( BitConverter.ToInt16(bRomCodeVersion,2))>528)
					{
						skipCheckforEKPresence = true;
					}

				}
				else
				{
					bRomCodeVersion[0] = 1;
					bRomCodeVersion[1] = 1;
					bRomCodeVersion[2] = 1;
					bRomCodeVersion[3] = 8;
				}

				// Each byte is printed in decimal with a dot after it, so the default reads
				// 1.1.1.8. with a trailing dot.
				this.bRomCodeVersionStr = bRomCodeVersion[0].ToString()+dots+
					bRomCodeVersion[1].ToString()+dots+
					bRomCodeVersion[2].ToString()+dots+
					bRomCodeVersion[3].ToString()+dots;
		
				if (clMode)
				{
					MsgBytes = new ASCIIEncoding().GetBytes(NewLineSpl+this.bRomCodeVersionStr+NewLineSpl);
					System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
				}

			}
			else
			{
				// The hex code doubles as the resource key for its description, as in
				// upgradeFromFile.
				string message = resources.GetString("UpgradeInfo")+status.ToString("X8")+NewLine+resources.GetString(status.ToString("X8"));
				MsgBytes = new ASCIIEncoding().GetBytes(message+NewLine);

				if (!clMode)
				{
					MessageBox.Show(message,resources.GetString("AppTitle"));
				}
				else
				{
					System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
				}

			}
			return status;
		}

		/// <summary>
		/// Queries the TPM for version bytes, appends them to label3 as four dotted decimals and
		/// keeps the last two in bFWVersion for /v. On a failed query label3 and bFWVersion stay
		/// unchanged and nothing is printed.
		/// </summary>
		private unsafe void GetCurrentFirmwareVersion()
		{

			byte [] getFWVersion = new byte[] {0, 0xc1, 0, 0, 0,0x12, 0, 0, 0, 101, 0,0,0, 6, 0,0,0,0 };
			byte[] currentFWversion = new byte[64];
			uint resultLen = 64;
			int status; 
			byte[] MsgBytes;

			status = tpmlib.TDDL_TransmitData(getFWVersion, 18, currentFWversion, &resultLen);
			if ( status == 0 ) 
			{
				status = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(currentFWversion,TCPA_RETURN_OFFSET));
			}

			if (status == 0)
			{
				// If reply bytes 14..17 are 1, 1, 0, 0, the query is sent again with byte 13
				// changed from 6 to 26 and the version comes from bytes 16..19 of the new reply;
				// otherwise bytes 14..17 are the version. SCL_OFFSET serves here only as the index
				// 15.
				if (currentFWversion[14] == 1 && 
					currentFWversion[SCL_OFFSET] == 1 && 
					currentFWversion[16] == 0 &&
					currentFWversion[17] == 0)
				{
					getFWVersion[13] = 26;
					// Reset because the first call may have lowered the in/out size to its reply
					// length.
					resultLen = 64;
					status = tpmlib.TDDL_TransmitData(getFWVersion, 18, currentFWversion, &resultLen);
					if ( status == 0 ) 
					{
						status = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(currentFWversion,TCPA_RETURN_OFFSET));
					}
					if (status == 0)
					{
						label3.Text=label3.Text+" "+currentFWversion[16]+dots+currentFWversion[17]+dots+currentFWversion[18]+dots+currentFWversion[19];
						// bFWVersion keeps the last two version bytes in both branches: reply
						// bytes 18..19 here, 16..17 below.
						Array.Copy(currentFWversion,18,bFWVersion,0,2);
					}
				}
				else
				{
					label3.Text=label3.Text+" "+currentFWversion[14]+dots+currentFWversion[15]+dots+currentFWversion[16]+dots+currentFWversion[17];
					Array.Copy(currentFWversion,16,bFWVersion,0,2);
				}

				if (clMode)
				{
					MsgBytes = new ASCIIEncoding().GetBytes(label3.Text+NewLine);
					System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
				}
			}
		}

		/// <summary>
		/// The button text acts as a state: DoneStr leads to the reboot question and exit, FailStr
		/// to exit, and the start text to an upgrade, run on a worker thread in GUI mode or inline
		/// in command-line mode.
		/// </summary>
		private void button1_Click(object sender, System.EventArgs e)
		{
			byte[] MsgBytes;
			DialogResult result_msg = DialogResult.No;
			if (button1.Text == resources.GetString("DoneStr"))
			{
				if (!clMode)
				{
					result_msg = MessageBox.Show(resources.GetString("RebootNow"),resources.GetString("AppTitle"),MessageBoxButtons.YesNo);
				}
				else if(!batchMode)
				{
					// Console mode reads one byte from standard input and only y or Y counts as
					// yes; in batch mode nothing is asked and result_msg stays No.
					MsgBytes = new ASCIIEncoding().GetBytes(resources.GetString("RebootNowCmdLine")+NewLine);
					System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
					System.Console.OpenStandardOutput().Flush();
					int choice = System.Console.OpenStandardInput().ReadByte();
					if (choice == 'y' || choice == 'Y')
					{
						result_msg = DialogResult.Yes;
					}
				}

				if (result_msg == DialogResult.Yes)
				{
					// Shut down this computer
					if (TokenAdjuster.SetPrivilege("SeShutdownPrivilege", true))
					{
						// The shutdown privilege is enabled on the process token first; the WMI
						// call then invokes Shutdown on each Win32_OperatingSystem instance
						// returned.
						ManagementScope scope = null;
						ConnectionOptions conn = null;
						ObjectQuery query = null;
						conn = new ConnectionOptions();
						conn.Impersonation = ImpersonationLevel.Impersonate;
						conn.EnablePrivileges = true;
						// Impersonation with EnablePrivileges lets the WMI call use the privilege
						// just enabled on the token.
						scope = new ManagementScope(@"\ROOT\CIMV2", conn);
						scope.Connect();
						query = new ObjectQuery(@"SELECT * FROM Win32_OperatingSystem");
						ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
						ManagementObjectCollection info = searcher.Get();
						foreach (ManagementObject os in info)
						{
							os.InvokeMethod("Shutdown", null, null);
						}
					}
					else
					{
						MessageBox.Show(resources.GetString("NoPrivilege"));
					}
				}
				// A batch run is unattended: nothing may wait for an answer.
				else if (!batchMode)
				{
					MessageBox.Show("Shutdown option not chosen. will not shutdown");
				}

				// The program exits whether or not a shutdown was requested.
				Application.Exit();
			}
			else if (button1.Text == resources.GetString("FailStr"))
			{
				Application.Exit();
			}
			else if (!clMode)
			{
				// In GUI mode updater1, whose Update event is wired to upgradeFromFile, runs on a
				// new thread, so this handler returns at once.
				Thread startThread = new Thread(new ThreadStart(updater1.updaterThread));
				startThread.Start();

			}
			else
			{
				// Command-line runs call upgradeFromFile on this thread, so doFirmwareUpgrade can
				// read the button text as soon as it returns.
				upgradeFromFile(0);
			}
		}

		/// <summary>
		/// Runs one complete upgrade: a FieldUpgrade session command, authorized when
		/// upgradeInfo[3] has bit 0x02, a start command with the descriptor and first signature,
		/// update commands with 256-byte code chunks, and a final command with the rest of the code
		/// and the last signature. ownpass is the 20-byte HMAC key. Returns 0 on success,
		/// AUTH_FAILURE on a response HMAC mismatch, or the first failing driver status or TPM
		/// return code.
		/// </summary>
		private unsafe int TPMUpgradeFirmware(byte[] ownpass, byte[] desc, byte[] data, int codeSize)
		{
			// buffers for authorization
			uint authHandle;
			byte[] nonceOdd = new byte[TCPA_NONCE_SIZE];
			byte[] hmac = new byte[TCPA_HASH_SIZE];
			byte[] nonceEven = new byte[TCPA_NONCE_SIZE];
			byte[] outParamDigest = new byte[TCPA_HASH_SIZE];
			byte[] outParamDigestInput = new byte[8];
			byte[] Cmdbuffer = new byte[5];
			// 61 bytes: digest at 0..19, even nonce at 20..39, odd nonce at 40..59, continue flag
			// at 60.
			byte[] authInData = new byte[TCPA_HASH_SIZE+TCPA_NONCE_SIZE*2+1];
			byte[] inParamDigest = new byte[TCPA_HASH_SIZE];

			// internal vars
			byte[] MsgBytes;
			int ret = 0;

			byte[] upgradeStartResult = new byte[256];
			byte[] upgradeUpdateResult = new byte[256];
			ushort maxChunk = MAXCHUNK_DEFAULT;
			uint cmdLen;
			uint CmdResultSize = 256;

			// for offsets
			int codeOffset=SIGSIZE;
			int responseSize;

			byte[] fieldUpgradeCmd = new byte[256];
			byte[] CmdResult = new byte[64];

			CmdResultSize = 64;
			// The plain session command is 11 bytes: total size 11 in byte 5, the ordinal at byte
			// 9 and subcommand 5 at offset 10.
			cmdLen = 11;

			fieldUpgradeCmd[1]  = 0xc1;
			fieldUpgradeCmd[5] = 11;
			fieldUpgradeCmd[9] = TPM_ORD_FieldUpgrade;
			fieldUpgradeCmd[TCPA_DATA_OFFSET] = 5;

			if ((upgradeInfo[3] & 0x02) == 0x02)
			{
				// nonceOdd is random. The same buffer is reused for both the outgoing and the
				// response HMAC, so it must not change in between.
				RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
				rng.GetBytes(nonceOdd);

				// OIAP yields a fresh handle and the TPM's even nonce; on failure its code is
				// returned and nothing else is sent.
				ret = TPM_OIAP(&authHandle, nonceEven);
				if (ret != 0)
				{
					return ret;
				}
				else
				{
					// create inParamDigest
					// The inParamDigest input is 5 bytes: the ordinal as a big-endian 32-bit value
					// followed by the subcommand byte copied from fieldUpgradeCmd[10].
					Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int) TPM_ORD_FieldUpgrade)),
						0, Cmdbuffer, 0,4);
					Cmdbuffer[4] = fieldUpgradeCmd[TCPA_DATA_OFFSET];
					SHA1 sha = new SHA1CryptoServiceProvider();
					inParamDigest = sha.ComputeHash(Cmdbuffer);
					
					//Create authorization HMAC
					authInData[60] = 0x00;
					// HMAC input: inParamDigest, nonceEven, nonceOdd and a zero continue flag at
					// byte 60, matching the flag byte written into the command below.
					Array.Copy(inParamDigest,0,authInData,0,TCPA_HASH_SIZE);
					Array.Copy(nonceEven, 0, authInData, TCPA_HASH_SIZE, TCPA_HASH_SIZE);
					Array.Copy(nonceOdd,0,authInData,TCPA_HASH_SIZE*2,TCPA_HASH_SIZE);

					HMACSHA1 hmacsha = new HMACSHA1(ownpass);
					hmac = hmacsha.ComputeHash(authInData);

					// Authorization fields follow the 11 command bytes: handle at 11..14, nonceOdd
					// 15..34, flag 35, HMAC 36..55, so cmdLen ends at 11 + 4 + 20 + 1 + 20 = 56.
					Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int) authHandle)),0,fieldUpgradeCmd,cmdLen,4);	// the auth handle
					cmdLen += 4;

					Array.Copy(nonceOdd,0,fieldUpgradeCmd,cmdLen,TCPA_NONCE_SIZE);		// nonceOdd
					cmdLen += TCPA_NONCE_SIZE;

					fieldUpgradeCmd[cmdLen] = 0x00;					// continue authsession boolean
					cmdLen++;

					Array.Copy(hmac,0,fieldUpgradeCmd,cmdLen,TCPA_HASH_SIZE);		// the HMAC	
					cmdLen += TCPA_HASH_SIZE;

					// The header size field is rewritten to 56, and byte 1 changes from 0xc1 to
					// 0xc2 for the authorized form.
					Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int) cmdLen)),0,fieldUpgradeCmd,2,4);
					fieldUpgradeCmd[1] = 0xc2;
					
				}
			}

			ret = tpmlib.TDDL_TransmitData(fieldUpgradeCmd, cmdLen, CmdResult, &CmdResultSize);
			if ( ret == 0 ) 
			{
				ret = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(CmdResult,TCPA_RETURN_OFFSET));
			}

			// A successful session command is followed by a fixed 10-second pause before the reply
			// is checked and the start command is sent.
			if (ret == 0)
			{
				// wait ....
				System.Threading.Thread.Sleep(10000);

				if ((upgradeInfo[3] & 0x02) == 0x02)
				{
					// The response's total size is at offset 2. The response HMAC is the last 20
					// bytes, the continue flag is the byte before it, and nonceEven is the 20 bytes
					// before that. For a 51-byte reply: HMAC at 31..50, flag at 30, nonce at 10..29.
					responseSize = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(CmdResult,2));
					// The return code is copied in the byte order it arrived in, so the digest
					// covers reply bytes 6..9 followed by the ordinal as big-endian 0, 0, 0, 0xaa.
					Array.Copy(BitConverter.GetBytes(BitConverter.ToInt32(CmdResult,TCPA_RETURN_OFFSET)),0,outParamDigestInput,0,4);
					Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int) TPM_ORD_FieldUpgrade)),0,outParamDigestInput,4,4);
					SHA1 sha = new SHA1CryptoServiceProvider();
					outParamDigest = sha.ComputeHash(outParamDigestInput);

					// authInData is rebuilt for the reply: the reply's continue flag, its digest,
					// the reply's nonceEven and the unchanged nonceOdd.
					authInData[60] = CmdResult[responseSize-TCPA_HASH_SIZE-1];

					Array.Copy(outParamDigest,0,authInData,0,TCPA_HASH_SIZE);
					Array.Copy(CmdResult,responseSize-TCPA_HASH_SIZE*2-1,authInData, TCPA_HASH_SIZE,TCPA_HASH_SIZE);
					Array.Copy(nonceOdd,0,authInData,TCPA_HASH_SIZE*2,TCPA_HASH_SIZE);

					HMACSHA1 hmacsha = new HMACSHA1(ownpass);
					hmac = hmacsha.ComputeHash(authInData);
					
					// A single mismatching byte rejects the response and returns AUTH_FAILURE. The
					// password retries in upgradeFromFile depend on this value.
					for (int index =0; index<hmac.Length; index++)
					{
						if (hmac[index]!= CmdResult[responseSize-TCPA_HASH_SIZE+index])
						{
							if (!clMode)
							{
								MessageBox.Show(resources.GetString("AuthFailure"),resources.GetString("AppTitle"));
							}
							else
							{
								MsgBytes = new ASCIIEncoding().GetBytes(resources.GetString("AuthFailure")+NewLine);
								System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);			
							}
							ret = AUTH_FAILURE;
							return ret;
						}
					}
				}
			}
			else
			{
				return ret;
			}

			CmdResultSize = 256;
			// Start command: descriptor at 15..446, first signature at 447..702, total size 703 at
			// offset 2, descriptor length 432 at 11..14 and subcommand 2 at 10.
			Array.Copy(desc, 0, upgradeStartCmd, SCL_OFFSET, SCL_SIZE);
			Array.Copy(data, 0, upgradeStartCmd, SCL_OFFSET+SCL_SIZE, SIGSIZE); 
			Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(SCL_OFFSET+SCL_SIZE+SIGSIZE)),0,upgradeStartCmd,2,4);
			Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(SCL_SIZE)),0,upgradeStartCmd,(TCPA_DATA_OFFSET+1),4);
			upgradeStartCmd[1] = 0xc1;
			upgradeStartCmd[TCPA_DATA_OFFSET-1] =  TPM_ORD_FieldUpgrade;
			upgradeStartCmd[TCPA_DATA_OFFSET] =  2;
			cmdLen = SCL_OFFSET+SCL_SIZE+SIGSIZE;
			
			//initial FW update packet
			upgradeStartResult[9]=0x1f;

			ret = tpmlib.TDDL_TransmitData(upgradeStartCmd, cmdLen, upgradeStartResult, &CmdResultSize);
			if ( ret == 0 ) 
			{
				ret = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(upgradeStartResult,TCPA_RETURN_OFFSET));
			}

			// A return of 10 is accepted like 0 for the start command and in the chunk loop; the
			// final command accepts only 0.
			if (ret == 0 || ret == 10)
			{
				upgradeUpdateCmd[1] = 0xc1;
				
				// Header size and chunk length start as 271 and 256 for a multi-chunk image, or 15
				// + codeSize and codeSize when all the code fits in the final command, which
				// writes its own values later.
				if (codeSize>maxChunk)
				{
					Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(15+maxChunk)),0,upgradeUpdateCmd,2,4);
					Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int) maxChunk)),0,upgradeUpdateCmd,(TCPA_DATA_OFFSET+1),4);
				}
				else
				{
					Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(15+codeSize)),0,upgradeUpdateCmd,2,4);
					Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(codeSize)),0,upgradeUpdateCmd,(TCPA_DATA_OFFSET+1),4);
				}
				upgradeUpdateCmd[TCPA_DATA_OFFSET-1] =  TPM_ORD_FieldUpgrade;
				upgradeUpdateCmd[TCPA_DATA_OFFSET] =  3;

				// The maximum is the code byte count; the bar advances by 256 per accepted chunk.
				progressBar1.Maximum = codeSize;

				// The window close command stays greyed while chunks are in flight. It is
				// re-enabled once the final command returns, or a chunk fails.
				ToggleCloseButton(this,0);
				button1.Enabled = false;
				Cursor.Current = Cursors.WaitCursor;

				// Chunks go out while more than 256 bytes remain, so the final command carries 1
				// to 256 code bytes, or none for an empty code section. For 99,056 bytes: 386
				// chunks, leaving 240; for exactly 512: one chunk, leaving 256.
				while (codeSize >maxChunk)
				{
					Array.Copy(data, codeOffset, upgradeUpdateCmd, SCL_OFFSET, maxChunk);
					upgradeUpdateResult[9]=0x1f;
					ret = tpmlib.TDDL_TransmitData(upgradeUpdateCmd, (uint) (maxChunk+15), upgradeUpdateResult, &CmdResultSize);
					if (ret == 0)
					{
						ret = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(upgradeUpdateResult,TCPA_RETURN_OFFSET));
					}
					if (ret == 0 || ret == 10)
					{
						codeOffset +=  maxChunk;
						codeSize -= maxChunk;
						if (!clMode)
						{
							progressBar1.Increment(maxChunk);
						}
						else
						{
							System.Console.OpenStandardOutput().WriteByte(dot);
						}
					}
					else
					{
						// A failed chunk re-enables the close command and the button, restores the
						// cursor and returns the code without changing the button text;
						// upgradeFromFile then reports it.
						ToggleCloseButton(this,1);
						button1.Enabled = true;
						Cursor.Current = Cursors.Default;
						return ret;
					}
				}

				if (clMode)
				{
					// In command-line mode a line feed ends the row of progress dots.
					System.Console.OpenStandardOutput().WriteByte(nLine);
				}
				// Final command: subcommand 4, header size codeSize + 15 + 256, the remaining code
				// at 15 and the last signature right after it. With 240 bytes left: size 511, code
				// at 15..254 and the signature at 255..510, copied from data[99,312] onwards.
				Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(codeSize+15+SIGSIZE)),0,upgradeUpdateCmd,2,4);
				upgradeUpdateCmd[TCPA_DATA_OFFSET] =  4;

				Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(codeSize)),0,upgradeUpdateCmd,(TCPA_DATA_OFFSET+1),4);
				Array.Copy(data, codeOffset+codeSize, upgradeUpdateCmd, codeSize+15, SIGSIZE);

				if (codeSize>0)
				{
					Array.Copy(data, codeOffset, upgradeUpdateCmd, SCL_OFFSET, codeSize);
				}

				upgradeUpdateResult[9]=0x1f;
				ret = tpmlib.TDDL_TransmitData(upgradeUpdateCmd, (uint) (codeSize+SIGSIZE+15), upgradeUpdateResult, &CmdResultSize);
				if (ret == 0)
				{
					ret = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(upgradeUpdateResult,TCPA_RETURN_OFFSET));
				}

				ToggleCloseButton(this,1);
				button1.Enabled = true;

				// The button text is what records the outcome. button1_Click, doFirmwareUpgrade
				// and upgradeFromFile all compare against it.
				if (ret == 0)
				{
					button1.Text = resources.GetString("DoneStr");
					if (clMode)
					{
						MsgBytes = new ASCIIEncoding().GetBytes(resources.GetString("FWSuccess")+NewLine);
						System.Console.OpenStandardOutput().Write(MsgBytes, 0, MsgBytes.Length);
					}
				}
				else
				{
					button1.Text = resources.GetString("FailStr");
				}

				Cursor.Current = Cursors.Default;
			}			
			return ret;
		}

		/// <summary>
		/// Opens an authorization session with a fixed 10-byte command. On success the reply holds
		/// the handle as big-endian 32 bits at offset 10 and the 20-byte even nonce at offset 14,
		/// written to *authHandle and nonce; otherwise the status is returned and both stay
		/// untouched.
		/// </summary>
		private unsafe int TPM_OIAP(uint * authHandle, byte[] nonce)
		{
			byte[] OIAP_CMD = {0, 0xc1, 0, 0, 0, 0xa, 0, 0, 0, 0xa};
			byte[] OIAP_RESULT =  new byte[64];
			uint OIAPResultSize = 64;
			int ret = tpmlib.TDDL_TransmitData(OIAP_CMD, 10, OIAP_RESULT, &OIAPResultSize);
			if ( ret == 0 ) 
			{
				ret = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(OIAP_RESULT,TCPA_RETURN_OFFSET));
			}
			if ( ret != 0 ) 
			{
				return ret;
			}

			*authHandle = (uint) IPAddress.NetworkToHostOrder(BitConverter.ToInt32(OIAP_RESULT,TCPA_DATA_OFFSET));
			Array.Copy(OIAP_RESULT, 0xe, nonce, 0 , TCPA_NONCE_SIZE);
			return ret;
		}

		/// <summary>
		/// Sends a fixed command from TERMINATE_CMD, using the same array as the reply buffer, and
		/// returns the driver status or the return code read back from that array.
		/// </summary>
		private unsafe int TPM_Terminate_Handle(uint authHandle)
		{
			byte[] TERMINATE_CMD = {0x00, 0xc1, 0x00, 0x00, 0x00, 0x0e, 0x00, 0x00, 0x00, 0x96, 0x00, 0x00, 0x00, 0x00 };
			uint TERMINATE_CMD_SIZE = (uint) TERMINATE_CMD.Length;
			int ret = tpmlib.TDDL_TransmitData(TERMINATE_CMD, 10, TERMINATE_CMD, &TERMINATE_CMD_SIZE);
			if ( ret == 0 ) 
			{
				ret = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(TERMINATE_CMD,TCPA_RETURN_OFFSET));
			}

			return ret;
		}

		/// <summary>
		/// disable/ enable close button on windows form
		/// </summary>
		/// <param name="form"></param>
		/// <param name="toggle"></param>
		private void ToggleCloseButton(System.Windows.Forms.Form form, int toggle)
		{
			// 1 re-enables the system menu's close command; any other value greys it.
			if (toggle == 1)
			{
				EnableMenuItem(GetSystemMenu(form.Handle,false),SC_CLOSE,MF_ENABLED);
			}
			else
			{
				EnableMenuItem(GetSystemMenu(form.Handle,false),SC_CLOSE,MF_GRAYED);
			}
		}

		// This class allows for management of the TBS capability from C#
		// the lib class handles this more gracefully for managed code
		public class tpmlib
		{
			public tpmlib()
			{		
			}
			/// <summary>
			/// choose to use one of the below 3 supported dlls
			/// </summary>
			public static string usedDll
			{
				get
				{
					return lusedDLL;
				}
				set
				{
					lusedDLL = value;
				}
			}
			/// <summary>
			/// Set once by Main before TDDL_Open; each dispatch below compares against it, and the
			/// default NODLL matches none of the libraries.
			/// </summary>
			private static string lusedDLL = NODLL;
			/// <summary>
			/// TBS context from Tbsi_Context_Create, passed to each submit and to the close call;
			/// it stays zero for the other libraries.
			/// </summary>
			private static IntPtr lContext = IntPtr.Zero;

			//------------------- imports ------------------
			/// <summary>
			/// functions from TBS based dlls
			/// </summary>
			/// <param name="Context"></param>
			/// <param name="locality"></param>
			/// <param name="priority"></param>
			/// <param name="input"></param>
			/// <param name="inlen"></param>
			/// <param name="output"></param>
			/// <param name="outLen"></param>
			/// <returns></returns>
			[DllImport(DLLName,
				 EntryPoint="Tbsip_Submit_Command",
				 CharSet=CharSet.Ansi, ExactSpelling=true,
				 SetLastError=false, PreserveSig=true,
				 CallingConvention=CallingConvention.StdCall)]
			public static extern unsafe int Tbsip_Submit_Command( IntPtr Context, uint locality, uint priority,
				[MarshalAs(UnmanagedType.LPArray)] byte[] input, uint inlen,
				[MarshalAs(UnmanagedType.LPArray)] byte[] output, uint* outLen);

			/// <summary>
			/// functions from TBS based dlls
			/// </summary>
			/// <param name="lParams"></param>
			/// <param name="context"></param>
			/// <returns></returns>
			[DllImport(DLLName,
				 EntryPoint="Tbsi_Context_Create",
				 CharSet=CharSet.Ansi, ExactSpelling=true,
				 SetLastError=false, PreserveSig=true,
				 CallingConvention=CallingConvention.StdCall)]
			public static extern unsafe uint Tbsi_Context_Create( uint *lParams,
				ref IntPtr context);

			/// <summary>
			/// functions from TBS based dlls
			/// </summary>
			/// <param name="context"></param>
			/// <returns></returns>
			[DllImport(DLLName,
				 EntryPoint="Tbsip_Context_Close",
				 CharSet=CharSet.Ansi, ExactSpelling=true,
				 SetLastError=false, PreserveSig=true,
				 CallingConvention=CallingConvention.StdCall)]
			public static extern uint Tbsip_Context_Close( IntPtr context);


			/// opens appropriate TPM dll
			public static unsafe uint TDDL_Open()
			{
				// For tbs.dll the context is created with a parameter word holding 1; the other
				// libraries open themselves. Returns 1 when usedDll names no known library.
				uint lParams = 1;
				if (usedDll == DLLName)
				{
					return Tbsi_Context_Create(&lParams,ref lContext);             
				}
				else if (usedDll == DLLName1)
				{
					return tpmlib1.TDDL_Open();
				}
				else if (usedDll == DLLName2)
				{
					return tpmlib2.TDDL_Open();
				}
				else if (usedDll == DLLName3)
				{
					return tpmlib3.TDDL_Open();
				}
				return 1;
			}

			/// <summary>
			/// closes appropriate TPM dll
			/// </summary>
			/// <returns></returns>
			public static uint TDDL_Close()
			{
				if (usedDll == DLLName)
				{
					return Tbsip_Context_Close(lContext);             
				}
				else if (usedDll == DLLName1)
				{
					return tpmlib1.TDDL_Close();
				}
				else if (usedDll == DLLName2)
				{
					return tpmlib2.TDDL_Close();
				}
				else if (usedDll == DLLName3)
				{
					return tpmlib3.TDDL_Close();
				}

				return 1;
			}

			/// <summary>
			/// sends tpm commands
			/// </summary>
			/// <param name="input"></param>
			/// <param name="inlen"></param>
			/// <param name="output"></param>
			/// <param name="outLen"></param>
			/// <returns></returns>
			public static unsafe int TDDL_TransmitData(byte [] input, uint inlen, byte[] output, uint* outLen)
			{
				// outLen is in/out, so callers set it to their reply buffer size before each call.
				// TBS commands go at locality 0 with priority 200. If usedDll matches no library,
				// nothing is sent and 0 is returned.
				int ret = 0;
				ResourceManager resources = new ResourceManager("fwupgrdtool.fwupgrdtool", Assembly.GetExecutingAssembly());
				// if Vista TBS, use submit
				if (usedDll == DLLName)
				{
					ret = Tbsip_Submit_Command(lContext, 0, 200, input, inlen, output, outLen);             
				}
				// use the built in TPM LIBs
				else if (usedDll == DLLName1)
				{
					ret = tpmlib1.TDDL_TransmitData(input,inlen,output,outLen);
				}
				else if (usedDll == DLLName2)
				{
					ret =  tpmlib2.TDDL_TransmitData(input,inlen,output,outLen);
				}
				else if (usedDll == DLLName3)
				{
					ret = tpmlib3.TDDL_TransmitData(input,inlen,output,outLen);
				}

				// Only TBS submit errors raise a message box here, in GUI and console mode alike,
				// in addition to the caller's own report.
				if (ret !=0 && usedDll == DLLName)
				{
					MessageBox.Show(resources.GetString("TBSSubmitError")+ret.ToString("X8"), "Firmware Upgrade Tool");
				}
				return ret;
			}
		}

		// defines the TPM LIB driver prototypes
		public class tpmlib1
		{
			/// <summary>
			/// Bindings for tpmddl.dll; the three wrapper classes differ only in the library they
			/// name.
			/// </summary>
			[DllImport(DLLName1,
				 EntryPoint="TDDL_TransmitData",
				 CharSet=CharSet.Ansi, ExactSpelling=true,
				 SetLastError=false, PreserveSig=true,
				 CallingConvention=CallingConvention.StdCall)]
			public static extern unsafe 

				int TDDL_TransmitData
				(
				[MarshalAs(UnmanagedType.LPArray)] byte[] input, uint inlen,
				[MarshalAs(UnmanagedType.LPArray)] byte[] output, uint* outLen);

			[DllImport(DLLName1,
				 EntryPoint="TDDL_Open",
				 CharSet=CharSet.Ansi, ExactSpelling=true,
				 SetLastError=false, PreserveSig=true,
				 CallingConvention=CallingConvention.StdCall)]
			public static extern  
				uint TDDL_Open();

			[DllImport(DLLName1,
				 EntryPoint="TDDL_Close",
				 CharSet=CharSet.Ansi, ExactSpelling=true,
				 SetLastError=false, PreserveSig=true,
				 CallingConvention=CallingConvention.StdCall)]
			public static extern  
				uint TDDL_Close();
		}

		// defines the TPM LIB driver prototypes
		public class tpmlib2
		{
			/// <summary>
			/// Bindings for ifxtpm.dll, used when usedDll is DLLName2.
			/// </summary>
			[DllImport(DLLName2,
				 EntryPoint="TDDL_TransmitData",
				 CharSet=CharSet.Ansi, ExactSpelling=true,
				 SetLastError=false, PreserveSig=true,
				 CallingConvention=CallingConvention.StdCall)]
			public static extern unsafe int TDDL_TransmitData
				(
				[MarshalAs(UnmanagedType.LPArray)] byte[] input, uint inlen,
				[MarshalAs(UnmanagedType.LPArray)] byte[] output, uint* outLen);

			[DllImport(DLLName2,
				 EntryPoint="TDDL_Open",
				 CharSet=CharSet.Ansi, ExactSpelling=true,
				 SetLastError=false, PreserveSig=true,
				 CallingConvention=CallingConvention.StdCall)]
			public static extern uint TDDL_Open();

			[DllImport(DLLName2,
				 EntryPoint="TDDL_Close",
				 CharSet=CharSet.Ansi, ExactSpelling=true,
				 SetLastError=false, PreserveSig=true,
				 CallingConvention=CallingConvention.StdCall)]
			public static extern uint TDDL_Close();
		}

		// defines the TPM LIB driver prototypes
		public class tpmlib3
		{
			/// <summary>
			/// Bindings for tpm.dll, loaded by bare name when usedDll is DLLName3.
			/// </summary>
			[DllImport(DLLName3,
				 EntryPoint="TDDL_TransmitData",
				 CharSet=CharSet.Ansi, ExactSpelling=true,
				 SetLastError=false, PreserveSig=true,
				 CallingConvention=CallingConvention.StdCall)]
			public static extern unsafe int TDDL_TransmitData
				(
				[MarshalAs(UnmanagedType.LPArray)] byte[] input, uint inlen,
				[MarshalAs(UnmanagedType.LPArray)] byte[] output, uint* outLen);

			[DllImport(DLLName3,
				 EntryPoint="TDDL_Open",
				 CharSet=CharSet.Ansi, ExactSpelling=true,
				 SetLastError=false, PreserveSig=true,
				 CallingConvention=CallingConvention.StdCall)]
			public static extern uint TDDL_Open();

			[DllImport(DLLName3,
				 EntryPoint="TDDL_Close",
				 CharSet=CharSet.Ansi, ExactSpelling=true,
				 SetLastError=false, PreserveSig=true,
				 CallingConvention=CallingConvention.StdCall)]
			public static extern uint TDDL_Close();
		}

		#region "Enable/Disable shutdown functions"
		/// <summary>
		/// This class manipulates access rights to shut down the system
		/// </summary>
		public class TokenAdjuster
		{
			/// <summary>
			/// Packed as four ints: PrivilegeCount, then Privileges[0] the LUID's LowPart, [1] its
			/// HighPart and [2] the attributes, the native layout with one privilege entry.
			/// </summary>
			[StructLayout (LayoutKind.Sequential, Pack = 1)]
			internal struct TOKEN_PRIVILEGES
			{
				internal int PrivilegeCount;
				[MarshalAs(UnmanagedType.ByValArray, SizeConst=3)]
				internal int [] Privileges;
			}

			[StructLayout(LayoutKind.Sequential,CharSet = CharSet.Unicode)]
			private struct _PRIVILEGE_SET
			{
				private int PrivilegeCount;
				private int Control;
				[MarshalAs (UnmanagedType.ByValArray, SizeConst=1)]
				private LUID_AND_ATTRIBUTES [] Privileges;
			}

			[StructLayout(LayoutKind.Sequential, Pack = 4)]
			private struct LUID_AND_ATTRIBUTES
			{
				private LUID Luid;
				private int Attributes;
			}

			internal struct LUID
			{
				internal int LowPart;
				internal int HighPart;
			}
			private const int SE_PRIVILEGE_ENABLED = 2;
			private const int TOKEN_ADJUST_PRIVILEGES = 32;
			private const int TOKEN_QUERY = 8;
			private const int TOKEN_ALL_ACCESS = 0x1f01ff;
			private const int PROCESS_QUERY_INFORMATION = 1024;

			[DllImport("advapi32",SetLastError=true)]
			private static extern int OpenProcessToken(IntPtr ProcessHandle,int DesiredAccess, ref IntPtr TokenHandle);

			[DllImport("kernel32",SetLastError=true)]
			private static extern bool CloseHandle(IntPtr handle);

			[DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Auto)]
			private static extern int AdjustTokenPrivileges(IntPtr TokenHandle, 
				int DisableAllPrivileges,IntPtr NewState,int BufferLength,IntPtr PreviousState, ref int ReturnLength);

			[DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Auto)]
			private static extern bool LookupPrivilegeValue(string lpSystemName, string lpName,ref LUID lpLuid);

			/// <summary>
			/// Enables the named privilege on this process's token: looks up its LUID, opens the
			/// token for adjust and query, marshals tp into a 256-byte unmanaged block and calls
			/// AdjustTokenPrivileges. Returns true only when that call succeeds and the last Win32
			/// error is 0, since the call can report success without assigning the privilege.
			/// </summary>
			public static bool SetPrivilege(string lpszPrivilege, bool bEnablePrivilege)
			{
				bool retVal;
				int Buflen =0;
				IntPtr hproc = IntPtr.Zero;
				TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES();
				tp.Privileges = new int[3];
				TOKEN_PRIVILEGES tpPrevious = new TOKEN_PRIVILEGES();
				tpPrevious.Privileges = new int[3];

				LUID luid = new LUID();
				retVal = false;
				tp.PrivilegeCount = 1;

				if ( bEnablePrivilege ) 
				{
					tp.Privileges[2] = SE_PRIVILEGE_ENABLED;
				}
				else
				{
					tp.Privileges[2] = 0;
				}

				if(LookupPrivilegeValue(null, lpszPrivilege, ref luid))
				{
					Process proc = Process.GetCurrentProcess();
					if(proc.Handle != IntPtr.Zero)
					{
						if(OpenProcessToken(proc.Handle,TOKEN_ADJUST_PRIVILEGES|TOKEN_QUERY,ref hproc)!=0)
						{
							tp.PrivilegeCount = 1;
							tp.Privileges[2] = SE_PRIVILEGE_ENABLED;
							tp.Privileges[1] = luid.HighPart;
							tp.Privileges[0] = luid.LowPart;

							const int bufLength = 256;
							IntPtr tu = Marshal.AllocHGlobal( bufLength );
							Marshal.StructureToPtr(tp, tu, true);
							if(AdjustTokenPrivileges(hproc,0, tu, bufLength, IntPtr.Zero, ref Buflen)!=0)
							{
								if(Marshal.GetLastWin32Error()==0)
								{
									retVal=true; // Token changed
								}
							}
							TOKEN_PRIVILEGES tokenp = (TOKEN_PRIVILEGES)Marshal.PtrToStructure(tu, typeof(TOKEN_PRIVILEGES));
							Marshal.FreeHGlobal(tu);
						}
					}
				}
				// The token handle is closed on each path that opened it, before the result is
				// returned.
				if(hproc != IntPtr.Zero)
				{
					CloseHandle(hproc);
				}
				return retVal;			
			}
		}
		#endregion
	}
}
