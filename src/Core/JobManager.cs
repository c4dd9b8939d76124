namespace DriveArchiverGui.Core;

/// <summary>
/// Owns the app's single heavy job slot. StartHeavy enforces the app
/// invariant that only one heavy job runs at a time by refusing rather
/// than queueing — the UI decides how to surface the refusal.
///
/// Cancellation and termination are NOT this slot's concern: the UI
/// holds the CliJob directly and calls its RequestCancel/Kill.
///
/// ActiveJob is the most recently started heavy job; it is not cleared
/// when that job finishes, so IsBusy checks its Completion instead.
/// </summary>
public sealed class JobManager
{
    private readonly CliRunner _runner;
    private readonly object _lock = new();
    private CliJob? _activeJob;
    private int _activeQueries;

    public JobManager(CliRunner runner)
    {
        _runner = runner;
    }

    public string CliExePath => _runner.CliExePath;

    public CliJob? ActiveJob
    {
        get
        {
            lock (_lock)
            {
                return _activeJob;
            }
        }
    }

    public bool IsBusy
    {
        get
        {
            lock (_lock)
            {
                // A job whose Completion has finished counts as idle even though it stays in
                // _activeJob.
                return _activeJob is { Completion.IsCompleted: false };
            }
        }
    }

    /// <summary>
    /// Raised when a heavy job starts and again (on an arbitrary thread)
    /// once it has finished — the UI uses this, rather than polling, to
    /// refresh its state.
    /// </summary>
    public event EventHandler? ActiveJobChanged;

    /// <summary>
    /// Start a heavy engine under the one-job-at-a-time invariant.
    /// Throws <see cref="InvalidOperationException"/> while another heavy
    /// job is still running.
    /// </summary>
    /// <param name="arguments">subcommand + its options, no "--porcelain".</param>
    public CliJob StartHeavy(IReadOnlyList<string> arguments)
    {
        lock (_lock)
        {
            // Checking and starting happen under one lock, so two callers can never both start a
            // heavy job.
            if (_activeJob is { Completion.IsCompleted: false })
            {
                throw new InvalidOperationException(
                    $"a job is already running: {_activeJob.Description}");
            }

            var job = _runner.Start(arguments);
            _activeJob = job;
            // This fires on a thread-pool thread after the job ends, so handlers must marshal to
            // the UI thread themselves.
            _ = job.Completion.ContinueWith(
                _ => ActiveJobChanged?.Invoke(this, EventArgs.Empty),
                TaskScheduler.Default);
            // Raised while the lock is held. A handler that calls StartHeavy from another thread
            // will wait until this returns.
            ActiveJobChanged?.Invoke(this, EventArgs.Empty);
            return job;
        }
    }

    /// <summary>
    /// Start a quick CLI call that is NOT subject to the one-job-at-a-time
    /// invariant, so it can run concurrently with a heavy job.
    /// <paramref name="arguments"/> are the CLI's subcommand arguments, no
    /// "--porcelain".
    /// </summary>
    public CliJob StartQuery(IReadOnlyList<string> arguments)
    {
        var job = _runner.Start(arguments);
        Interlocked.Increment(ref _activeQueries);
        _ = job.Completion.ContinueWith(
            _ => Interlocked.Decrement(ref _activeQueries),
            TaskScheduler.Default);
        return job;
    }

    /// <summary>True while a job started by <see cref="StartQuery"/> is still running.</summary>
    public bool HasActiveQueries => Volatile.Read(ref _activeQueries) > 0;
}
