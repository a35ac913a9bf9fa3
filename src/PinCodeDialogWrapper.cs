using System;

using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace TesterCicada
{
    public partial class PinCodeDialogWrapper
    {
        private static bool pinVerified;
        private static bool isLockedOut;
        private static int remainingAttempts = 3;
        private static bool hasMadeAttempt;
        private static long lockoutStartTime;

        /// <summary>
        /// Locked out, and under 60 seconds since lockoutStartTime.
        /// </summary>
        private static bool IsInLockout()
        {
            return isLockedOut && new TimeSpan(DateTime.Now.Ticks - lockoutStartTime).TotalSeconds < 60d;
        }

        /// <summary>
        /// Marshalled as a single byte so native callers read a one-byte boolean rather than a
        /// four-byte BOOL.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static Boolean IsPinVerified()
        {
            return pinVerified;
        }
        
        /// <summary>
        /// Clears both the verified flag and the lockout flag. The attempt counter and
        /// lockoutStartTime are left as they are.
        /// </summary>
        public static void ResetPinVerification()
        {
            pinVerified = false;
            isLockedOut = false;
        }
        
        /// <summary>
        /// Loops until a dialog result is returned. A wrong PIN with tries left, or a new lockout,
        /// starts another pass that builds a fresh form. The method returns OK only when the PIN
        /// matches.
        /// </summary>
        public static DialogResult ShowPinDialog()
        {
            while (true)
            {
                // Check if we're in lockout period
                if (IsInLockout())
                {
                    // Show lockout dialog
                    ShowLockoutDialog();
                    // When ShowLockoutDialog returns it has already cleared isLockedOut, so the
                    // next pass normally shows the PIN form.
                    continue;  // After lockout ends, loop again to show PIN dialog
                }
                
                // Create a simple form for PIN entry
                Form pinForm = new Form();
                pinForm.Text = "PIN Code";
                pinForm.Width = 300;
                pinForm.Height = 200;
                pinForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                pinForm.StartPosition = FormStartPosition.CenterParent;
                pinForm.MaximizeBox = false;
                pinForm.MinimizeBox = false;
                // PinForm_FormClosing is attached to every new form, because a form is rebuilt on
                // each pass.
                pinForm.FormClosing += new FormClosingEventHandler(Module1.PinForm_FormClosing);
                
                Label label = new Label();
                label.Text = "Enter PIN (4-6 digits):";
                label.Location = new System.Drawing.Point(20, 20);
                label.AutoSize = true;
                pinForm.Controls.Add(label);
                
                // Error message label
                Label errorLabel = new Label();
                errorLabel.Location = new System.Drawing.Point(20, 130);
                errorLabel.AutoSize = true;
                errorLabel.ForeColor = System.Drawing.Color.Red;
                
                // Add the attempts label if an attempt was made or more than one attempt remains
                if (hasMadeAttempt || remainingAttempts > 1)
                {
                    string attemptsText = null;
                    if (hasMadeAttempt)
                    {
                        attemptsText = string.Format("{0} attempts remaining", remainingAttempts);
                    }
                    errorLabel.Text = attemptsText;
                    // The label is shown only when it has the attempts text to show.
                    errorLabel.Visible = attemptsText != null;
                    pinForm.Controls.Add(errorLabel);
                }
                
                // First declare the TextBox which is used in showPinCheckBox lambda
                TextBox textBox = new TextBox();
                textBox.Location = new System.Drawing.Point(20, 40);
                textBox.Width = 240;
                textBox.PasswordChar = '*';
                // MaxLength caps typing at six characters. The four-digit minimum is left to
                // IsValidPin, which gates the OK button.
                textBox.MaxLength = 6;
                pinForm.Controls.Add(textBox);
                
                // Show PIN checkbox  
                CheckBox showPinCheckBox = new CheckBox();
                showPinCheckBox.Text = "Show PIN";
                showPinCheckBox.Location = new System.Drawing.Point(20, 70);
                showPinCheckBox.AutoSize = true;
                // The box is reached through Tag, so the handler needs only the sender.
                showPinCheckBox.Tag = textBox;
                showPinCheckBox.CheckedChanged += (sender, e) => 
                {
                    CheckBox chk = (CheckBox)sender;
                    TextBox tb = (TextBox)chk.Tag;
                    // A null PasswordChar shows the text as typed.
                    tb.PasswordChar = chk.Checked ? '\0' : '*';
                };
                pinForm.Controls.Add(showPinCheckBox);
                
                // OK button
                Button okButton = new Button();
                okButton.Name = "okButton";
                okButton.Text = "OK";
                okButton.DialogResult = DialogResult.OK;
                
                // Position OK and Cancel buttons
                okButton.Location = new System.Drawing.Point(85, 100);
                // OK starts disabled. The TextChanged handler enables it once IsValidPin accepts
                // the text.
                okButton.Enabled = false;
                pinForm.Controls.Add(okButton);
                pinForm.AcceptButton = okButton;
                
                Button cancelButton = new Button();
                cancelButton.Text = "Cancel";
                cancelButton.DialogResult = DialogResult.Cancel;
                cancelButton.Location = new System.Drawing.Point(165, 100);
                
                pinForm.Controls.Add(cancelButton);
                pinForm.CancelButton = cancelButton;
                
                // Handle validation
                textBox.TextChanged += (sender, e) =>
                {
                    // Enable OK if length is valid
                    okButton.Enabled = Module1.IsValidPin(textBox.Text);
                };
                
                // Prevent non-numeric input
                textBox.KeyPress += (sender, e) =>
                {
                    // Allow control characters and digits only
                    if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
                    {
                        // Control characters such as Backspace still pass through. Pasted text
                        // skips KeyPress, which is why the length is checked again after the
                        // dialog closes.
                        e.Handled = true;
                    }
                };
                
                DialogResult result = pinForm.ShowDialog();
                // The PIN is taken before the form is released; the next pass builds a new form.
                string enteredPin = textBox.Text;
                pinForm.Dispose();
                
                if (result == DialogResult.OK)
                {
                    // Validate correct length (fallback verification)
                    if (Module1.IsValidPin(enteredPin))
                    {
                        // Validate PIN
                        if (enteredPin == StringConstants.VALID_PIN)
                        {
                            // Correct PIN - authenticate and reset counter
                            pinVerified = true;
                            // A correct PIN restores the full three tries.
                            remainingAttempts = 3;
                            hasMadeAttempt = true; 
                            return DialogResult.OK;
                        }
                        else
                        {
                            // Only decrement if we have attempts remaining
                            if (remainingAttempts > 0)
                            {
                                // Example: with 3 tries left, two wrong entries leave 1 and show a
                                // retry message. The third wrong entry leaves 0 and falls through
                                // to lockout.
                                remainingAttempts--;
                                
                                if (remainingAttempts > 0)
                                {
                                    // Build the message and show it
                                    string errorMessage = null;
                                    // If no attempt has been recorded, errorMessage stays null and
                                    // the message box shows no text.
                                    if (hasMadeAttempt)
                                    {
                                        errorMessage = string.Format("Invalid PIN. {0} attempts remaining.", 
                                                                   remainingAttempts);
                                    }
                                    MessageBox.Show(errorMessage, 
                                                   "Error",
                                                   MessageBoxButtons.OK,
                                                   MessageBoxIcon.Hand);
                                    
                                    // Clear textbox for next attempt
                                    textBox.Text = "";
                                    
                                    // Show attempts remaining warning
                                    if (remainingAttempts <= 2 && hasMadeAttempt)
                                    {
                                        string attemptsText = string.Format("{0} attempts remaining", remainingAttempts);
                                        errorLabel.Text = attemptsText;
                                    }
                                    
                                    // Don't close dialog - allow retry
                                    continue;
                                }
                            }
                            
                            // No attempts left - enter lockout
                            isLockedOut = true;
                            // The lockout start is kept in ticks (100 ns units) from local time,
                            // for IsInLockout to compare against.
                            lockoutStartTime = DateTime.Now.Ticks;
                            // No return here. The loop goes round again, and IsInLockout decides
                            // whether the lockout dialog is shown.
                            hasMadeAttempt = false;
                        }
                    }
                    else
                    {
                        // Text that fails IsValidPin returns Cancel and does not use up a try.
                        return DialogResult.Cancel;
                    }
                }
                else
                {
                    // Cancel, or closing the form by any other route, clears verification and
                    // returns that result unchanged.
                    pinVerified = false;
                    return result;
                }
            }
        }
        
        /// <summary>
        /// Blocks in a modal dialog with no close box. CountdownState, started here at 60, drives
        /// the one-second ticks.
        /// </summary>
        private static void ShowLockoutDialog()
        {
            // Create a special lockout dialog with:
            // 1. "Product unavailable" message
            // 2. No close button
            Form lockoutDialog = new Form();
            lockoutDialog.Text = "Product Unavailable";
            lockoutDialog.Width = 300;
            lockoutDialog.Height = 200;
            lockoutDialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            lockoutDialog.StartPosition = FormStartPosition.CenterScreen;
            lockoutDialog.MaximizeBox = false;
            lockoutDialog.MinimizeBox = false;
            // Without the control box there is no system close button, so the dialog is closed by
            // CountdownState.
            lockoutDialog.ControlBox = false;  // Hide close button
            
            Label messageLabel = new Label();
            messageLabel.Text = "Product is unavailable";
            messageLabel.Location = new System.Drawing.Point(20, 20);
            messageLabel.AutoSize = true;
            messageLabel.Font = new System.Drawing.Font(messageLabel.Font.FontFamily, 10, System.Drawing.FontStyle.Bold);
            lockoutDialog.Controls.Add(messageLabel);
            
            // Icon
            PictureBox icon = new PictureBox();
            icon.Image = System.Drawing.SystemIcons.Information.ToBitmap();
            icon.SizeMode = PictureBoxSizeMode.CenterImage;
            icon.Location = new System.Drawing.Point(130, 60);
            icon.Size = new System.Drawing.Size(32, 32);
            lockoutDialog.Controls.Add(icon);
            
            Label countdownLabel = new Label();
            countdownLabel.Location = new System.Drawing.Point(20, 120);
            countdownLabel.AutoSize = true;
            countdownLabel.Text = "Try again in 60 seconds";
            lockoutDialog.Controls.Add(countdownLabel);
            
            // Timer for countdown
            Timer countdownTimer = new Timer();
            // One tick each second. Sixty ticks make the one-minute countdown.
            countdownTimer.Interval = 1000;
            
            // Track remaining seconds
            CountdownState state = new CountdownState(countdownLabel, countdownTimer, lockoutDialog, 60);
            countdownTimer.Tick += new EventHandler(state.OnTick);
            
            countdownTimer.Start();
            
            // Application proceeds to show PIN dialog after the lockout dialog closes
            lockoutDialog.ShowDialog();
            // The timer is stopped with the dialog, closed early or not, and the font, the icon
            // bitmap and the dialog are released.
            countdownTimer.Dispose();
            messageLabel.Font.Dispose();
            icon.Image.Dispose();
            lockoutDialog.Dispose();
            
            // Reset lockout state and allow retry
            isLockedOut = false;
            // After a lockout only one try is granted. A wrong PIN then takes the count to 0 and
            // goes straight back to lockout.
            remainingAttempts = 1;
            hasMadeAttempt = false;
        }
    }
}
