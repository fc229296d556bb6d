/*
 * Drives the batest window through its entry point in this process by means of Ui. The constructor
 * points BSP_FINGER at a temporary file whose text is read as the finger on the sensor, records
 * every distinct FPDialog prompt, and queues a first step that waits for the main form. Each test
 * queues steps that pick an entry in TestNameLB and click RunTestButton, then DoneButton, and
 * calls Run, which blocks until the program ends. The test then checks the prompts and the message
 * boxes that Ui collected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using batest;
using Xunit;

namespace tests
{
	/// <summary>
	/// batest as Program starts it, on the provider stand-in, with the finger on the sensor in a
	/// file of the test's own.
	/// </summary>
	public class BatestTests : IDisposable
	{
		/// <summary>
		/// Provider result codes for a cancelled operation and for a verify with no enrolled
		/// template; they end the failure boxes.
		/// </summary>
		const string Cancelled = "272", NoTemplate = "274"; // the stand-in's codes
		/// <summary>
		/// GetTempFileName creates the file empty. Rewriting or deleting it during a run changes
		/// what the next read of the sensor gives.
		/// </summary>
		readonly string finger = Path.GetTempFileName();
		readonly Ui ui = new Ui();
		/// <summary>The prompt texts shown, each once in the order first seen.</summary>
		readonly List<string> prompts = new List<string>();
		BioAPITestAppForm form;

		public BatestTests()
		{
			// These are set in this process, which is where the provider runs. BSP_SENSOR is
			// cleared so that "touch", set by the touch test, does not carry over to the next
			// test.
			Environment.SetEnvironmentVariable("BSP_FINGER", finger);
			Environment.SetEnvironmentVariable("BSP_SENSOR", null);
			File.WriteAllText(finger, "left index\n");
			// Runs at each tick for each open form. A prompt that stays visible over many ticks is
			// recorded once, and so is a prompt text that returns later.
			ui.Watch = f =>
			{
				if (f is FPDialog && f.Visible)
				{
					string text = ((Label)Ui.Get(f, "label1")).Text;
					if (!prompts.Contains(text))
						prompts.Add(text);
				}
			};
			// Returns false until the main form is visible, so no later step runs before the form
			// exists; it also stores the form for RunTest and Done.
			ui.Then(() => (form = Ui.Open<BioAPITestAppForm>()) != null);
		}

		public void Dispose()
		{
			File.Delete(finger);
		}

		/// <summary>
		/// Selection and click share one step so the click always sees the new selection: 0 is
		/// Capture, 1 Enroll, 2 Verify.
		/// </summary>
		void RunTest(int index)
		{
			ui.Then(() =>
			{
				((ListBox)Ui.Get(form, "TestNameLB")).SelectedIndex = index;
				((Button)Ui.Get(form, "RunTestButton")).PerformClick();
			});
		}

		void Done()
		{
			ui.Then(() => ((Button)Ui.Get(form, "DoneButton")).PerformClick());
		}

		void Run()
		{
			// Every step must be queued before this call, which returns only when the program has
			// ended.
			ui.Run(typeof(BioAPITestAppForm).Assembly.EntryPoint);
		}

		[Fact]
		public void StartShowsTheTestsAndButtons()
		{
			string[] items = null, buttons = null;
			ui.Then(() =>
			{
				ListBox list = (ListBox)Ui.Get(form, "TestNameLB");
				items = new[] { (string)list.Items[0], (string)list.Items[1], (string)list.Items[2] };
				buttons = new[] { ((Button)Ui.Get(form, "RunTestButton")).Text, ((Button)Ui.Get(form, "DoneButton")).Text };
			});
			Done();
			Run();
			Assert.Equal(new[] { "Capture", "Enroll", "Verify" }, items);
			Assert.Equal(new[] { "Run Test", "Done" }, buttons);
			Assert.False(form.Visible);
		}

		[Fact]
		public void CaptureShowsThePromptAndTheNewHandle()
		{
			RunTest(0);
			Done();
			Run();
			Assert.Equal(new[] { "Swipe Your Finger on the sensor" }, prompts);
			Assert.Equal(2, ui.Boxes.Count);
			// The handle may be any positive number, so it is matched rather than compared.
			Assert.Matches("^BSP Capture succeeded. BSP Provider returned new template handle = [1-9][0-9]*$", ui.Boxes[0]);
			Assert.Equal("BSP GetBIRFromHandle succeeded.", ui.Boxes[1]);
		}

		[Fact]
		public void EnrollPromptsFourSwipesAndGivesTheTemplate()
		{
			RunTest(1);
			Done();
			Run();
			Assert.Equal(new[] { "Swipe finger 1/4", "Swipe finger 2/4", "Swipe finger 3/4", "Swipe finger 4/4" }, prompts);
			Assert.Matches("^BSP Enroll succeeded. BSP Provider returned new template handle = [1-9][0-9]*$", ui.Boxes[0]);
			// The BIR's first word is its length: the word itself and the 10 bytes of "left index".
			Assert.Equal("BSP BSP_GetBIRFromHandle succeeded. BSP Provider returned new bir handle = 14", ui.Boxes[1]);
		}

		[Fact]
		public void VerifyMatchesTheEnrolledFingerOnly()
		{
			RunTest(1);
			RunTest(2);
			// Runs between the two verifies, so the first verify reads the enrolled finger and the
			// second reads another one.
			ui.Then(() => File.WriteAllText(finger, "right thumb"));
			RunTest(2);
			Done();
			Run();
			// Boxes 0 and 1 come from the Enroll, so the two verifies give boxes 2 and 3.
			Assert.Equal(new[] { "BSP Verify Succeeded", "BSP Verify: Fingerprint Mismatch" }, ui.Boxes.GetRange(2, 2));
		}

		[Fact]
		public void VerifyBeforeEnrollFails()
		{
			RunTest(2);
			Done();
			Run();
			// The text, spelling included, must match the program's box exactly; the verify fails
			// before any prompt appears.
			Assert.Equal(new[] { "BSP Verify failed. BSP Provider retruned " + NoTemplate }, ui.Boxes);
			Assert.Empty(prompts);
		}

		[Fact]
		public void CancelInThePromptEndsTheOperation()
		{
			// Handlers run in the order they were added, so the recorder stores the prompt text
			// before this one clicks Cancel.
			ui.Watch += f =>
			{
				if (f is FPDialog && f.Visible)
					((Button)Ui.Get(f, "button1")).PerformClick();
			};
			RunTest(1);
			Done();
			Run();
			Assert.Equal(new[] { "Swipe finger 1/4" }, prompts);
			Assert.Equal(new[] { "BSP Enroll failed. BSP Provider retruned " + Cancelled }, ui.Boxes);
		}

		[Fact]
		public void DoneClosesThePromptAndTheWindow()
		{
			FPDialog prompt = null;
			ui.Watch += f =>
			{
				// The null check makes sure Done is clicked only once, from inside the open
				// prompt's loop.
				if (prompt == null && f is FPDialog && f.Visible)
				{
					prompt = (FPDialog)f;
					((Button)Ui.Get(form, "DoneButton")).PerformClick();
				}
			};
			RunTest(0);
			// Done closes the form within that loop, so Run ends on its own condition: no steps
			// left and no form open.
			ui.QuitLost = true;
			Run();
			Assert.False(prompt.Visible);
			Assert.False(form.Visible);
			Assert.Equal(new[] { "BSP Capture failed. BSP Provider retruned " + Cancelled }, ui.Boxes);
		}

		[Fact]
		public unsafe void MessagesThatShowNoPromptAreNotACancel()
		{
			// Both start at -1, so a callback that never ran fails the assertions.
			int first = -1, ignored = -1;
			// As the provider may call back: a progress state before any prompt was ever shown,
			// and after a Capture has removed its prompt, the step code that has no case.
			ui.Then(() => first = form.localCallback(null, 4, 0, 0, 50, null));
			RunTest(0);
			// Runs after the Capture step has ended and removed its prompt.
			ui.Then(() => ignored = form.localCallback(null, BioAPITestAppForm.MESSAGE_PROVIDED, 0, 13, 0, null));
			Done();
			Run();
			Assert.Equal(BioAPITestAppForm.REMOVE_PROMPT, first);
			Assert.Equal(BioAPITestAppForm.REMOVE_PROMPT, ignored);
		}

		[Fact]
		public void TouchSensorPromptsTouchesAndABadTouchAgain()
		{
			// Touch mode with no finger file makes the first touch bad.
			Environment.SetEnvironmentVariable("BSP_SENSOR", "touch");
			File.Delete(finger);
			// Added after the recorder, so in the same tick the "Bad touch" prompt is recorded
			// first and the finger is then written back, which lets the retry succeed.
			ui.Watch += f =>
			{
				if (prompts.Contains("Bad touch. Touch again") && !File.Exists(finger))
					File.WriteAllText(finger, "left index");
			};
			RunTest(1);
			Done();
			Run();
			// The bad touch comes between the first and second prompts; "Touch finger 1/4" is
			// recorded only once.
			Assert.Equal(new[] { "Touch finger 1/4", "Bad touch. Touch again", "Touch finger 2/4", "Touch finger 3/4", "Touch finger 4/4" }, prompts);
			Assert.StartsWith("BSP Enroll succeeded.", ui.Boxes[0]);
		}
	}
}
