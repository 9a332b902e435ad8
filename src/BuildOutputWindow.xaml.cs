using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Sm64DecompLevelViewer.Services;
using Sm64DecompLevelViewer.Services.Build;

namespace Sm64DecompLevelViewer
{
    /// <summary>
    /// Custom window to display build progress and output
    /// </summary>
    public partial class BuildOutputWindow : Window
    {
        private readonly string _projectRoot;
        private readonly AppSettings _settings;
        private readonly string? _gitUrlToClone;
        private readonly bool _isRevertMode;
        private readonly List<string>? _bakFilesToRestore;
        private readonly bool _runGitRevert;
        private BuildWorkflow? _workflow;
        /// <summary>
        /// False until a workflow exists, so a window closed before Loaded reports failure.
        /// </summary>
        private bool _isBuildSuccessful => _workflow?.IsSuccessful ?? false;
        public bool IsSuccessful => _isBuildSuccessful;

        // Marshaling pattern: the workflow (worker thread) enqueues a BuildProgress
        // and signals the UI; the UI drains the queue and applies updates to controls.
        private readonly ConcurrentQueue<BuildProgress> _updates = new ConcurrentQueue<BuildProgress>();
        private int _flushScheduled;

        public BuildOutputWindow(string projectRoot, AppSettings settings)
        {
            InitializeComponent();
            _projectRoot = projectRoot;
            _settings = settings;
            _gitUrlToClone = null;

            // Each constructor wires exactly one job to Loaded, so the window runs one job per
            // instance.
            Loaded += async (s, e) => await StartBuildAsync();
        }

        public BuildOutputWindow(string projectRoot, string gitUrlToClone)
        {
            InitializeComponent();
            _projectRoot = projectRoot;
            // Only the build path hands settings to the workflow; the clone and revert paths pass
            // this placeholder.
            _settings = null!;
            _gitUrlToClone = gitUrlToClone;

            Loaded += async (s, e) => await StartCleanAndCloneAsync();
        }

        /// <summary>
        /// A null list is passed through unchanged to the workflow.
        /// </summary>
        public BuildOutputWindow(string projectRoot, List<string>? bakFilesToRestore, bool runGitRevert)
        {
            InitializeComponent();
            _projectRoot = projectRoot;
            _settings = null!;
            _gitUrlToClone = null;
            _isRevertMode = true;
            _bakFilesToRestore = bakFilesToRestore;
            _runGitRevert = runGitRevert;

            Loaded += async (s, e) => await StartRevertSourceAsync();
        }

        // Legacy constructor for backward compatibility
        public BuildOutputWindow(string projectRoot, bool isRevertMode) : this(projectRoot, null, isRevertMode)
        {
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private Task StartBuildAsync() => Workflow.StartBuildAsync();

        private Task StartCleanAndCloneAsync() => Workflow.StartCleanAndCloneAsync();

        private Task StartRevertSourceAsync() => Workflow.StartRevertSourceAsync();

        /// <summary>
        /// Created lazily on first use, after the constructor has set every field the workflow
        /// reads.
        /// </summary>
        private BuildWorkflow Workflow =>
            _workflow ??= new BuildWorkflow(
                _projectRoot,
                _settings,
                _gitUrlToClone,
                _bakFilesToRestore,
                _runGitRevert,
                Report);

        /// <summary>
        /// Progress sink handed to the workflow. May run on worker threads; it never
        /// touches WPF controls directly — it enqueues the update and marshals to the
        /// dispatcher once per burst of messages.
        /// </summary>
        private void Report(BuildProgress update)
        {
            _updates.Enqueue(update);
            // Only the caller that flips the flag from 0 to 1 posts a flush, so a burst of reports
            // from any number of threads queues a single dispatcher callback.
            if (Interlocked.Exchange(ref _flushScheduled, 1) == 0)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(FlushUpdates));
            }
        }

        /// <summary>
        /// Applies all queued updates. Batched so a flood of build output costs one
        /// dispatcher hop instead of one per line.
        /// </summary>
        private void FlushUpdates()
        {
            var batch = new System.Text.StringBuilder();
            // Updates apply in queue order, so when one batch holds several titles, statuses or
            // CanClose values, the last one wins.
            while (_updates.TryDequeue(out var update))
            {
                if (update.Title != null) HeaderTitleText.Text = update.Title;
                if (update.Status != null) StatusText.Text = update.Status;
                // Log text is appended as given; any line breaks must already be in the reported
                // strings.
                if (update.Log != null) batch.Append(update.Log);
                if (update.CanClose.HasValue) CloseButton.IsEnabled = update.CanClose.Value;
                if (update.Tone.HasValue)
                {
                    // Any tone other than Success paints the status bar red.
                    MainStatusBar.Background = new System.Windows.Media.SolidColorBrush(
                        update.Tone.Value == BuildTone.Success
                            ? System.Windows.Media.Color.FromRgb(40, 167, 69)
                            : System.Windows.Media.Color.FromRgb(220, 53, 69));
                }
            }

            if (batch.Length > 0)
            {
                // One AppendText per flush keeps the text box from re-laying out once per line of
                // build output.
                LogTextBox.AppendText(batch.ToString());
                LogScrollViewer.ScrollToEnd();
            }

            // Reset the flag, then reschedule if more arrived during the flush so no
            // update is ever stranded.
            Interlocked.Exchange(ref _flushScheduled, 0);
            // Re-check after clearing the flag: a report that enqueued while the flag was still 1
            // posted nothing, so without this its update would wait for the next report.
            if (!_updates.IsEmpty && Interlocked.Exchange(ref _flushScheduled, 1) == 0)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(FlushUpdates));
            }
        }
    }
}
