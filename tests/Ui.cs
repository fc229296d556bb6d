using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
	/// <summary>
	/// Runs a program's Main in this process on a thread of its own, with a timer that ticks in
	/// every message loop of that thread, modal ones too: it answers the message boxes and takes
	/// the test's steps one at a time, each step again at every tick until it returns true.
	/// </summary>
	class Ui
	{
		/// <summary>The text of each message box answered, in order.</summary>
		public readonly List<string> Boxes = new List<string>();
		/// <summary>Gives the text of the button that answers a box; a box without it gets its first.</summary>
		public Func<string, string> Answer = text => null;
		/// <summary>
		/// Set where the main form closes inside Application.DoEvents: Mono drops the quit message
		/// that this posts, so its Application.Run never returns, and the run ends when the steps
		/// are done and no window is left.
		/// </summary>
		public bool QuitLost;
		/// <summary>Sees each open form (message boxes aside) at every tick.</summary>
		public Action<Form> Watch = form => { };
		readonly Queue<Func<bool>> steps = new Queue<Func<bool>>();
		readonly HashSet<Form> answered = new HashSet<Form>();
		Exception error;
		bool busy, over;
		Control pump;

		public Ui Then(Func<bool> step) { steps.Enqueue(step); return this; }
		public Ui Then(Action step) { return Then(() => { step(); return true; }); }

		/// <summary>Runs main to its end and fails on a step's or the program's exception.</summary>
		public void Run(MethodInfo main, params object[] args)
		{
			ThreadExceptionEventHandler onError = (s, e) => error = error ?? e.Exception;
			Application.ThreadException += onError;
			var thread = new Thread(() =>
			{
				pump = new Control();
				pump.CreateControl();
				var timer = new System.Windows.Forms.Timer { Interval = 50 };
				timer.Tick += (s, e) => Tick();
				timer.Start();
				try { main.Invoke(null, args); }
				catch (TargetInvocationException x) { error = error ?? x.InnerException; }
				timer.Dispose();
				pump.Dispose();
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
			bool ended = false;
			for (int i = 0; i < 600 && !ended; i++)
				ended = thread.Join(100) || QuitLost && steps.Count == 0 && !busy && Application.OpenForms.Count == 0;
			over = true;
			Application.ThreadException -= onError;
			Assert.True(ended, "the program did not end; steps left: " + steps.Count);
			if (error != null)
				throw new Exception("the program or a step failed", error);
			Assert.Empty(steps);
		}

		void Tick()
		{
			if (over)
				return;
			foreach (Form form in Forms())
			{
				var text = (string)Get(form, "msgbox_text");
				if (text == null)
					Watch(form);
				else if (answered.Add(form))
				{
					Boxes.Add(text);
					Button[] buttons = (Button[])Get(form, "buttons");
					Button answer = Array.Find(buttons, b => b != null && b.Text == Answer(text));
					(answer ?? buttons[0]).PerformClick();
				}
			}
			if (busy || steps.Count == 0)
				return;
			// Posted, so that the step runs from the message loop: a timer does not tick again
			// while its own handler runs, and a step may open a loop of its own.
			busy = true;
			pump.BeginInvoke(new MethodInvoker(Step));
		}

		void Step()
		{
			try
			{
				if (steps.Peek()())
					steps.Dequeue();
			}
			catch (Exception x)
			{
				error = error ?? x;
				steps.Clear();
				foreach (Form form in Forms())
					form.Close();
			}
			busy = false;
		}

		static Form[] Forms()
		{
			var forms = new Form[Application.OpenForms.Count];
			((System.Collections.ICollection)Application.OpenForms).CopyTo(forms, 0);
			return forms;
		}

		/// <summary>A field of an object, private or inherited.</summary>
		public static object Get(object o, string name)
		{
			for (Type t = o.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (f != null)
					return f.GetValue(o);
			}
			return null;
		}

		/// <summary>The open form of a type, or null.</summary>
		public static T Open<T>() where T : Form
		{
			foreach (Form form in Forms())
				if (form is T && form.Visible)
					return (T)form;
			return null;
		}
	}
}
