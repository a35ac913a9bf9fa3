/*
 * Drives the PIN dialog wrapper through its real forms. Run starts a WinForms timer and then shows
 * the modal dialog, and each tick hands the newest visible form to the next queued step. Steps are
 * queued before Run, by Enter, Dismiss or the test itself. The title of each handled form is
 * recorded in m_seen so the order of dialogs can be checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TesterCicada.Tests
{
    /// <summary>
    /// Job 15 through the real forms under Xvfb: a timer on the dialog's own thread finds the
    /// open form and types or clicks as a person would. No test enters an accepted PIN.
    /// </summary>
    public class PinTests : IDisposable
    {
        private readonly Queue<Action<Form>> m_steps = new Queue<Action<Form>>();
        private readonly List<string> m_seen = new List<string>();

        public PinTests()
        {
            PinCodeDialogWrapper.ResetPinVerification();
            // The tries left are static: each test starts from the first-use state.
            typeof(PinCodeDialogWrapper).GetField("remainingAttempts", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 3);
        }

        public void Dispose()
        {
            PinCodeDialogWrapper.ResetPinVerification();
        }

        private static TextBox PinBox(Form form)
        {
            // Single throws unless the form has exactly one text box, and Button throws unless
            // exactly one button has that text.
            return form.Controls.OfType<TextBox>().Single();
        }

        private static Button Button(Form form, string text)
        {
            return form.Controls.OfType<Button>().Single(b => b.Text == text);
        }

        /// <summary>
        /// Each step runs once on the next form shown after the last one handled.
        /// </summary>
        private DialogResult Run()
        {
            Form last = null;
            // A WinForms timer ticks on the thread running the modal dialog's message loop, so
            // steps run on the forms' own thread while ShowPinDialog blocks.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                // Comparing against last keeps a form that is still closing from being handled
                // twice. Once the queue is empty, later forms are left alone.
                if (form != null && form != last && m_steps.Count > 0)
                {
                    last = form;
                    m_seen.Add(form.Text);
                    m_steps.Dequeue()(form);
                }
            };
            timer.Start();
            try
            {
                return PinCodeDialogWrapper.ShowPinDialog();
            }
            finally
            {
                // Stopped whatever the dialog returns, so it cannot tick into later forms.
                timer.Stop();
            }
        }

        private void Enter(string pin)
        {
            m_steps.Enqueue(form =>
            {
                PinBox(form).Text = pin;
                Button(form, "OK").PerformClick();
            });
        }

        private void Dismiss()
        {
            m_steps.Enqueue(form =>
            {
                form.Close();
            });
        }

        [Fact]
        public void OkStaysDisabledUntilFourToSixDigitsAndCancelLeavesItUnverified()
        {
            bool?[] enabled = new bool?[4];
            KeyPressEventArgs letter = new KeyPressEventArgs('a');
            m_steps.Enqueue(form =>
            {
                TextBox box = PinBox(form);
                Button ok = Button(form, "OK");
                // Three digits leave OK disabled, four enable it, a letter among digits disables
                // it, and six enable it again.
                box.Text = "123";
                enabled[0] = ok.Enabled;
                box.Text = "1234";
                enabled[1] = ok.Enabled;
                box.Text = "12a4";
                enabled[2] = ok.Enabled;
                box.Text = "123456";
                enabled[3] = ok.Enabled;
                // OnKeyPress is protected, so it is invoked by reflection. A letter comes back
                // Handled, which means the box refuses it.
                typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { letter });
                Button(form, "Cancel").PerformClick();
            });

            Assert.Equal(DialogResult.Cancel, Run());
            Assert.Equal(new bool?[] { false, true, false, true }, enabled);
            Assert.True(letter.Handled);
            Assert.False(PinCodeDialogWrapper.IsPinVerified());
        }

        [Fact]
        public void WrongPinsUseUpTheTriesThenLockOutAndGrantOneMore()
        {
            Enter("1111");
            Dismiss();
            Enter("2222");
            Dismiss();
            Enter("3333");
            // The lockout dialog: its countdown is left to the CountdownState test.
            Dismiss();
            Enter("4444");
            Dismiss();
            m_steps.Enqueue(form => Button(form, "Cancel").PerformClick());

            Assert.Equal(DialogResult.Cancel, Run());
            // Each wrong PIN shows Error until the third, which shows Product Unavailable. One
            // more try is then given, and a wrong PIN there locks out again.
            Assert.Equal(new[] { "PIN Code", "Error", "PIN Code", "Error", "PIN Code", "Product Unavailable", "PIN Code", "Product Unavailable", "PIN Code" }, m_seen);
            Assert.False(PinCodeDialogWrapper.IsPinVerified());
        }

        [Fact]
        public void CountdownClosesItsDialogWithOkAtZero()
        {
            using (Form dialog = new Form())
            using (Timer timer = new Timer())
            {
                Label label = new Label();
                // Starting at 2, each tick counts down by one and updates the label. At zero the
                // dialog's result becomes OK.
                CountdownState state = new CountdownState(label, timer, dialog, 2);
                state.OnTick(timer, EventArgs.Empty);
                Assert.Equal("Try again in 1 seconds", label.Text);
                Assert.Equal(DialogResult.None, dialog.DialogResult);
                state.OnTick(timer, EventArgs.Empty);
                Assert.Equal("Try again in 0 seconds", label.Text);
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
            }
        }
    }
}
