/*
 * Runs fwupgrdtool's Main with no arguments in this process through Ui, with the working folder
 * set to the test output folder that holds the TPM library. The constructor clears the TPM
 * settings and resets the Form1 statics left by an earlier Main, so each test starts as a new
 * process would. Tests queue their steps: Shown waits for Form1, Start enters an image path and
 * clicks button1, and Press waits for an outcome on button1 and clicks it. Run then executes Main
 * until it returns, and the values and message boxes gathered along the way are asserted.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using fwupgrdtool;
using Xunit;

namespace tests
{
	/// <summary>
	/// fwupgrdtool's window, started by its Main with no arguments, on the TPM stand-in (tpm.dll in
	/// the working folder) and the Windows API stand-ins.
	/// </summary>
	public class FwWindowTests : IDisposable
	{
		/// <summary>The TPM stand-in's settings, each cleared before a test.</summary>
		public static readonly string[] Settings = { "TPM_OWNER", "TPM_FLAGS", "TPM_FW", "TPM_ROM", "TPM_EK" };
		/// <summary>
		/// The working folder Main loads its library from; Dispose restores it because one test
		/// changes it.
		/// </summary>
		readonly string folder = AppDomain.CurrentDomain.BaseDirectory;
		readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		readonly Ui ui = new Ui();
		Form1 form;

		public FwWindowTests()
		{
			Directory.CreateDirectory(temp);
			Environment.CurrentDirectory = folder;
			foreach (string name in Settings)
				Environment.SetEnvironmentVariable(name, null);
			// Main runs once a process: what it leaves in the statics is cleared as a new process has it.
			Form1.tpmlib.usedDll = Form1.NODLL;
			// upgradeInfo is private, so it is reached by reflection, and its first 64 bytes are
			// zeroed.
			Array.Clear((byte[])typeof(Form1).GetField("upgradeInfo", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null), 0, 64);
		}

		public void Dispose()
		{
			Environment.CurrentDirectory = folder;
			Directory.Delete(temp, true);
		}

		/// <summary>
		/// An upgrade image: the 432-byte descriptor, a 256-byte signature, the code and another
		/// signature; a zero descriptor is one that the TPM refuses.
		/// </summary>
		public static string Image(string folder, bool good = true)
		{
			// 432 + 256 + 1000 + 256 = 1944 bytes.
			byte[] image = new byte[432 + 256 + 1000 + 256];
			// Each byte is i * 7 + 1 truncated to a byte. For example, i = 432 gives 3025, stored
			// as 209. The bad image starts at 432, so its descriptor stays zero.
			for (int i = good ? 0 : 432; i < image.Length; i++)
				image[i] = (byte)(i * 7 + 1);
			// Different names let a good image and a bad image share one folder.
			string path = Path.Combine(folder, good ? "image.bin" : "bad.bin");
			File.WriteAllBytes(path, image);
			return path;
		}

		static T Get<T>(object o, string name) { return (T)Ui.Get(o, name); }

		void Shown()
		{
			// Returns false until Form1 is visible, and stores the form for later steps.
			ui.Then(() => (form = Ui.Open<Form1>()) != null);
		}

		void Start(string image)
		{
			ui.Then(() =>
			{
				Get<TextBox>(form, "textBox2").Text = image;
				Get<Button>(form, "button1").PerformClick();
			});
		}

		/// <summary>Waits for the button to show the outcome, then presses it.</summary>
		void Press(string outcome)
		{
			// Two steps, so the click happens on a later tick than the one that saw the outcome.
			ui.Then(() => Get<Button>(form, "button1").Text == outcome && Get<Button>(form, "button1").Enabled);
			ui.Then(() => Get<Button>(form, "button1").PerformClick());
		}

		void Run()
		{
			// Main is private and static, so it is found by reflection; the empty array starts the
			// window mode.
			ui.Run(typeof(Form1).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic), new object[] { new string[0] });
		}

		[Fact]
		public void StartShowsTheFirmwareVersionAndNoPasswordWithoutAnOwner()
		{
			Shown();
			string version = null;
			bool password = true;
			ui.Then(() =>
			{
				version = Get<Label>(form, "label3").Text;
				// With no owner set, the password box is hidden.
				password = Get<TextBox>(form, "textBox1").Visible;
				form.Close();
			});
			Run();
			Assert.Equal("TPM firmware version: 1.2.3.17", version);
			Assert.False(password);
		}

		[Fact]
		public void AnOwnerShowsThePasswordAndAnOlderTpmItsVersion()
		{
			Shown();
			// These are set before Run, although the Shown step is already queued, so Main sees
			// them when it starts.
			Environment.SetEnvironmentVariable("TPM_OWNER", "secret");
			Environment.SetEnvironmentVariable("TPM_FW", "1.1.4.2");
			string version = null;
			bool password = false;
			ui.Then(() =>
			{
				version = Get<Label>(form, "label3").Text;
				password = Get<TextBox>(form, "textBox1").Visible && Get<Label>(form, "label1").Visible;
				form.Close();
			});
			Run();
			Assert.Equal("TPM firmware version: 1.1.4.2", version);
			Assert.True(password);
		}

		[Fact]
		public void NoDriverInTheFolderShowsMissingDll()
		{
			// An empty folder, so no library is found; the box gives the path as the tool builds
			// it, with a backslash.
			Environment.CurrentDirectory = temp;
			Run();
			Assert.Equal(new[] { "No TPM driver was found: " + temp + "\\no.dll" }, ui.Boxes);
		}

		[Fact]
		public void TheContextHelpFileIsBesideTheExe()
		{
			Shown();
			string help = null;
			ui.Then(() =>
			{
				// StartupPath is the test host's folder here; as a user starts the tool, the exe's.
				help = Get<HelpProvider>(form, "helpProvider1").HelpNamespace
					.Replace(Application.StartupPath, Path.GetDirectoryName(typeof(Form1).Assembly.Location))
					.Replace('\\', Path.DirectorySeparatorChar);
				// Closing the form ends Main once the values are read.
				form.Close();
			});
			Run();
			Assert.True(File.Exists(help), help);
		}

		[Fact]
		public void StartIsEnabledOnlyForAnExistingFile()
		{
			Shown();
			string image = Image(temp);
			bool missing = true, chosen = false;
			// Mono's file dialog is a form whose type is named DialogForm; the handler fills in
			// its file name box and presses its open button.
			ui.Watch += f =>
			{
				if (f.GetType().Name == "DialogForm" && f.Visible)
				{
					OpenFileDialog dialog = Get<OpenFileDialog>(form, "openFileDialog1");
					Get<ComboBox>(dialog, "fileNameComboBox").Text = image;
					Get<Button>(dialog, "openSaveButton").PerformClick();
				}
			};
			ui.Then(() =>
			{
				// A path to a missing file disables button1. button3 opens the dialog modally, and
				// Watch answers it from inside that loop, so the chosen path is in place once
				// PerformClick returns.
				Get<TextBox>(form, "textBox2").Text = image + ".missing";
				missing = Get<Button>(form, "button1").Enabled;
				Get<Button>(form, "button3").PerformClick();
				chosen = Get<TextBox>(form, "textBox2").Text == image && Get<Button>(form, "button1").Enabled;
				form.Close();
			});
			Run();
			Assert.False(missing);
			Assert.True(chosen);
		}

		[Fact]
		public void StartUpgradesOnTheUpdaterThreadAndDoneOffersTheReboot()
		{
			Shown();
			int progress = -1;
			Start(Image(temp));
			// The step returns false until button1 reads Done, so progress holds the last value
			// sampled before that.
			ui.Then(() =>
			{
				progress = Get<ProgressBar>(form, "progressBar1").Value;
				return Get<Button>(form, "button1").Text == "Done";
			});
			// "No" answers the restart question and leads to the second box.
			ui.Answer = text => "No";
			Press("Done");
			Run();
			// Three full 256-byte chunks of the 1000 bytes of code; the final command adds none.
			Assert.Equal(768, progress);
			Assert.Equal(new[] { "The firmware upgrade is complete. The computer must restart to use the new firmware. Restart now?",
				"Shutdown option not chosen. will not shutdown" }, ui.Boxes);
		}

		[Fact]
		public void RebootYesEndsInNoPrivilege()
		{
			Shown();
			Start(Image(temp));
			// With "Yes" the restart is tried, and the shutdown privilege cannot be enabled in
			// this process, which gives the second box.
			ui.Answer = text => "Yes";
			Press("Done");
			Run();
			Assert.Equal("The computer was not restarted: the shutdown privilege could not be enabled.", ui.Boxes[1]);
		}

		[Fact]
		public void OwnerPasswordUpgradesAndAWrongOneFailsAuthorisation()
		{
			Shown();
			Environment.SetEnvironmentVariable("TPM_OWNER", "owner pw");
			string image = Image(temp);
			ui.Then(() => Get<TextBox>(form, "textBox1").Text = "wrong");
			Start(image);
			// Waits for the error box from the wrong password before the right one is entered.
			ui.Then(() => ui.Boxes.Count == 1);
			ui.Then(() => Get<TextBox>(form, "textBox1").Text = "owner pw");
			Start(image);
			ui.Answer = text => "No";
			Press("Done");
			Run();
			Assert.Equal("The owner password is wrong: the TPM refused the authorisation.", ui.Boxes[0]);
			// Three boxes: the authorisation error, the restart question and the "not chosen"
			// notice.
			Assert.Equal(3, ui.Boxes.Count);
		}

		[Fact]
		public void ARefusedImageShowsUpgradeFailAndFailExits()
		{
			Shown();
			Start(Image(temp, false));
			// The refused image leaves button1 reading Failed, and pressing it ends Main.
			Press("Failed");
			Run();
			Assert.Equal(new[] { "The firmware upgrade failed. TPM error 0x00000003\nOne or more parameters are bad: the firmware image was refused." }, ui.Boxes);
		}

		[Fact]
		public void AboutFromTheSystemMenuOpensForm2()
		{
			Shown();
			string about = null;
			ui.Watch += f =>
			{
				if (f is Form2 && f.Visible && about == null)
				{
					about = f.Text + "|" + Get<Label>(f, "label2").Text;
					Get<Button>(f, "button1").PerformClick();
				}
			};
			ui.Then(() =>
			{
				// WndProc is protected, so the message goes to it through reflection. Watch
				// expects a Form2 to open inside this call and clicks its OK, and the form is
				// closed afterwards.
				Message m = Message.Create(form.Handle, 0x112, (IntPtr)1234, IntPtr.Zero);
				typeof(Form1).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { m });
				form.Close();
			});
			Run();
			// The title comes from AppTitle and label2 from the assembly version.
			Assert.Equal("TPM Firmware Upgrade Tool|Version 1.0.0.0", about);
		}
	}
}
