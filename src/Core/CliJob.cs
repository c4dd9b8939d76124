using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Channels;

namespace DriveArchiverGui.Core;

/// <summary>
/// One running `archivehive-cli --porcelain` job. Stdout lines are parsed
/// by CliEvent.TryParse and surfaced, in order, on <see cref="Events"/>.
/// Stderr lines become StderrEvents so they can be shown in the job log.
///
/// `_cancelLock` makes a cancel request take effect at most once. A cancel
/// arriving once the child has exited is deliberately not honored — the
/// job is already over.
/// </summary>
public sealed class CliJob
{
    /// <summary>
    /// Bounds the wait between a successful cancel signal and the forced kill of the whole process
    /// tree.
    /// </summary>
    public static readonly TimeSpan CancelEscalationTimeout = TimeSpan.FromSeconds(30);

    private readonly object _cancelLock = new();
    private readonly Process _process;
    private readonly Channel<CliEvent> _channel;
    /// <summary>
    /// int.MinValue means no DoneEvent has been seen yet. It is volatile because the stdout pump
    /// writes it and FinishAsync reads it on another thread.
    /// </summary>
    private volatile int _doneEventExitCode = int.MinValue;
    /// <summary>
    /// Guarded by _cancelLock. Once set it is never cleared, so a second RequestCancel returns
    /// without doing anything.
    /// </summary>
    private bool _cancelRequested;

    /// <summary>
    /// Human-readable description of what was started (command + args).
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// Parsed protocol events plus synthetic StderrEvents, in order.
    /// Completes (reader.Completion) after stdout, stderr, and exit are
    /// all handled.
    /// </summary>
    public ChannelReader<CliEvent> Events => _channel.Reader;

    /// <summary>
    /// Completes with the process exit code once both pipes have reached
    /// end-of-stream; a pipe read error is treated as end-of-stream.
    /// </summary>
    public Task<int> Completion { get; }

    public int ProcessId => _process.Id;
    /// <summary>
    /// True also once FinishAsync has disposed the process, when Process.HasExited itself throws.
    /// </summary>
    public bool HasExited
    {
        get
        {
            try
            {
                return _process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
        }
    }
    public bool CancelRequested
    {
        get { lock (_cancelLock) return _cancelRequested; }
    }

    /// <summary>
    /// Ask the CLI to pause or resume by signalling its named control Event
    /// (`archivehive-pause-<pid>` / `archivehive-resume-<pid>`). Returns false
    /// when the process has exited or the Event is unavailable.
    /// </summary>
    public bool RequestPause() => SignalControlEvent("pause");

    public bool RequestResume() => SignalControlEvent("resume");

    /// <summary>
    /// The CLI creates the named Event only while it runs, so a missing Event or an access refusal
    /// both give false instead of throwing.
    /// </summary>
    private bool SignalControlEvent(string action)
    {
        if (HasExited)
        {
            return false;
        }

        try
        {
            // The "Local\" prefix scopes the name to the current session, and the pid keeps the
            // Events of concurrent jobs apart.
            if (EventWaitHandle.TryOpenExisting(
                $@"Local\archivehive-{action}-{_process.Id}",
                out var handle))
            {
                using (handle)
                {
                    return handle.Set();
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
        }

        return false;
    }

    /// <summary>
    /// Start `cliExePath --porcelain args...` with stdout and stderr
    /// both read asynchronously. Events produced before the caller
    /// starts reading are buffered in the channel.
    /// </summary>
    public static CliJob Start(string cliExePath, IReadOnlyList<string> arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = cliExePath,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true,
        };
        // --porcelain always comes first, so callers pass only the subcommand and its options.
        psi.ArgumentList.Add("--porcelain");
        foreach (var argument in arguments)
        {
            psi.ArgumentList.Add(argument);
        }

        return StartRaw(
            psi,
            description: string.Join(" ", arguments));
    }

    /// <summary>
    /// Like <see cref="Start"/> but runs an arbitrary process start info
    /// rather than the CLI. Stdout and stderr are still streamed and parsed,
    /// so errors reach the job log.
    /// </summary>
    public static CliJob StartRaw(ProcessStartInfo psi, string description)
    {
        // These four settings are forced even when the caller set them otherwise, because the
        // pumps need redirected pipes and redirection requires UseShellExecute false.
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.CreateNoWindow = true;

        var process = new Process { StartInfo = psi };
        if (!process.Start())
        {
            throw new InvalidOperationException($"failed to start {psi.FileName}");
        }

        // The constructor starts the pumps right away, so nothing the child writes can fill its
        // pipe before a reader is attached.
        return new CliJob(process, description);
    }

    /// <summary>
    /// Request cooperative cancellation: signal the named cancel Event
    /// `archivehive-cancel-<pid>` that the CLI registers, so the CLI stops
    /// and exits 4.
    ///
    /// Falls back to killing the process tree only when the Event is
    /// unavailable (stale CLI, or opening it fails).
    /// If the graceful stop hasn't completed within
    /// <see cref="CancelEscalationTimeout"/>, the tree is killed.
    /// </summary>
    public void RequestCancel()
    {
        // The flag is set before the exit check, so a cancel that arrives after exit still uses up
        // the one allowed request.
        lock (_cancelLock)
        {
            if (_cancelRequested)
            {
                return;
            }
            _cancelRequested = true;
        }

        if (HasExited)
        {
            return;
        }

        var signaled = false;
        try
        {
            if (EventWaitHandle.TryOpenExisting(
                $@"Local\archivehive-cancel-{_process.Id}",
                out var handle))
            {
                using (handle)
                {
                    // Set returning false counts as a failed signal and falls through to Kill.
                    signaled = handle.Set();
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
        }

        if (!signaled)
        {
            // Stale CLI or Event unavailable — kill rather than hang forever.
            Kill();
            return;
        }

        // Arm a hard-kill timer only after Event signaling succeeded. If the
        // graceful stop already finished, the process has exited and this
        // simply never fires.
        _ = EscalateAsync();
    }

    public void Kill()
    {
        try
        {
            if (!_process.HasExited)
            {
                // entireProcessTree also ends any helpers the CLI started, not just the CLI
                // process itself.
                _process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
            // Raced with exit.
        }
    }

    /// <summary>
    /// Kill the process tree if the graceful stop did not complete in
    /// time.
    /// </summary>
    private async Task EscalateAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(CancelEscalationTimeout);
            // Exiting within the timeout ends the task normally. Only the timeout reaches the
            // catch below.
            await _process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The timeout notice is written as a StderrEvent so it shows in the job log with the
            // CLI's own stderr lines.
            _channel.Writer.TryWrite(
                new StderrEvent("[gui] graceful cancel timed out; terminating the process"));
            Kill();
        }
    }

    private CliJob(Process process, string description)
    {
        _process = process;
        Description = description;
        // Two pumps plus EscalateAsync all write to the channel, so SingleWriter must stay false.
        _channel = Channel.CreateUnbounded<CliEvent>(new UnboundedChannelOptions
        {
            SingleReader = false,
            SingleWriter = false,
        });

        var stdoutPump = PumpAsync(
            process.StandardOutput,
            line =>
            {
                var parsed = CliEvent.TryParse(line);
                // Latch the authoritative exit status (a CLI build that emits it)
                // so a lost child-process wakeup cannot strand the job.
                if (parsed is DoneEvent done)
                {
                    // Only the last DoneEvent is kept. FinishAsync uses it to decide whether to
                    // bound its wait for process exit.
                    _doneEventExitCode = done.ExitCode;
                }
                _channel.Writer.TryWrite(parsed);
            });

        var stderrPump = PumpAsync(
            process.StandardError,
            line => _channel.Writer.TryWrite(new StderrEvent(line)));

        Completion = FinishAsync(stdoutPump, stderrPump);
    }

    private static async Task PumpAsync(StreamReader reader, Action<string> onLine)
    {
        while (true)
        {
            string? line;
            try
            {
                line = await reader.ReadLineAsync().ConfigureAwait(false);
            }
            catch (IOException)
            {
                // Pipe closed while reading — treat as EOF.
                break;
            }

            if (line is null)
            {
                break;
            }

            // Blank lines are dropped without producing an event.
            if (line.Length == 0)
            {
                continue;
            }

            onLine(line);
        }
    }

    private async Task<int> FinishAsync(Task stdout, Task stderr)
    {
        // The channel completes only after both pumps have drained, so no event is ever written
        // after TryComplete.
        await Task.WhenAll(stdout, stderr).ConfigureAwait(false);

        if (_doneEventExitCode != int.MinValue)
        {
            // The CLI has already delivered its own exit status. Join process
            // cleanup, but never strand terminal job state behind an unsignalled
            // child-process wait.
            var exited = _process.WaitForExitAsync();
            // Waits for the process exit for at most 5 s. If the wait times out, the code falls
            // back to the DoneEvent's exit code.
            var first = await Task.WhenAny(exited, Task.Delay(5000)).ConfigureAwait(false);
            var code = first == exited ? _process.ExitCode : _doneEventExitCode;
            _channel.Writer.TryComplete();
            if (first == exited)
            {
                _process.Dispose();
            }
            return code;
        }

        // Without a DoneEvent the real exit code is the only status, so this wait has no time
        // limit.
        await _process.WaitForExitAsync().ConfigureAwait(false);
        var exitCode = _process.ExitCode;
        _channel.Writer.TryComplete();
        _process.Dispose();
        return exitCode;
    }
}
