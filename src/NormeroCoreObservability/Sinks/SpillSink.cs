/*
 * Appends each signal as one newline-terminated JSON line to numbered otlp-NNNNN.ndjson files in
 * one directory. It rolls to the next file when a line would push the current file past the byte
 * cap. The constructor scans existing files and starts one past the highest index found. Emit
 * serialises outside the lock; then, under the lock, it opens the current file lazily, rolls if
 * needed and writes. FlushAsync and DisposeAsync take the same lock. Serialisation and write
 * failures are swallowed and the signal is dropped.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Normero.Core.Observability.Serialization;

namespace Normero.Core.Observability.Sinks
{
    /// <summary>
    /// Disk-spill sink: every signal is written as one NDJSON line into
    /// local files in the pending-upload directory.
    ///
    /// File rolling: each file is capped at
    /// <see cref="DefaultBytesPerFile"/> bytes; the sink monotonically rolls
    /// over to the next index. Filenames are zero-padded.
    /// </summary>
    public sealed class SpillSink : ISink
    {
        /// <summary>4 MiB.</summary>
        public const long DefaultBytesPerFile = 4 * 1024 * 1024;

        private readonly string _dir;
        /// <summary>
        /// The cap counts UTF-8 bytes plus one LF per line.
        /// </summary>
        private readonly long _bytesPerFile;

        /// <summary>
        /// Both stay null between files. EnsureOpen sets them, and Roll and DisposeAsync clear
        /// them.
        /// </summary>
        private FileStream? _stream;
        private StreamWriter? _writer;
        private int _fileIndex;
        /// <summary>
        /// Tracks bytes counted by the sink itself rather than the stream's length; it is reset to
        /// 0 whenever a file is opened.
        /// </summary>
        private long _currentBytes;
        private bool _disposed;
        private readonly object _lock = new();

        public SpillSink(string pendingUploadDir, long? bytesPerFile = null)
        {
            _dir = pendingUploadDir ?? throw new ArgumentNullException(nameof(pendingUploadDir));
            _bytesPerFile = bytesPerFile ?? DefaultBytesPerFile;
            Directory.CreateDirectory(_dir);
            // For example, a directory holding otlp-00000 and otlp-00007 starts this sink at index
            // 8.
            _fileIndex = NextFileIndex();
        }

        /// <summary>Directory the sink writes into.</summary>
        public string DirectoryPath => _dir;

        /// <summary>Index of the file we're currently writing.</summary>
        public int CurrentFileIndex
        {
            get { lock (_lock) return _fileIndex; }
        }

        public void Emit(Signal signal)
        {
            // Cheap check outside the lock; it is repeated inside the lock because DisposeAsync
            // may run in between.
            if (_disposed) return;
            string line;
            try
            {
                line = SignalSerializer.ToJsonLine(signal);
            }
            catch
            {
                // A serialisation failure must never propagate.
                return;
            }

            lock (_lock)
            {
                if (_disposed) return;
                EnsureOpen();
                int bytes = Encoding.UTF8.GetByteCount(line) + 1; // + LF
                // With the 4 MiB cap, a file at 4,194,300 bytes receiving a 100-byte line rolls
                // first. A line larger than the cap rolls past the just-opened empty file and is
                // still written whole into the next one.
                if (_currentBytes + bytes > _bytesPerFile)
                {
                    Roll();
                    EnsureOpen();
                }
                try
                {
                    _writer!.WriteLine(line);
                    // The count only advances after a write that did not throw.
                    _currentBytes += bytes;
                }
                catch
                {
                    // ignored
                }
            }
        }

        public Task FlushAsync(CancellationToken ct)
        {
            lock (_lock)
            {
                // Moves the StreamWriter's buffer into the file, which AutoFlush false otherwise
                // delays.
                try { _writer?.Flush(); } catch { }
            }
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            lock (_lock)
            {
                // Repeat calls return at once, and later Emit calls are ignored.
                if (_disposed) return ValueTask.CompletedTask;
                _disposed = true;
                try { _writer?.Flush(); } catch { }
                try { _writer?.Dispose(); } catch { }
                try { _stream?.Dispose(); } catch { }
                _writer = null;
                _stream = null;
            }
            return ValueTask.CompletedTask;
        }

        private void EnsureOpen()
        {
            if (_writer != null) return;
            // D5 pads the index, so index 12 becomes otlp-00012.ndjson. FileMode.Create truncates
            // any file of that name, and FileShare.Read lets readers open the file during writing.
            var path = Path.Combine(_dir, $"otlp-{_fileIndex:D5}.ndjson");
            _stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            // No BOM, so every file starts with '{'. NewLine "\n" matches the single byte that
            // Emit adds to each line's count.
            _writer = new StreamWriter(_stream, new UTF8Encoding(false))
            {
                NewLine = "\n",
                AutoFlush = false
            };
            _currentBytes = 0;
        }

        private void Roll()
        {
            try { _writer?.Flush(); } catch { }
            try { _writer?.Dispose(); } catch { }
            try { _stream?.Dispose(); } catch { }
            _writer = null;
            _stream = null;
            // The next EnsureOpen opens the file for this new index.
            _fileIndex++;
        }

        private int NextFileIndex()
        {
            try
            {
                int max = -1;
                foreach (var f in Directory.EnumerateFiles(_dir, "otlp-*.ndjson"))
                {
                    var name = Path.GetFileNameWithoutExtension(f);
                    // otlp-00003 parses as 3; names whose suffix is not an integer are skipped.
                    if (int.TryParse(name.Substring("otlp-".Length), out int n) && n > max) max = n;
                }
                return max + 1;
            }
            catch
            {
                // If enumeration fails, the sink falls back to index 0.
                return 0;
            }
        }
    }
}
