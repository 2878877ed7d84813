/*
 * Sanitizes attribute dictionaries by removing keys in the drop set. A path-like key with a
 * non-empty string value is replaced by a "<key>_hash" entry that holds a short FNV-1a digest of
 * the value. Both key sets match without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Normero.Core.Observability;

public static class Redactor
{
    private static readonly HashSet<string> _dropKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "password", "secret", "token", "apiKey", "api_key", "authorization", "bearer",
    };

    private static readonly HashSet<string> _pathKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "path", "filename", "file", "filePath", "file_path",
        "doc.path", "doc_path", "document_path",
    };

    /// <summary>
    /// Hashes the UTF-8 bytes with 64-bit FNV-1a and keeps the first 12 of the 16 lowercase hex
    /// digits, so equal paths always give the same token. Null or empty input gives an empty
    /// string.
    /// </summary>
    public static string HashPath(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        const ulong FnvOffsetBasis = 14695981039346656037UL;
        const ulong FnvPrime = 1099511628211UL;
        var bytes = Encoding.UTF8.GetBytes(raw);
        var hash = FnvOffsetBasis;
        foreach (var b in bytes)
        {
            hash ^= b;
            hash *= FnvPrime;
        }
        return hash.ToString("x16").Substring(0, 12);
    }

    public static IReadOnlyDictionary<string, object?>? Scrub(IReadOnlyDictionary<string, object?>? attrs)
    {
        if (attrs is null || attrs.Count == 0) return attrs;

        // The input is copied only at the first change, so a dictionary with nothing to redact
        // comes back as the same instance. All edits go to the separate copy, which leaves the
        // enumeration of attrs undisturbed.
        Dictionary<string, object?>? copy = null;
        foreach (var kvp in attrs)
        {
            if (_dropKeys.Contains(kvp.Key))
            {
                copy ??= CopyOf(attrs);
                copy.Remove(kvp.Key);
                continue;
            }

            if (_pathKeys.Contains(kvp.Key))
            {
                // Path values that are not strings, or are empty, stay in place unhashed.
                if (kvp.Value is string raw && !string.IsNullOrEmpty(raw))
                {
                    copy ??= CopyOf(attrs);
                    copy[kvp.Key + "_hash"] = HashPath(raw);
                    copy.Remove(kvp.Key);
                }
            }
        }

        return copy ?? attrs;
    }

    private static Dictionary<string, object?> CopyOf(IReadOnlyDictionary<string, object?> src)
    {
        var c = new Dictionary<string, object?>(src.Count);
        foreach (var kvp in src) c[kvp.Key] = kvp.Value;
        return c;
    }
}
