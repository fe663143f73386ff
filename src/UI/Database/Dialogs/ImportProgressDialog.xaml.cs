using System;
using System.Threading;
using System.Windows;

using brimeVel.Client.Core.Database;

namespace brimeVel.Client.UI.Database.Dialogs
{
    /// <summary>
    /// Dialog that runs an async import operation and shows live progress.
    /// Call with a Func that receives IProgress&lt;ImportProgress&gt; + CancellationToken.
    /// </summary>
    public partial class ImportProgressDialog : ThemedWindow
    {
        /// <summary>
        /// One source for the dialog's life; cancelling it is how both the button and closing stop
        /// the import.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        private readonly Func<IProgress<ImportProgress>, CancellationToken, System.Threading.Tasks.Task> _importFunc;

        private bool _finished = false;

        /// <summary>Constructor.</summary>
        /// <param name="importFunc">Async delegate to run.</param>
        /// <param name="windowTitle">Optional window title override.</param>
        public ImportProgressDialog(
            Func<IProgress<ImportProgress>, CancellationToken, System.Threading.Tasks.Task> importFunc,
            string windowTitle = "Import from LegendHUB")
        {
            InitializeComponent();
            Title = windowTitle;
            _importFunc = importFunc;
            // The import starts on Loaded so the window is shown before work begins.
            Loaded += (_, _) => RunImport();
        }

        /// <summary>
        /// async void is the top-level handler here, so every exception is caught below and shown
        /// in the dialog, never rethrown.
        /// </summary>
        private async void RunImport()
        {
            // Progress is created on the UI thread, so this callback runs there and can touch
            // controls directly.
            var progress = new Progress<ImportProgress>(p =>
            {
                StatusBlock.Text = p.Done
                    ? $"Done! {p.Imported:N0} items imported."
                    : $"Page {p.Page} — {p.Imported:N0} items imported so far...";

                if (p.Done)
                {
                    ProgressBar.IsIndeterminate = false;
                    ProgressBar.Value = 100;
                    CancelButton.Content = "Close";
                    // Once finished, the button closes the dialog instead of cancelling.
                    _finished = true;
                }
            });

            try
            {
                await _importFunc(progress, _cts.Token);
            }
            catch (OperationCanceledException)
            {
                StatusBlock.Text = "Import cancelled.";
                ProgressBar.IsIndeterminate = false;
                CancelButton.Content = "Close";
                // Cancel disabled the button; as Close it is used again.
                CancelButton.IsEnabled = true;
                _finished = true;
            }
            catch (Exception ex)
            {
                StatusBlock.Text = $"Error: {ex.Message}";
                ProgressBar.IsIndeterminate = false;
                CancelButton.Content = "Close";
                _finished = true;
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            if (_finished)
            {
                DialogResult = true;
                return;
            }

            // The button is disabled until the import ends; the cancellation catch then enables it
            // as Close.
            _cts.Cancel();
            CancelButton.IsEnabled = false;
            StatusBlock.Text = "Cancelling...";
        }

        protected override void OnClosed(EventArgs e)
        {
            // Closing mid-import still signals cancellation to the running delegate.
            _cts.Cancel();
            base.OnClosed(e);
        }
    }
}
