/*
 * A WPF user control that shows license-check progress, locked states and a six-digit code entry
 * panel, and raises events for its host to act on. The host calls SetStatus while checking,
 * ShowLocked when access is refused, and ShowCodeEntry to open the code panel. Clicks and Enter
 * are forwarded as RetryRequested, ResetRequested, ViewPlansRequested or CodeSubmitted, which
 * carries the digits only. SetBusy toggles all inputs together, and SetStatus and ShowLocked
 * re-enable them.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JalteTo.App.Overlays
{
    public partial class LicenseCheckOverlay : UserControl
    {
        public event System.Action? RetryRequested;
        public event System.Action? ResetRequested;
        public event System.Action? ViewPlansRequested;
        public event System.Action<string>? CodeSubmitted;

        public LicenseCheckOverlay()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns to a checking state by hiding reset, plans and the code panel, so a stale code
        /// entry disappears.
        /// </summary>
        public void SetStatus(string message, bool showRetry = false)
        {
            LicenseHeader.Title = "Checking license…";
            StatusText.Text = message;
            RetryButton.Visibility = Show(showRetry);
            ResetButton.Visibility = Visibility.Collapsed;
            PlansButton.Visibility = Visibility.Collapsed;
            CodePanel.Visibility = Visibility.Collapsed;
            SetBusy(false);
        }

        public void ShowLocked(string title, string message, bool canReset, bool showPlans)
        {
            LicenseHeader.Title = title;
            StatusText.Text = message;
            RetryButton.Visibility = Visibility.Visible;
            // Reset stays hidden while the code panel is open, since ShowCodeEntry replaced it
            // there; the panel itself survives only when canReset is true.
            ResetButton.Visibility = Show(canReset && CodePanel.Visibility != Visibility.Visible);
            PlansButton.Visibility = Show(showPlans);
            if (!canReset)
                CodePanel.Visibility = Visibility.Collapsed;
            SetBusy(false);
        }

        /// <summary>
        /// Leaves the busy state alone, so after SetBusy(true) the code box stays disabled until
        /// SetBusy(false) is called.
        /// </summary>
        public void ShowCodeEntry(string hint)
        {
            CodeHint.Text = hint;
            CodeError.Visibility = Visibility.Collapsed;
            CodeBox.Text = string.Empty;
            CodePanel.Visibility = Visibility.Visible;
            ResetButton.Visibility = Visibility.Collapsed;
            CodeBox.Focus();
        }

        public void ShowCodeError(string message)
        {
            CodeError.Text = message;
            CodeError.Visibility = Visibility.Visible;
        }

        public void ShowNotice(string message)
        {
            StatusText.Text = message;
        }

        /// <summary>
        /// While busy is true, disabled buttons raise no Click and the disabled code box gets no
        /// Enter key.
        /// </summary>
        public void SetBusy(bool busy)
        {
            RetryButton.IsEnabled = !busy;
            ResetButton.IsEnabled = !busy;
            PlansButton.IsEnabled = !busy;
            VerifyButton.IsEnabled = !busy;
            ResendButton.IsEnabled = !busy;
            CodeBox.IsEnabled = !busy;
        }

        private void Retry_Click(object sender, RoutedEventArgs e) => RetryRequested?.Invoke();
        private void Reset_Click(object sender, RoutedEventArgs e) => ResetRequested?.Invoke();
        private void Plans_Click(object sender, RoutedEventArgs e) => ViewPlansRequested?.Invoke();

        private void Verify_Click(object sender, RoutedEventArgs e) => SubmitCode();

        private void CodeBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SubmitCode();
                // Marking Enter handled stops it from bubbling further up the tree.
                e.Handled = true;
            }
        }

        private void SubmitCode()
        {
            // Keeps only digit characters, so "123 456" or "123-456" both become "123456"; null
            // text counts as empty.
            var digits = new string((CodeBox.Text ?? string.Empty).Where(char.IsDigit).ToArray());
            // Exactly six digits are required: "12345" or "1234567" shows the error and raises no
            // event.
            if (digits.Length != 6)
            {
                ShowCodeError("Enter the 6 digits from the email.");
                return;
            }

            CodeError.Visibility = Visibility.Collapsed;
            CodeSubmitted?.Invoke(digits);
        }

        /// <summary>
        /// Collapsed rather than Hidden, so hidden elements take no layout space.
        /// </summary>
        private static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
    }
}
