/*
 * Hosts Form1 on a single long-lived STA thread so that a test on another thread can read the
 * form, press its buttons, fill its file dialog and raise its tree commands. Each of these is
 * marshalled onto that thread through Invoke or BeginInvoke. The constructor queues the dialog and
 * returns once it has been shown; the queued delegate then stays in ShowDialog until the window
 * closes, stores getResults and sets the closed event. Private members are reached by reflection,
 * so renaming a Form1 field breaks these helpers at run time rather than at compile time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SPSSConnector;
using Xunit;

namespace Aurora.Tests
{
    /// <summary>
    /// Opens the connector's window as SpssPlugin does (new Form1(mode, pars), then ShowDialog on an
    /// STA thread) and works it from the test thread through the window's own controls and events.
    /// </summary>
    internal sealed class FormDriver : IDisposable
    {
        /// <summary>
        /// Covers public as well as non-public instance fields, so FieldOf finds a field whatever
        /// its access.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Lazy, so the UI thread starts at most once per test run and only when the first driver
        /// is made; the Control it yields is used only to marshal work onto that thread.
        /// </summary>
        private static readonly Lazy<Control> UiThread = new Lazy<Control>(StartUiThread);
        /// <summary>
        /// Set by the UI thread once ShowDialog returns or throws; WaitClosed and Dispose wait on
        /// it.
        /// </summary>
        private readonly ManualResetEventSlim _closed = new ManualResetEventSlim();
        private Form1 _form;
        /// <summary>
        /// Holds an exception from constructing or showing the form; the test thread surfaces it
        /// through Assert.Null.
        /// </summary>
        private Exception _error;

        /// <summary>
        /// Mono's Windows Forms keeps to one UI thread, so every window of the run is shown from the
        /// same STA thread, as a nested dialog loop.
        /// </summary>
        private static Control StartUiThread()
        {
            // The marshal control is created on the UI thread itself and given a handle by
            // CreateControl, so that BeginInvoke from other threads runs there; ready holds the
            // caller until that is done.
            Control marshal = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                marshal = new Control();
                marshal.CreateControl();
                ready.Set();
                // Application.Run without a form keeps the message loop going for the rest of the
                // run.
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread, so the test process can exit while the loop is still running.
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            return marshal;
        }

        public FormDriver(string mode, params string[] pars)
        {
            var shown = new ManualResetEventSlim();
            // BeginInvoke rather than Invoke, because this delegate blocks in ShowDialog until the
            // window closes.
            UiThread.Value.BeginInvoke((Action)(() =>
            {
                try
                {
                    _form = new Form1(mode, pars);
                    _form.Shown += (sender, e) => shown.Set();
                    _form.ShowDialog();
                    // Results is read only after the dialog has closed.
                    Results = _form.getResults();
                }
                catch (Exception ex)
                {
                    _error = ex;
                }
                finally
                {
                    // Also set here, so that a failure in the constructor or in ShowDialog
                    // releases the wait below at once instead of after 60 s.
                    shown.Set();
                    _closed.Set();
                }
            }));
            // Allows 60 000 ms for the window to appear; Assert.Null then reports any constructor
            // failure.
            Assert.True(shown.Wait(60000), "the window did not open");
            Assert.Null(_error);
        }

        public List<string> Results { get; private set; }

        public T Get<T>(Func<Form1, T> read)
        {
            // Invoke runs the reader on the UI thread and returns its boxed result, which is cast
            // back to T.
            return (T)_form.Invoke(read, _form);
        }

        public object Field(string name)
        {
            return Get(form => FieldOf(form, name));
        }

        public static object FieldOf(object owner, string name)
        {
            // Searches the runtime type with these flags. When no field has the name, GetField
            // returns null and the GetValue call throws NullReferenceException.
            return owner.GetType().GetField(name, Private).GetValue(owner);
        }

        public void WaitUntil(Func<Form1, bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 100 ms on the UI thread. On timeout the message lists each open window's
            // title and the texts of its direct child controls, to show which window is blocking.
            while (!Get(condition))
            {
                Assert.True(watch.ElapsedMilliseconds < 60000, "timed out waiting for " + what + "; open windows: "
                    + Get(form => string.Join(" | ", Application.OpenForms.Cast<Form>().Select(open => open.Text + ": " + string.Join(" / ", open.Controls.Cast<Control>().Select(control => control.Text))))));
                Thread.Sleep(100);
            }
        }

        public void Click(string buttonField)
        {
            // Invoke blocks until the click handler returns, so buttons that open a modal dialog
            // go through ChooseFile instead, which uses BeginInvoke.
            _form.Invoke((Action)(() => ((Button)FieldOf(_form, buttonField)).PerformClick()));
        }

        /// <summary>Presses a button that opens a file dialog, then picks the file in that dialog.</summary>
        public void ChooseFile(string buttonField, string path)
        {
            _form.BeginInvoke((Action)(() => ((Button)FieldOf(_form, buttonField)).PerformClick()));
            // The file dialog is found among the open forms by its type name, DialogForm.
            WaitUntil(f => Application.OpenForms.Cast<Form>().Any(open => open.GetType().Name == "DialogForm"), "the file dialog");
            _form.Invoke((Action)(() =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().First(open => open.GetType().Name == "DialogForm");
                List<Control> controls = Descendants(dialog).ToList();
                // The first visible drop-down combo box is taken as the file name box; setting its
                // text and pressing Open picks the file.
                controls.OfType<ComboBox>().First(box => box.Visible && box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                controls.OfType<Button>().First(button => button.Text == "Open").PerformClick();
            }));
        }

        /// <summary>
        /// Depth-first, with each child yielded before its own descendants.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandChild in Descendants(child))
                    yield return grandChild;
            }
        }

        /// <summary>Raises the tree's CommandReceived as an aurora-spss:// navigation would.</summary>
        public void Command(string command, string nodeId, bool ctrl = false, bool shift = false)
        {
            _form.Invoke((Action)(() =>
            {
                // Reads the delegate stored for the tree's CommandReceived event and calls it
                // directly, which runs every subscribed handler; this needs at least one
                // subscriber, or the delegate is null.
                object tree = FieldOf(_form, "_variableTreeView");
                var handler = (Delegate)FieldOf(tree, "CommandReceived");
                // The arguments type is a non-public nested type of Form1, built with its
                // parameterless constructor and filled in property by property.
                Type argsType = typeof(Form1).GetNestedType("SpssTreeCommandEventArgs", BindingFlags.NonPublic);
                object args = Activator.CreateInstance(argsType);
                argsType.GetProperty("Command").SetValue(args, command);
                argsType.GetProperty("NodeId").SetValue(args, nodeId);
                argsType.GetProperty("CtrlPressed").SetValue(args, ctrl);
                argsType.GetProperty("ShiftPressed").SetValue(args, shift);
                handler.DynamicInvoke(tree, args);
            }));
        }

        /// <summary>Waits for the window to close and returns what the plug-in would hand back.</summary>
        public List<string> WaitClosed()
        {
            // Allows 120 s for the test's own steps to close the window.
            Assert.True(_closed.Wait(120000), "the window did not close");
            Assert.Null(_error);
            return Results;
        }

        public void Dispose()
        {
            // Only a window still open is closed. ObjectDisposedException means the form went away
            // in the meantime, and the short wait lets ShowDialog return and the delegate finish.
            if (!_closed.IsSet)
            {
                try
                {
                    _form.Invoke((Action)_form.Close);
                }
                catch (ObjectDisposedException)
                {
                }
                _closed.Wait(10000);
            }
        }
    }
}
