/*
 * Runs fwupgrdtool.exe under mono as a separate process, with environment variables and standard
 * input of the test's choosing. While it runs, every new top-level window gets xdotool key
 * presses. Tool records the titles of the windows it answered, the standard output and the exit
 * code in fields that each test then asserts on. The TPM settings from FwWindowTests.Settings
 * reach the tool only through env. The constructor creates a temporary folder with a good upgrade
 * image, and Dispose deletes the folder and everything in it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace tests
{
	/// <summary>
	/// fwupgrdtool on the command line, started as a process from its folder with the stand-ins,
	/// as a user starts it; its message boxes are answered with xdotool.
	/// </summary>
	public class FwCommandLineTests : IDisposable
	{
		/// <summary>
		/// A new window with this title gets the keys in prompt; every other new window gets
		/// Return.
		/// </summary>
		const string Title = "TPM Firmware Upgrade Tool";
		/// <summary>
		/// A random name keeps each test's images apart.
		/// </summary>
		readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		/// <summary>
		/// Stays in effect for every Tool call in the same test until a key is removed.
		/// </summary>
		readonly Dictionary<string, string> env = new Dictionary<string, string>();
		readonly string image;
		string output;
		int exitCode;
		/// <summary>The titles of the windows answered, in order.</summary>
		readonly List<string> windows = new List<string>();
		/// <summary>The keys that answer the password prompt (Form3).</summary>
		string[] prompt = { "Escape" };

		public FwCommandLineTests()
		{
			Directory.CreateDirectory(temp);
			image = FwWindowTests.Image(temp);
		}

		public void Dispose()
		{
			Directory.Delete(temp, true);
		}

		/// <summary>
		/// Reads the output to its end before waiting for exit, and returns it trimmed, empty when
		/// there is none.
		/// </summary>
		static string Xdotool(string args)
		{
			var info = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			using (Process p = Process.Start(info))
			{
				string text = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return text.Trim();
			}
		}

		static string[] TopWindows()
		{
			// The empty name pattern matches every visible top-level window; the result is one
			// window id per line.
			return Xdotool("search --maxdepth 1 --onlyvisible --name \"\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>Runs the tool with its arguments, input on stdin, in the folder given or its own.</summary>
		void Tool(string input, string args, string folder = null)
		{
			// The exe is named relative to the working folder, so that folder must hold
			// fwupgrdtool.exe; UpgradeThroughTbs copies it into its own folder for this reason.
			var info = new ProcessStartInfo("mono", "fwupgrdtool.exe " + args)
			{
				WorkingDirectory = folder ?? AppDomain.CurrentDomain.BaseDirectory,
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
			};
			// FwWindowTests sets these settings in this process, and the child would inherit them,
			// so they are removed and only env's values remain.
			foreach (string name in FwWindowTests.Settings)
				info.EnvironmentVariables.Remove(name);
			// Lets mono resolve Windows-style paths, with backslashes and any letter case.
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			foreach (var pair in env)
				info.EnvironmentVariables[pair.Key] = pair.Value;
			// Windows open before the start are marked seen, so only the tool's windows get
			// answered.
			var seen = new HashSet<string>(TopWindows());
			windows.Clear();
			using (Process p = Process.Start(info))
			{
				// Closing stdin means a read past the given text hits end of file; "\n" answers
				// "Press Enter to exit.".
				p.StandardInput.Write(input);
				p.StandardInput.Close();
				// Read in the background so the tool cannot block on a full pipe while the loop
				// below polls windows.
				var read = p.StandardOutput.ReadToEndAsync();
				// Up to 600 waits of 200 ms, about two minutes, with a scan for new windows
				// between waits.
				for (int i = 0; i < 600 && !p.WaitForExit(200); i++)
					foreach (string w in TopWindows())
						if (seen.Add(w))
						{
							// Gives the new window time to map and get its title before the keys
							// are sent.
							Thread.Sleep(300);
							string title = Xdotool("getwindowname " + w);
							windows.Add(title);
							foreach (string keys in title == Title ? prompt : new[] { "Return" })
								Xdotool("key --window " + w + " " + keys);
						}
				// On timeout the tool is killed, and the assertion below then reports that it did
				// not end.
				if (!p.HasExited)
					p.Kill();
				Assert.True(p.WaitForExit(5000), "the tool did not end");
				// Waits for the background read to finish, so output is complete.
				output = read.Result;
				exitCode = p.ExitCode;
			}
		}

		[Fact]
		public void HelpShowsTheHelpFileThenTheKeyPrompt()
		{
			foreach (string option in new[] { "/?", "/h" })
			{
				// "\n" answers the final "Press Enter to exit." prompt.
				Tool("\n", option);
				Assert.StartsWith("\r\nfwupgrdtool upgrades the firmware of the TPM", output);
				Assert.Contains("\r\n  4    the endorsement key could not be created\r\n", output);
				Assert.EndsWith("\r\nPress Enter to exit.\r\n", output);
				Assert.Equal(0, exitCode);
			}
		}

		[Fact]
		public void VersionQueriesGiveTheVersionAsExitCode()
		{
			env["TPM_FW"] = "1.2.4.40";
			Tool("", "/v");
			Assert.Contains("TPM firmware version: 1.2.4.40\n", output);
			Assert.EndsWith("\r\nExitCode = 1064\r\n", output); // 0x0428
			// The process exit status keeps only the low byte, so 1064 & 0xff is 40.
			Assert.Equal(1064 & 0xff, exitCode);
			Tool("", "/i");
			Assert.Contains("\r\n1.1.2.17.\r\n", output);
			Assert.EndsWith("\r\nExitCode = 529\r\n", output); // 0x0211
			Assert.Equal(529 & 0xff, exitCode);
		}

		[Fact]
		public void UpgradeShowsProgressAndAsksToReboot()
		{
			// "n" declines the restart.
			Tool("n\n", image);
			Assert.Contains("Upgrading the TPM firmware, do not switch the computer off\n...\nThe TPM firmware was upgraded.\n", output);
			Assert.EndsWith("Restart now? (y/n)\n", output);
			Assert.Equal(new[] { "" }, windows); // "Shutdown option not chosen"
			Assert.Equal(0, exitCode);
		}

		[Fact]
		public void BatchUpgradeAsksNothing()
		{
			// With /b nothing is read from stdin and no window opens.
			Tool("", image + " /b");
			Assert.Contains("The TPM firmware was upgraded.\n", output);
			Assert.DoesNotContain("Restart now?", output);
			Assert.Empty(windows);
			Assert.Equal(0, exitCode);
		}

		[Fact]
		public void AMissingFileOrARefusedImageFails()
		{
			Tool("\n", Path.Combine(temp, "missing.bin"));
			Assert.Contains("The firmware upgrade file was not found.\n", output);
			Assert.EndsWith("Press Enter to exit.\r\n", output);
			Assert.Equal(1, exitCode);
			// The refused image has a zeroed descriptor, and the TPM rejects it with error 3.
			Tool("\n", FwWindowTests.Image(temp, false) + " /b");
			Assert.Contains("The firmware upgrade failed. TPM error 0x00000003\nOne or more parameters are bad", output);
			Assert.Equal(1, exitCode);
		}

		[Fact]
		public void OwnerPasswordOnTheCommandLine()
		{
			env["TPM_OWNER"] = "owner pw";
			// The quotes keep the password as one argument.
			Tool("", image + " \"owner pw\" /b");
			Assert.Contains("The TPM firmware was upgraded.\n", output);
			Assert.Equal(0, exitCode);
			// "wrong" does not match TPM_OWNER; without /b, "\n" answers the exit prompt.
			Tool("\n", image + " wrong");
			Assert.Contains("The owner password is wrong: the TPM refused the authorisation.\n", output);
			Assert.DoesNotContain("upgraded", output);
			Assert.Equal(1, exitCode);
		}

		[Fact]
		public void OwnerPasswordFromThePrompt()
		{
			env["TPM_OWNER"] = "pw";
			// The prompt is answered by entering pw, which matches TPM_OWNER, and then Return.
			prompt = new[] { "type pw", "Return" };
			Tool("", image + " /b");
			Assert.Equal(Title, windows[0]);
			Assert.Contains("The TPM firmware was upgraded.\n", output);
			Assert.Equal(0, exitCode);
			// Escape cancels, and Return submits an empty password; each run ends with exit code 2
			// and no upgrade.
			foreach (string[] keys in new[] { new[] { "Escape" }, new[] { "Return" } })
			{
				prompt = keys;
				Tool("\n", image);
				Assert.Equal(Title, windows[0]);
				Assert.DoesNotContain("upgraded", output);
				Assert.Equal(2, exitCode);
			}
		}

		[Fact]
		public void UpgradeThroughTbs()
		{
			// A folder without tpm.dll but with tbs.dll, so the tool must reach the TPM through
			// that library name.
			string folder = Path.Combine(temp, "tbs");
			Directory.CreateDirectory(folder);
			foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
				if (Regex.IsMatch(Path.GetFileName(file), @"^(fwupgrdtool\.|lib.*\.so$|System\..*\.dll$)"))
					File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
			// The same library is copied under the tbs.dll name.
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tpm.dll"), Path.Combine(folder, "tbs.dll"));
			env["TPM_OWNER"] = "owner pw";
			Tool("", image + " \"owner pw\" /b", folder);
			Assert.Contains("The TPM firmware was upgraded.\n", output);
			Assert.Equal(0, exitCode);
		}

		[Fact]
		public void OwnerRequiredStopsTheUpgrade()
		{
			env["TPM_FLAGS"] = "0x04";
			Tool("", image);
			// The message ends the output, so no exit prompt follows and no input is needed.
			Assert.EndsWith("This TPM needs an owner before its firmware can be upgraded. Take ownership of the TPM, then run the upgrade again.\n", output);
			Assert.Equal(3, exitCode);
			env["TPM_FLAGS"] = "0x08";
			env["TPM_ROM"] = "1.1.2.16";
			Tool("", image);
			Assert.Equal(3, exitCode);
			// Above 2.16 the ROM lets flag 0x08 pass: the upgrade goes on to look for its file.
			env["TPM_ROM"] = "1.1.2.17";
			Tool("\n", Path.Combine(temp, "missing.bin"));
			Assert.Contains("The firmware upgrade file was not found.\n", output);
			Assert.Equal(1, exitCode);
		}

		[Fact]
		public void CreateEndorsementKey()
		{
			// With TPM_EK at 0 the creation succeeds; once the variable is removed, creation fails
			// with exit code 4.
			env["TPM_EK"] = "0";
			Tool("", "/k /b");
			Assert.EndsWith("\nCreating the TPM endorsement key...\nThe endorsement key was created.\n", output);
			Assert.Equal(0, exitCode);
			env.Remove("TPM_EK");
			Tool("\n", "/k");
			Assert.EndsWith("\nThe endorsement key could not be created: the TPM has one already, or refused it.\n\r\nPress Enter to exit.\r\n", output);
			Assert.Equal(4, exitCode);
		}

		[Fact]
		public void TooManyArgumentsShowTheUsage()
		{
			// Three arguments are too many without an owner.
			Tool("", "a b c");
			Assert.EndsWith("Incorrect use. Usage:\nfwupgrdtool /? | /h | /v | /i | /k [/b]\nfwupgrdtool <firmware file> [/b]\n", output);
			env["TPM_OWNER"] = "pw";
			// Once TPM_OWNER is set, the usage line names the password, and four arguments are too
			// many.
			Tool("", "a b c d");
			Assert.EndsWith("\nfwupgrdtool <firmware file> [<owner password>] [/b]\n", output);
		}
	}
}
