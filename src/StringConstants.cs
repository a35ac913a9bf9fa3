using System;
using System.Windows.Forms;

namespace TesterCicada
{
    /// <summary>
    /// Provides centralized access to all user-facing string constants
    /// used throughout the application for UI text and messages
    /// </summary>
    public static class StringConstants
    {
        #region Product Unavailable Dialog
        /// <summary>
        /// Title text for product unavailable message box
        /// </summary>
        public static string PRODUCT_UNAVAILABLE => "Product Unavailable";

        /// <summary>
        /// Main message text for product unavailable dialog
        /// </summary>
        public static string PRODUCT_ISUNAVAILABLE => "Product is unavailable";

        /// <summary>
        /// Timeout message for countdown dialog
        /// </summary>
        public static string TIME_OUT => "Try again in 60 seconds";

        /// <summary>
        /// PIN entry dialog title
        /// </summary>
        public static string PIN_CODE => "PIN Code";

        /// <summary>
        /// PIN entry prompt text
        /// </summary>
        public static string PIN_VALIDATIONMSG => "Enter PIN (4-6 digits):";

        /// <summary>
        /// Lockout attempts message format
        /// </summary>
        public static string LOCKOUT_ATTEMPTS => "{0} attempts remaining";

        /// <summary>
        /// Lockout re attempts message format
        /// </summary>
        public static string LOCKOUT_REATTEMPTS => "Try again in {0} seconds";

        /// <summary>
        /// Valid PIN code, from the TESTER_ACCESS_PIN setting; null, and no PIN valid, when unset
        /// </summary>
        public static string VALID_PIN => Environment.GetEnvironmentVariable("TESTER_ACCESS_PIN");

        /// <summary>
        /// Show PIN option text
        /// </summary>
        public static string SHOW_PIN => "Show PIN";

        /// <summary>
        /// Invalid pin error message
        /// </summary>
        public static string INVALID_PINMSG => "Invalid PIN. {0} attempts remaining.";

        /// <summary>
        /// PIN entry dialog ok button
        /// </summary>
        public static string OK_MSG => "OK";

        /// <summary>
        /// PIN entry dialog cancel button
        /// </summary>
        public static string CANCEL_MSG => "Cancel";

        /// <summary>
        /// PIN entry dialog ok butto name
        /// </summary>
        public static string OK_NAME => "okButton";

        /// <summary>
        /// PIN entry Error
        /// </summary>
        public static string ERROR => "Error";
        #endregion
    }

    /// <summary>
    /// State holder for the countdown dialog to track remaining time and UI components
    /// Stores references needed by the timer callback to update the display and close the dialog
    /// </summary>
    internal class CountdownState
    {
        /// <summary>
        /// Label control that displays the countdown text to the user
        /// </summary>
        private Label CountdownLabel;

        /// <summary>
        /// Timer control that triggers periodic countdown updates
        /// </summary>
        private Timer Timer;

        /// <summary>
        /// Dialog form that will be closed when countdown reaches zero
        /// </summary>
        private Form Dialog;

        /// <summary>
        /// Number of seconds remaining before the lockout expires and timeout occurs
        /// </summary>
        private int RemainingSeconds;

        /// <summary>
        /// Initializes a new instance of the CountdownState class with the specified UI controls and initial countdown value
        /// </summary>
        /// <param name="label">Label control for displaying countdown text</param>
        /// <param name="timer">Timer control for periodic updates</param>
        /// <param name="dialog">Dialog form to close on timeout</param>
        /// <param name="seconds">Initial number of seconds to count down from</param>
        public CountdownState(Label label, Timer timer, Form dialog, int seconds)
        {
            // The label, timer and dialog are kept so the tick handler can update and close the
            // dialog without any other reference.
            CountdownLabel = label;
            Timer = timer;
            Dialog = dialog;
            RemainingSeconds = seconds;
        }

        /// <summary>
        /// Timer callback that decrements the countdown and updates the display
        /// Automatically closes dialog with timeout indication when countdown reaches zero
        /// </summary>
        /// <param name="sender">Event sender (Timer control)</param>
        /// <param name="e">Event arguments</param>
        public void OnTick(object sender, EventArgs e)
        {
            // Decrements before display, so a start of 60 first shows 59, and the dialog closes on
            // the tick that reaches 0.
            RemainingSeconds--;
            CountdownLabel.Text = $"Try again in {RemainingSeconds} seconds";
            // The check is <= 0 rather than == 0, so a start value of 0 or less also closes the
            // dialog on the first tick.
            if (RemainingSeconds <= 0)
            {
                // The timer is stopped before closing so no further tick touches the disposed
                // label.
                Timer.Stop();
                // OK here means the countdown expired, not that the user confirmed; callers must
                // read it that way.
                Dialog.DialogResult = DialogResult.OK; // Indicates timeout
                Dialog.Close();
            }
        }
    }
}
