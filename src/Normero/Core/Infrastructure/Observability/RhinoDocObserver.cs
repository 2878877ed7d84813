/*
 * Turns Rhino document lifecycle events into observability signals and emits them through Tracer,
 * Runtime and Instruments. Opens and saves become timed Activity spans: the begin handler stores a
 * span in a concurrent dictionary keyed by file name, and the matching end handler removes it,
 * stops it, emits it and records its duration. Closing a document or creating a new one has no
 * begin/end pair, so each is a single log signal plus a counter. Object add, delete and replace
 * events only bump three shared counters, which a one-second timer drains into one metric record.
 * Each handler swallows its own exceptions, so a failure here never reaches Rhino's event
 * dispatch.
 */
using System;
using System.Collections.Generic;
using Normero.Core.Observability;
using Rhino;
using Rhino.DocObjects;

namespace Normero.Core.Infrastructure.Observability
{
    /// <summary>
    /// Installs Rhino document lifecycle event handlers. Surfaces open / save /
    /// close / new as observability spans + counters, plus a heartbeat with
    /// object add/delete/modify counts.
    ///
    /// Installed once via <see cref="Install"/>.
    /// </summary>
    public static class RhinoDocObserver
    {
        /// <summary>
        /// Guards only Install, so two threads making the first call at once subscribe the handlers
        /// a single time.
        /// </summary>
        private static readonly object _lock = new object();
        private static bool _installed;
        /// <summary>
        /// In-flight spans keyed by file name, with "?" when the name is null; a second begin for
        /// the same key overwrites the stored span.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Diagnostics.Activity> _openSpans = new();
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Diagnostics.Activity> _saveSpans = new();
        /// <summary>
        /// Incremented from Rhino event handlers and zeroed by the timer callback, so every access
        /// goes through Interlocked.
        /// </summary>
        private static long _objectsAdded;
        private static long _objectsDeleted;
        private static long _objectsReplaced;
        /// <summary>
        /// Kept in a static field; a System.Threading.Timer with no live reference can be garbage
        /// collected and stop firing.
        /// </summary>
        private static System.Threading.Timer? _flushTimer;

        /// <summary>Hook Rhino document events. Idempotent.</summary>
        public static void Install()
        {
            lock (_lock)
            {
                // Later calls stop here; subscribing twice would deliver each event twice and
                // double every count.
                if (_installed) return;

                // If a subscription throws, the handlers already added stay hooked, and the timer
                // and _installed flag are still set below.
                try
                {
                    RhinoDoc.BeginOpenDocument += OnBeginOpenDocument;
                    RhinoDoc.EndOpenDocument += OnEndOpenDocument;
                    RhinoDoc.BeginSaveDocument += OnBeginSaveDocument;
                    RhinoDoc.EndSaveDocument += OnEndSaveDocument;
                    RhinoDoc.CloseDocument += OnCloseDocument;
                    RhinoDoc.NewDocument += OnNewDocument;
                    RhinoDoc.AddRhinoObject += OnAddRhinoObject;
                    RhinoDoc.DeleteRhinoObject += OnDeleteRhinoObject;
                    RhinoDoc.ReplaceRhinoObject += OnReplaceRhinoObject;
                }
                catch
                {
                }

                // The callback runs on a thread-pool thread, first after 1 s and then every 1 s.
                _flushTimer = new System.Threading.Timer(
                    FlushModificationCounts, null,
                    dueTime: TimeSpan.FromSeconds(1),
                    period: TimeSpan.FromSeconds(1));

                _installed = true;
            }
        }

        private static void OnBeginOpenDocument(object? sender, DocumentOpenEventArgs e)
        {
            try
            {
                // StartActivity returns null when nothing listens to the source; then nothing is
                // stored and the end handler finds no span.
                var span = Tracer.Source.StartActivity("document.open", System.Diagnostics.ActivityKind.Internal);
                if (span != null)
                {
                    span.SetTag("doc.path_hash", Redactor.HashPath(e.FileName));
                    // Read from disk when the open begins; 0 also stands for an unknown size.
                    span.SetTag("doc.size_bytes", TryFileSize(e.FileName));
                    // The end handler rebuilds this key with the same "?" fallback, so begin and
                    // end pair up by file name.
                    _openSpans[e.FileName ?? "?"] = span;
                }
            }
            catch { }
        }

        private static void OnEndOpenDocument(object? sender, DocumentOpenEventArgs e)
        {
            try
            {
                // TryRemove hands the span to only one caller, so a repeated end event cannot
                // finish it twice.
                if (_openSpans.TryRemove(e.FileName ?? "?", out var span) && span != null)
                {
                    // Stopped first: the duration stays zero until the activity is stopped.
                    span.Stop();
                    var durMs = span.Duration.TotalMilliseconds;
                    span.SetStatus(System.Diagnostics.ActivityStatusCode.Ok);
                    Runtime.EmitSpanOnStop(span);
                    span.Dispose();
                    // Recorded after the span is finished; for example, a 250 ms open records 250
                    // on the histogram and 1 on the open counter.
                    Instruments.DocumentOpenDurationMs.Record(durMs);
                    Instruments.DocumentOpen.Add(1);
                }
            }
            catch { }
        }

        private static void OnBeginSaveDocument(object? sender, DocumentSaveEventArgs e)
        {
            try
            {
                // Unlike the open span, this one carries no file-size tag.
                var span = Tracer.Source.StartActivity("document.save", System.Diagnostics.ActivityKind.Internal);
                if (span != null)
                {
                    span.SetTag("doc.path_hash", Redactor.HashPath(e.FileName));
                    _saveSpans[e.FileName ?? "?"] = span;
                }
            }
            catch { }
        }

        private static void OnEndSaveDocument(object? sender, DocumentSaveEventArgs e)
        {
            try
            {
                if (_saveSpans.TryRemove(e.FileName ?? "?", out var span) && span != null)
                {
                    span.Stop();
                    var durMs = span.Duration.TotalMilliseconds;
                    span.SetStatus(System.Diagnostics.ActivityStatusCode.Ok);
                    Runtime.EmitSpanOnStop(span);
                    span.Dispose();
                    Instruments.DocumentSaveDurationMs.Record(durMs);
                    Instruments.DocumentSave.Add(1);
                }
            }
            catch { }
        }

        private static void OnCloseDocument(object? sender, DocumentEventArgs e)
        {
            try
            {
                // Emitted as a log signal instead of a span because the event marks a single
                // moment.
                Runtime.Emit(Signals.Log(LogLevel.INFO, "document", "document.close"));
                Instruments.DocumentClose.Add(1);
            }
            catch { }
        }

        private static void OnNewDocument(object? sender, DocumentEventArgs e)
        {
            try
            {
                Runtime.Emit(Signals.Log(LogLevel.INFO, "document", "document.new"));
                Instruments.DocumentNew.Add(1);
            }
            catch { }
        }

        private static void OnAddRhinoObject(object? sender, RhinoObjectEventArgs e)
        {
            // Only counts here; FlushModificationCounts turns the totals into a metric.
            System.Threading.Interlocked.Increment(ref _objectsAdded);
        }

        private static void OnDeleteRhinoObject(object? sender, RhinoObjectEventArgs e)
        {
            System.Threading.Interlocked.Increment(ref _objectsDeleted);
        }

        private static void OnReplaceRhinoObject(object? sender, RhinoReplaceObjectEventArgs e)
        {
            System.Threading.Interlocked.Increment(ref _objectsReplaced);
        }

        private static void FlushModificationCounts(object? _)
        {
            try
            {
                // Exchange reads and zeroes each counter in one step, so increments made during
                // the flush fall into the next window.
                var added = System.Threading.Interlocked.Exchange(ref _objectsAdded, 0);
                var deleted = System.Threading.Interlocked.Exchange(ref _objectsDeleted, 0);
                var replaced = System.Threading.Interlocked.Exchange(ref _objectsReplaced, 0);
                // Example: 3 added, 1 deleted and 2 replaced within one second give Add(6) with
                // tags added=3, deleted=1, replaced=2.
                var total = added + deleted + replaced;
                // Idle seconds record nothing, so the metric is not flooded with zero values.
                if (total == 0) return;
                Instruments.GeometryObjectsModified.Add(total,
                    new KeyValuePair<string, object?>("added", added),
                    new KeyValuePair<string, object?>("deleted", deleted),
                    new KeyValuePair<string, object?>("replaced", replaced));
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 for a null or empty path, a missing file, or any exception FileInfo throws.
        /// </summary>
        private static long TryFileSize(string? path)
        {
            if (string.IsNullOrEmpty(path)) return 0;
            try
            {
                var info = new System.IO.FileInfo(path);
                return info.Exists ? info.Length : 0;
            }
            catch { return 0; }
        }
    }
}
