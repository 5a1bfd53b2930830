using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AsyncRFIDReader;
using rfid_console;
using Xunit;

namespace Tests
{
	// The reader stand-in (two readers, the sample tags) and the console on its own UI thread, as the program runs them.
	public sealed class ConsoleFixture : IDisposable
	{
		public readonly JalraLia Form;
		public readonly StandIn Readers = new StandIn("127.0.0.1", "127.0.0.2");
		public string LastDialog;                      // text of the last message box answered
		public DialogResult Answer = DialogResult.OK;  // how message boxes are answered
		readonly System.Threading.Timer dialogs;

		public ConsoleFixture()
		{
			Settings.Reset();
			JalraLia form = null;
			var loaded = new ManualResetEventSlim();
			var ui = new Thread(() => { form = new JalraLia(); form.Load += (s, e) => loaded.Set(); Application.Run(form); });
			ui.SetApartmentState(ApartmentState.STA);
			ui.IsBackground = true;
			ui.Start();
			Assert.True(loaded.Wait(60000), "the console did not start");
			Form = form;
			dialogs = new System.Threading.Timer(_ => AnswerDialogs(), null, 200, 200);
		}

		// The console's saved settings (internal to it), reset so a run starts from the defaults.
		public static System.Configuration.ApplicationSettingsBase Settings => (System.Configuration.ApplicationSettingsBase)
			typeof(JalraLia).Assembly.GetType("rfid_console.Properties.Settings").GetProperty("Default").GetValue(null);

		// Closes any modal dialog (message box, prompt) with Answer, keeping its text.
		void AnswerDialogs()
		{
			try
			{
				Form.BeginInvoke((MethodInvoker)(() =>
				{
					foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
						if (f != Form && f.Modal)
						{
							LastDialog = string.Join(" ", new[] { f.Text }.Concat(f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
								.Where(x => x.FieldType == typeof(string)).Select(x => (string)x.GetValue(f))));
							f.DialogResult = Answer;
						}
				}));
			}
			catch (Exception) { }
		}

		// A control or field of the form, by its name.
		public T Get<T>(string name) => (T)typeof(JalraLia).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(Form);

		// Runs a method of the form (a handler as its control would, or a reply handler) on the UI thread.
		public object Call(string method, params object[] args) => OnUi(() =>
			typeof(JalraLia).GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(Form, args));

		public object Click(string handler) => Call(handler, null, EventArgs.Empty);

		// Selects a row of the reader list with a left click on it, as a user connects to a reader.
		public void SelectReader(int row)
		{
			// The form's background workers hold pool threads; under Mono the pool takes some seconds after start to grow past them.
			var poolFree = new ManualResetEventSlim();
			ThreadPool.QueueUserWorkItem(_ => poolFree.Set());
			poolFree.Wait(30000);
			var list = Get<ListView>("lstSensors");
			Assert.True(WaitFor(() => OnUi(() => list.Items.Count) > row, 20000), "no reader listed");
			var at = OnUi(() =>
			{
				list.SelectedItems.Clear();
				list.Items[row].Selected = true;
				var r = list.GetItemRect(row);
				return new System.Drawing.Point(r.X + 2, r.Y + r.Height / 2);
			});
			Call("listSensors_MouseClick", list, new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0));
		}

		// Connects to the reader at ip (a click on its row) unless it is the selected one; waits for its settings.
		public void Connect(string ip)
		{
			var list = Get<ListView>("lstSensors");
			Func<int> row = () => OnUi(() => list.Items.Cast<ListViewItem>().ToList().FindIndex(i => i.SubItems[1].Text == ip && !i.Text.StartsWith("**")));
			Assert.True(WaitFor(() => row() >= 0, 20000), ip + " not listed");
			if (OnUi(() => list.SelectedItems.Count == 0 || list.SelectedItems[0].Index != row())) SelectReader(row());
			Assert.True(WaitFor(() => Text("txtIPv4Address") == ip && Idle(), 30000), Text("messageResult"));
		}

		// The active reader runs no command and has none queued (looked at twice: IsBusy is false between two queued commands).
		public bool Idle()
		{
			var r = Get<AsyncReader[]>("readerCollection")[Get<int>("activeReaderIndex")];
			var queue = (ConcurrentQueue<Task>)typeof(AsyncReader).GetField("tasks", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(r);
			Func<bool> idle = () => !r.IsBusy() && queue.IsEmpty;
			if (!idle()) return false;
			Thread.Sleep(50);
			return idle();
		}

		// Types into the boxes, clicks the handler, then waits until the reader is idle and cond holds.
		public void Run(string handler, Func<bool> cond, params (string box, string text)[] boxes)
		{
			foreach (var b in boxes) OnUi(() => Get<Control>(b.box).Text = b.text);
			Click(handler);
			Assert.True(WaitFor(() => Idle() && cond()), Text("messageResult") + Text("txtEngineeringMessages"));
		}

		public T OnUi<T>(Func<T> f) => (T)Form.Invoke(f);
		public void OnUi(Action a) => Form.Invoke(a);
		public string Text(string control) => OnUi(() => Get<Control>(control).Text);

		public static bool WaitFor(Func<bool> condition, int ms = 15000) => StandIn.WaitFor(condition, ms);

		// A test that changed the tags for good (a kill) starts the readers again from the tag file; the console's
		// links to them are dropped so its next command connects to the new readers.
		public void FreshTags()
		{
			Readers.Stop();
			Readers.Start();
			foreach (AsyncReader r in Get<AsyncReader[]>("readerCollection")) r.reader.Shutdown();
		}

		public void Dispose()
		{
			dialogs.Dispose();
			try { OnUi(() => Form.Close()); } catch (Exception) { }
			Readers.Dispose();
		}
	}

	[CollectionDefinition("console")]
	public class ConsoleCollection : ICollectionFixture<ConsoleFixture> { }
}
