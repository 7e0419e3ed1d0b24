using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Guide_Test.Tests
{
    /// <summary>
    /// Starts the program through Form1's own Main on a UI thread, works its controls as a user
    /// would, reads what it shows, and leaves it by File > Exit.
    /// </summary>
    public class Pad : IDisposable
    {
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

        public readonly Thread UiThread;
        public readonly Form1 Form;
        public Exception Failure;

        public Pad()
        {
            // As a debugger run does, a control touched from another thread throws; what escapes
            // the window's message loop ends it, and is kept to fail the test.
            Control.CheckForIllegalCrossThreadCalls = true;
            UiThread = new Thread(() =>
            {
                try { typeof(Form1).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
                catch (TargetInvocationException x) { Failure = x.InnerException; }
            });
            UiThread.SetApartmentState(ApartmentState.STA);
            UiThread.Start();
            Until(() => Application.OpenForms.OfType<Form1>().Any(f => f.Visible && f.InvokeRequired));
            Form = Application.OpenForms.OfType<Form1>().First();
            Until(() => Text("tbVersion") == " Not Connected");
        }

        public T Field<T>(string name)
        {
            return (T)typeof(Form1).GetField(name, Hidden).GetValue(Form);
        }

        public T Call<T>(Func<T> f)
        {
            return (T)Form.Invoke(f);
        }

        public string Text(string name)
        {
            return Call(() => Field<Control>(name).Text);
        }

        public void Set(string name, string text)
        {
            Call(() => Field<Control>(name).Text = text);
        }

        public void Click(string name)
        {
            Call(() => { Field<Button>(name).PerformClick(); return 0; });
        }

        /// <summary>Holds an arrow button down for the given time, then lets it go.</summary>
        public void Hold(string name, int ms)
        {
            MethodInfo down = typeof(Control).GetMethod("OnMouseDown", Hidden);
            MethodInfo up = typeof(Control).GetMethod("OnMouseUp", Hidden);
            object[] args = { new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0) };
            Call(() => down.Invoke(Field<Button>(name), args));
            Thread.Sleep(ms);
            Call(() => up.Invoke(Field<Button>(name), args));
        }

        /// <summary>
        /// Picks COM1 in the list and presses Connect, as a user does, until the mount's mode shows.
        /// </summary>
        public void Connect()
        {
            Call(() => Field<ComboBox>("comboBox1").SelectedItem = "COM1");
            Click("btnConnect");
            UntilText("tbStatus", " Utility Mode");
        }

        public void ConnectAndTrack()
        {
            Connect();
            Click("btnUtilTrack");
            UntilText("tbStatus", " Tracking Mode");
        }

        public void Until(Func<bool> done, int ms = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < ms)
                Thread.Sleep(20);
            Assert.True(done(), "timed out");
        }

        public void UntilText(string name, string text)
        {
            Until(() => Text(name) == text);
        }

        /// <summary>Presses Scope Position and returns RA and Dec as the window shows them.</summary>
        public double[] Position()
        {
            Set("tbScopePosition", "");
            Click("btnPosition");
            Until(() => Text("tbScopePosition") != "");
            string[] words = Text("tbScopePosition").Replace(",", "").Split(' ');
            return new[] { double.Parse(words[1]), double.Parse(words[3]) };
        }

        /// <summary>
        /// Presses a button whose handler shows a message box, closes the box, and returns its
        /// message.
        /// </summary>
        public string Refused(string name)
        {
            IAsyncResult click = Form.BeginInvoke((Action)(() => Field<Button>(name).PerformClick()));
            Form box = null;
            Until(() => (box = Call(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is Form1) && f.Visible))) != null);
            string text = (string)box.GetType().GetField("msgbox_text", Hidden).GetValue(box);
            box.Invoke((Action)box.Close);
            Form.EndInvoke(click);
            return text;
        }

        public void Exit()
        {
            Call(() => { Field<ToolStripMenuItem>("exitToolStripMenuItem").PerformClick(); return 0; });
        }

        public void Dispose()
        {
            if (UiThread.IsAlive && Failure == null)
                Exit();
            Assert.True(UiThread.Join(5000), "Main still runs");
            Assert.Null(Failure);
        }
    }
}
