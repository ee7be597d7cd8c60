using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Lorradex.App.Wpf.Services;

/// <summary>
/// Writes one CSV row per review call with per-step durations.
/// Output file: %APPDATA%\LorradexApp\logs\review-runs.csv
/// </summary>
public sealed class ReviewRunLogger : IDisposable
{
    private readonly string _filePath;
    private readonly Stopwatch _sw = Stopwatch.StartNew();
    private readonly List<string> _stepColumns = new();
    private readonly List<long> _stepDurations = new();
    private readonly Dictionary<string, string> _metaColumns = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();
    private bool _finished;
    private string _errorText = "";

    private ReviewRunLogger(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>
    /// Create (or open) the logger. Ensures directory + header.
    /// </summary>
    public static ReviewRunLogger Begin(string? filePath = null)
    {
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LorradexApp",
            "logs");
        Directory.CreateDirectory(dir);

        filePath ??= Path.Combine(dir, "review-runs.csv");

        var logger = new ReviewRunLogger(filePath);
        logger.EnsureHeader();
        return logger;
    }

    /// <summary>
    /// Record a step ending now (measured from the previous MarkStep or from class construction).
    /// </summary>
    public void MarkStep(string stepName, long? overrideElapsedMs = null)
    {
        lock (_lock)
        {
            if (_finished) return;

            long now = overrideElapsedMs ?? _sw.ElapsedMilliseconds;
            // Step duration is the time since the sum of earlier steps, so an override value must
            // be a total elapsed time and not a step length.
            long stepMs = now - TotalElapsedSoFar();

            _stepColumns.Add(Sanitize(stepName) + "_ms");
            // Clamped at zero so an override earlier than the recorded total yields 0 rather than
            // a negative duration.
            _stepDurations.Add(Math.Max(0, stepMs));
        }
    }

    /// <summary>
    /// Set/overwrite meta fields (ex: mode=counterparty|user, is_complex=...).
    /// Meta fields are persisted as columns.
    /// </summary>
    public void SetMeta(string key, string value)
    {
        // Blank keys or values are ignored, so a meta field cannot be cleared by setting it empty.
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
            return;

        lock (_lock)
        {
            if (_finished) return;
            // Keys are sanitized before storing, so two keys differing only in commas or line
            // breaks map to the same column.
            string k = Sanitize(key);
            string v = Sanitize(value);
            _metaColumns[k] = v;
        }
    }

    /// <summary>
    /// Write the run's row with an empty error and mark the logger as finished.
    /// </summary>
    public void Finish()
    {
        WriteLine("");
    }

    public void Fail(Exception ex)
    {
        WriteLine(ExceptionSummary(ex));
    }

    public void Fail(string errorText)
    {
        WriteLine(errorText);
    }

    public void Dispose()
    {
        // Mark finished so no further row is written.
        lock (_lock)
        {
            _finished = true;
        }
    }

    private long TotalElapsedSoFar()
    {
        // Sum previously recorded step durations to know where we are in total timeline
        long sum = 0;
        foreach (var d in _stepDurations) sum += d;
        return sum;
    }

    private void WriteLine(string errorText)
    {
        lock (_lock)
        {
            // Only one row is ever written per logger; Dispose or an earlier Finish or Fail all
            // stop further writes.
            if (_finished) return;
            _finished = true;
            _errorText = errorText ?? "";

            var ts = DateTime.UtcNow.ToString("o");

            // CSV construction
            var sb = new System.Text.StringBuilder(128);
            sb.Append(ts); // timestamp_utc (first column)

            // Meta columns in insertion order (dictionary preserves insertion order per runtime)
            foreach (var kv in _metaColumns)
                sb.Append(',').Append(kv.Key).Append('=').Append(kv.Value);

            // Step columns
            for (int i = 0; i < _stepColumns.Count; i++)
                sb.Append(',').Append(_stepColumns[i]).Append('=').Append(_stepDurations[i]);

            // Error column (last)
            sb.Append(",error=").Append(Sanitize(_errorText));

            AppendLineWithRetry(_filePath, sb.ToString());
        }
    }

    private void EnsureHeader()
    {
        // Create if missing
        if (!File.Exists(_filePath))
        {
            // Minimal header shape: timestamp + error; columns appear when steps/meta are written
            AppendLineWithRetry(_filePath, "timestamp_utc,meta...,steps...,error");
        }
    }

    private static string Sanitize(string s) =>
        (s ?? string.Empty).Replace(",", " ").Replace("\r", " ").Replace("\n", " ");

    private static string ExceptionSummary(Exception ex)
    {
        string kind = ex.GetType().Name;
        string msg = ex.Message ?? "";
        string firstFrame = "";
        var stack = ex.StackTrace?.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (stack is { Length: > 0 })
            firstFrame = " @ " + stack[0].Trim();
        if (ex.InnerException != null)
            msg += " | inner: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message;
        return kind + ": " + msg + firstFrame;
    }

    private static void AppendLineWithRetry(string path, string line, int attempts = 3)
    {
        // Simple retry helps if multiple app instances or AV causes brief locks
        for (int i = 0; i < attempts; i++)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
                using var sw = new StreamWriter(fs, System.Text.Encoding.UTF8);
                sw.WriteLine(line);
                return;
            }
            catch
            {
                // The last failure is rethrown, so a locked log file can make Fail throw.
                if (i == attempts - 1) throw;
                Thread.Sleep(30);
            }
        }
    }
}
