/*
 * Hands out loggers that forward enabled entries to one shared Write method on the provider. Write
 * formats the line outside the lock and appends it while holding the lock. The file writer is
 * opened lazily and reopened whenever the local date changes, so each day's entries land in their
 * own file. After Dispose, further entries are dropped.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Vallaria.LlmProxy.Agent.Logging;

/// <summary>
/// Writes log entries to a dated file <c>agent-yyyyMMdd.log</c> (local date) in
/// <paramref name="directory"/>, one line per entry, the exception on the following
/// lines. The folder is created on the first entry; safe from several threads.
/// </summary>
public sealed class FileLoggerProvider(string directory, LogLevel minLevel) : ILoggerProvider
{
    private readonly LogLevel _minLevel = minLevel;
    private readonly Lock _gate = new();
    private StreamWriter? _writer;
    private DateOnly _date;
    private bool _disposed;

    /// <inheritdoc />
    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _writer?.Dispose();
            _writer = null;
        }
    }

    private void Write(LogLevel level, string category, string message, Exception? exception)
    {
        // One timestamp produces both the text of the line and the date that selects the file.
        var now = DateTimeOffset.Now;
        var line = $"{now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture)} [{level}] {category}: {message}";
        if (exception != null)
            line += Environment.NewLine + exception;
        lock (_gate)
        {
            if (_disposed)
                return;
            var today = DateOnly.FromDateTime(now.DateTime);
            try
            {
                // The first entry opens the file. An entry after local midnight disposes the
                // previous day's writer and opens the new day's file.
                if (_writer == null || today != _date)
                {
                    _writer?.Dispose();
                    _writer = null;
                    Directory.CreateDirectory(directory);
                    var path = Path.Combine(directory, $"agent-{today.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.log");
                    // Append keeps earlier entries across restarts. ReadWrite and Delete sharing
                    // let other processes read or remove the file while it is open, and AutoFlush
                    // passes each line on without an explicit flush.
                    _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
                    _date = today;
                }
                _writer.WriteLine(line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Logging must not break the agent; the next entry tries again.
                _writer?.Dispose();
                // With the writer reset to null, the next entry goes through the open path again.
                _writer = null;
            }
        }
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        /// <summary>
        /// Scopes are not supported, so BeginScope returns null.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Entries below the provider's minimum level, and LogLevel.None, are skipped before any
        /// formatting happens.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= provider._minLevel && logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
                provider.Write(logLevel, category, formatter(state, exception), exception);
        }
    }
}
