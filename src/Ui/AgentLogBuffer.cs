/*
 * Keeps a bounded, thread-safe history of recent log lines and fills it from a TextWriter wrapper
 * that also passes all output through to an inner writer. AgentLogTextWriter collects characters
 * until a newline and hands each completed line to AgentLogBuffer.Add. Add drops the oldest lines
 * and raises LineAdded. Snapshot returns a copy of the kept lines, so readers can walk them
 * without holding the lock.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SpotifyJukeboxAgent.Ui;

public sealed class AgentLogBuffer
{
    private readonly object _gate = new();
    private readonly Queue<string> _lines = new();
    private readonly int _maxLines;

    public AgentLogBuffer(int maxLines = 2000)
    {
        // Values below 200 are raised to 200, so 50 gives 200.
        _maxLines = Math.Max(200, maxLines);
    }

    public event Action<string>? LineAdded;

    public void Add(string line)
    {
        var normalized = line ?? string.Empty;

        lock (_gate)
        {
            _lines.Enqueue(normalized);
            // Removes lines from the front so only the newest _maxLines entries remain.
            while (_lines.Count > _maxLines)
                _lines.Dequeue();
        }

        // Raised outside _gate so handlers do not block other callers of this buffer, though the
        // writer's own lock is still held when the writer calls Add.
        LineAdded?.Invoke(normalized);
    }

    public string[] Snapshot()
    {
        lock (_gate)
            return _lines.ToArray();
    }
}

public sealed class AgentLogTextWriter : System.IO.TextWriter
{
    private readonly System.IO.TextWriter _inner;
    private readonly AgentLogBuffer _buffer;
    private readonly StringBuilder _pendingLine = new();
    private readonly object _gate = new();

    public AgentLogTextWriter(System.IO.TextWriter inner, AgentLogBuffer buffer)
    {
        _inner = inner;
        _buffer = buffer;
    }

    public override Encoding Encoding => _inner.Encoding;

    public override void Write(char value)
    {
        lock (_gate)
        {
            _inner.Write(value);

            // Carriage returns are dropped, so CRLF and LF both end a line at the '\n'.
            if (value == '\r')
                return;

            if (value == '\n')
            {
                FlushPendingLine_NoLock();
                return;
            }

            _pendingLine.Append(value);
        }
    }

    public override void Write(string? value)
    {
        if (value is null)
            return;

        lock (_gate)
        {
            _inner.Write(value);

            var span = value.AsSpan();
            for (var i = 0; i < span.Length; i++)
            {
                var c = span[i];
                if (c == '\r')
                    continue;

                if (c == '\n')
                {
                    FlushPendingLine_NoLock();
                    continue;
                }

                _pendingLine.Append(c);
            }
        }
    }

    public override void WriteLine(string? value)
    {
        lock (_gate)
        {
            _inner.WriteLine(value);

            // Any partial text from earlier Write calls becomes its own line first, so Write("ab")
            // followed by WriteLine("c") records "ab" and "c" as two lines.
            if (_pendingLine.Length > 0)
                FlushPendingLine_NoLock();

            _buffer.Add(value ?? string.Empty);
        }
    }

    public override void Flush()
    {
        lock (_gate)
        {
            if (_pendingLine.Length > 0)
                FlushPendingLine_NoLock();

            _inner.Flush();
        }
    }

    private void FlushPendingLine_NoLock()
    {
        _buffer.Add(_pendingLine.ToString());
        _pendingLine.Clear();
    }
}
