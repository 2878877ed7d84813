using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Normero.Core.Observability.Serialization;

namespace Normero.Core.Observability.Sinks;

/// <summary>
/// Writes Signals as JSONL to a file via a background drain task.
///
/// Queue-full policy: when the bounded queue is at capacity, the oldest
/// queued signal is evicted and the newer one enqueued (newest-wins), for
/// every level. The eviction uses a small TryTake/TryAdd pair rather than a
/// lock-free ring buffer to keep the code straightforward; it only fires
/// under sustained overload.
/// </summary>
public sealed class FileSink : ISink
{
    private readonly string _path;
    private readonly BlockingCollection<Signal> _queue;
    private readonly Task _drainTask;
    private readonly CancellationTokenSource _cts = new();
    private readonly int _capacity;

    /// <summary>
    /// Signals queued but not yet written and flushed by the drain loop.
    /// </summary>
    private long _inFlight;

    /// <summary>
    /// Per-sink flush gate. Serializes concurrent <see cref="FlushAsync"/>
    /// callers so at most one hold window runs at a time. The drain loop does
    /// not acquire this lock, so emissions stay non-blocking.
    /// </summary>
    private readonly SemaphoreSlim _flushGate = new(1, 1);

    public FileSink(string path, int capacity = 4096)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
        // capacity is passed to BlockingCollection, which rejects values below 1.
        _capacity = capacity;

        // Ensure the parent directory exists.
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        _queue = new BlockingCollection<Signal>(capacity);
        // The drain task starts in the constructor and owns the file for the sink's lifetime.
        _drainTask = Task.Run(() => DrainAsync(_cts.Token));
    }

    /// <inheritdoc />
    public void Emit(Signal signal)
    {
        // Critical signals (Warn and above, or Crash): if the queue is full,
        // pop the oldest queued signal off the head and push the newer one.
        if ((int)ExtractLevel(signal) >= (int)LogLevel.WARN || signal.Kind == SignalKind.Crash)
        {
            if (_queue.TryAdd(signal))
            {
                Interlocked.Increment(ref _inFlight);
                return;
            }

            // Queue full — evict the oldest signal. If the drain task frees a
            // slot between our TryTake and TryAdd, one extra signal is lost,
            // which newest-wins tolerates.
            if (_queue.TryTake(out _)) Interlocked.Decrement(ref _inFlight); // drop oldest
            // If another producer filled the freed slot first, this TryAdd fails and the signal is
            // silently dropped.
            if (_queue.TryAdd(signal)) Interlocked.Increment(ref _inFlight);
            return;
        }

        // Non-critical (Info/Debug): on a full queue, evict the oldest signal
        // as well and enqueue this one.
        if (_queue.TryAdd(signal))
        {
            Interlocked.Increment(ref _inFlight);
        }
        else
        {
            if (_queue.TryTake(out _)) Interlocked.Decrement(ref _inFlight);
            if (_queue.TryAdd(signal)) Interlocked.Increment(ref _inFlight);
        }
    }

    /// <summary>
    /// Only log payloads carry a level; every other kind counts as INFO, so metrics are never
    /// critical here.
    /// </summary>
    private static LogLevel ExtractLevel(Signal s) =>
        s.Payload is LogPayload log ? log.Level : LogLevel.INFO;

    private async Task DrainAsync(CancellationToken ct)
    {
        try
        {
            // One FileStream + StreamWriter held open for the drain task's
            // lifetime; each batch is flushed once after it is written.
            using var stream = new FileStream(
                _path,
                FileMode.Append,
                FileAccess.Write,
                FileShare.Read,
                bufferSize: 8192,
                useAsync: true);
            // UTF-8 without BOM so every appended line is plain JSONL, even when a new run appends
            // to an existing file.
            using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
            {
                NewLine = "\n",
                AutoFlush = false,
            };

            // Exits once CompleteAdding has been called and the queue is empty, letting
            // DisposeAsync drain the remaining signals.
            while (!ct.IsCancellationRequested && !_queue.IsCompleted)
            {
                Signal signal;
                try
                {
                    signal = _queue.Take(ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (InvalidOperationException)
                {
                    // Take throws InvalidOperationException when adding is complete and the queue
                    // is empty; that ends the loop.
                    break;
                }

                long batch = 1;
                try
                {
                    var line = SignalSerializer.ToJsonLine(signal);
                    await writer.WriteLineAsync(line).ConfigureAwait(false);
                }
                catch
                {
                    // Serialization and writing are best-effort — a malformed
                    // signal or failed write loses that line, never the drain task.
                }

                // Drain any remaining signals the producers have queued before
                // flushing the batch.
                while (_queue.TryTake(out var pending))
                {
                    batch++;
                    try
                    {
                        var pendingLine = SignalSerializer.ToJsonLine(pending);
                        await writer.WriteLineAsync(pendingLine).ConfigureAwait(false);
                    }
                    catch
                    {
                        continue;
                    }
                }

                try
                {
                    await writer.FlushAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Ignore — the next batch flushes again.
                }
                Interlocked.Add(ref _inFlight, -batch);
            }
        }
        catch (OperationCanceledException)
        {
            // normal shutdown
        }
        catch
        {
            // Final safety net — swallow and exit. We must not surface drain
            // task failures to Rhino's main thread.
        }
    }

    /// <inheritdoc />
    public async Task FlushAsync(CancellationToken ct)
    {
        // Waits in 50 ms steps until the drain loop, which writes and flushes
        // each batch on its own, has written the tail of the queue.
        // _flushGate serializes flushers; SemaphoreSlim lets waiters through
        // one at a time, so back-to-back flushes each wait in turn.
        await _flushGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Returns once every queued signal has been written and flushed, or the drain loop
            // has exited.
            while (Interlocked.Read(ref _inFlight) > 0 && !_drainTask.IsCompleted)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(50), ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _flushGate.Release();
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // CompleteAdding first so the drain loop writes what is queued and stops; Emit after this
        // throws out of TryAdd.
        _queue.CompleteAdding();
        try
        {
            // Bounded wait — if the drain task doesn't finish cleanly within a
            // couple of seconds, we let it lie rather than hang Rhino's unload.
            await Task.WhenAny(_drainTask, Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false);
        }
        catch
        {
        }
        // Cancellation after the bounded wait stops a drain task that was still blocked or
        // writing.
        _cts.Cancel();
        _cts.Dispose();
        _queue.Dispose();
        _flushGate.Dispose();
    }
}
