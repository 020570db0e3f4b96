using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace RenvaRix.UI.Views
{
    /// <summary>
    /// Progress of a batch run. It lives on its own UI thread, so it stays live
    /// while the calling thread places bars; the caller polls CancelRequested.
    /// </summary>
    public partial class BatchProgressWindow : Window
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private volatile bool _cancel;
        private bool _finished;

        public bool CancelRequested => _cancel;

        private BatchProgressWindow() { InitializeComponent(); }

        /// <summary>Creates and shows the window on a new STA thread and returns once it is up.</summary>
        public static BatchProgressWindow CreateOnOwnThread(IntPtr owner)
        {
            BatchProgressWindow w = null;
            using var ready = new ManualResetEventSlim();
            var t = new Thread(() =>
            {
                w = new BatchProgressWindow();
                if (owner != IntPtr.Zero) new WindowInteropHelper(w).Owner = owner;
                w.Show();
                ready.Set();
                Dispatcher.Run();
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            ready.Wait();
            return w;
        }

        public void UpdateProgress(int current, int total, int percent, string text)
        {
            var elapsed = _clock.Elapsed;
            string eta = current > 0 && current < total
                ? $"  ·  about {TimeSpan.FromSeconds(elapsed.TotalSeconds / current * (total - current)):mm\\:ss} left"
                : "";
            Dispatcher.BeginInvoke(() =>
            {
                StatusText.Text = text;
                Bar.Value = percent;
                CountText.Text = $"{current} of {total}{eta}";
            });
        }

        /// <summary>Shows the final text; the Cancel button becomes Close.</summary>
        public void Finish(string text)
        {
            Dispatcher.BeginInvoke(() =>
            {
                _finished = true;
                StatusText.Text = text;
                Bar.Value = 100;
                CancelButton.Content = "Close";
            });
        }

        /// <summary>Closes the window and ends its UI thread.</summary>
        public void ShutdownThread()
        {
            try { Dispatcher.Invoke(Close); }
            finally { Dispatcher.InvokeShutdown(); }
        }

        /// <summary>Closing the window before the run ends cancels the run.</summary>
        protected override void OnClosed(EventArgs e)
        {
            if (!_finished) _cancel = true;
            base.OnClosed(e);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (_finished) { Close(); return; }
            _cancel = true;
            CancelButton.IsEnabled = false;
            StatusText.Text = "Cancelling after the current element…";
        }
    }
}
