/*
 * Draws a row of rounded bars whose heights ease toward target levels. Callers set targets with
 * SetTargetLevel, which gives 20 equal bars, or SetSpectrum, which gives one bar per value; both
 * clamp values to 0–1 under a lock. A 16 ms WinForms timer moves the displayed heights toward the
 * targets and invalidates the control when anything moved. OnPaint then draws a copy of the
 * displayed values. Whenever the bar count changes, both arrays are replaced together and start at
 * zero.
 */
using System.Drawing.Drawing2D;

namespace SpotifyJukeboxAgent.Ui;

public sealed class SmoothAudioVisualizerControl : Control
{
    private readonly System.Windows.Forms.Timer _animationTimer;
    /// <summary>
    /// Guards both arrays and the reallocation flag, which the setters share with the timer and
    /// paint code.
    /// </summary>
    private readonly object _barsGate = new();
    private float[] _targetBars = Array.Empty<float>();
    private float[] _displayBars = Array.Empty<float>();
    /// <summary>
    /// Set on reallocation so the next frame repaints even if no bar moves.
    /// </summary>
    private bool _barsReallocated;

    public SmoothAudioVisualizerControl()
    {
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.ResizeRedraw |
            ControlStyles.SupportsTransparentBackColor,
            true);
        BackColor = Color.Transparent;
        ForeColor = Color.FromArgb(95, 220, 255);
        // A WinForms timer ticks on the UI thread, so AnimateFrame can call Invalidate directly;
        // 16 ms gives about 60 frames per second.
        _animationTimer = new System.Windows.Forms.Timer { Interval = 16 };
        _animationTimer.Tick += (_, _) => AnimateFrame();
        _animationTimer.Start();
    }

    public void SetTargetLevel(float level)
    {
        var clamped = Math.Clamp(level, 0f, 1f);
        lock (_barsGate)
        {
            // Switching from a spectrum of another size resets the display to 20 bars at zero.
            EnsureBarsCapacity(20);
            for (var i = 0; i < _targetBars.Length; i++)
            {
                _targetBars[i] = clamped;
            }
        }
    }

    public void SetSpectrum(IReadOnlyList<float> spectrum)
    {
        if (spectrum.Count == 0)
        {
            SetTargetLevel(0f);
            return;
        }

        lock (_barsGate)
        {
            // When the count is unchanged, the displayed heights are kept and ease toward the new
            // targets instead of restarting from zero.
            EnsureBarsCapacity(spectrum.Count);
            for (var i = 0; i < spectrum.Count; i++)
            {
                _targetBars[i] = Math.Clamp(spectrum[i], 0f, 1f);
            }
        }
    }

    private void AnimateFrame()
    {
        var changed = false;
        lock (_barsGate)
        {
            if (_displayBars.Length == 0)
            {
                return;
            }

            // Reallocated bars jumped to zero with no step left to ease, so they repaint here.
            changed = _barsReallocated;
            _barsReallocated = false;
            for (var i = 0; i < _displayBars.Length; i++)
            {
                var current = _displayBars[i];
                var target = _targetBars[i];
                // Bars rise by half the remaining gap per frame and fall by 18%. From 0 toward 1
                // they go 0.5, then 0.75; from 1 toward 0 they go 0.82, then about 0.672.
                var lerp = target >= current ? 0.5f : 0.18f;
                var next = current + ((target - current) * lerp);
                // Snaps tiny values to zero so a decay ends instead of creeping forever.
                if (next < 0.0005f)
                {
                    next = 0f;
                }

                // A move smaller than 0.0005 counts as settled and causes no repaint.
                if (Math.Abs(next - current) < 0.0005f)
                {
                    continue;
                }

                _displayBars[i] = next;
                changed = true;
            }
        }

        if (changed)
        {
            Invalidate();
        }
    }

    private void EnsureBarsCapacity(int count)
    {
        if (_targetBars.Length == count)
        {
            return;
        }

        // Both new arrays start at zero, so the display rises from the bottom.
        _targetBars = new float[count];
        _displayBars = new float[count];
        _barsReallocated = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

        var bounds = ClientRectangle;
        if (bounds.Width <= 8 || bounds.Height <= 8)
        {
            return;
        }

        float[] displaySnapshot;
        lock (_barsGate)
        {
            if (_displayBars.Length == 0)
            {
                return;
            }

            // Painting works on a copy, so the lock is not held while drawing.
            displaySnapshot = (float[])_displayBars.Clone();
        }

        var barCount = displaySnapshot.Length;
        // For example, a width of 300 with 20 bars gives 300/144 ≈ 2.08, clamped to 3. The total
        // gap is then 57, and each bar is 243/20 ≈ 12.15 wide.
        var gap = Math.Clamp(bounds.Width / (barCount * 7.2f), 3f, 8f);
        var totalGap = (barCount - 1) * gap;
        var barWidth = (bounds.Width - totalGap) / barCount;
        // If the bars would be too narrow, nothing is drawn.
        if (barWidth < 3f)
        {
            return;
        }

        using var outlinePen = new Pen(Color.FromArgb(80, ForeColor), 1f);
        var cold = Color.FromArgb(80, 170, 255);
        var warm = Color.FromArgb(100, 255, 205);
        for (var i = 0; i < barCount; i++)
        {
            var x = i * (barWidth + gap);
            var value = Math.Clamp(displaySnapshot[i], 0f, 1f);
            var minHeight = bounds.Height * 0.1f;
            var maxHeight = bounds.Height * 0.98f;
            // An idle bar still shows at 10% of the height, and a full bar reaches 98%.
            var height = minHeight + (value * (maxHeight - minHeight));
            var y = bounds.Height - height;
            var rect = new RectangleF(x, y, Math.Max(4f, barWidth), height);
            // The colour runs from cold at the left bar to warm at the right; a single bar uses
            // the cold colour.
            var gradientRatio = barCount > 1 ? (float)i / (barCount - 1) : 0f;
            var hue = Blend(cold, warm, gradientRatio);
            // Opacity rises from 72 to 225 as the level goes from 0 to 1.
            using var barBrush = new SolidBrush(Blend(Color.FromArgb(72, hue), Color.FromArgb(225, hue), value));
            using var path = RoundedRect(rect, 4f);
            e.Graphics.FillPath(barBrush, path);
            e.Graphics.DrawPath(outlinePen, path);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _animationTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    private static Color Blend(Color a, Color b, float t)
    {
        // Each channel is interpolated linearly and truncated to a byte. Halfway between cold and
        // warm gives R 90, G 212 (from 212.5) and B 230.
        t = Math.Clamp(t, 0f, 1f);
        var alpha = (byte)(a.A + ((b.A - a.A) * t));
        var red = (byte)(a.R + ((b.R - a.R) * t));
        var green = (byte)(a.G + ((b.G - a.G) * t));
        var blue = (byte)(a.B + ((b.B - a.B) * t));
        return Color.FromArgb(alpha, red, green, blue);
    }

    private static GraphicsPath RoundedRect(RectangleF bounds, float radius)
    {
        // Radius is at least 1 but capped at half the shorter side, even below 1, so the four arcs
        // never cross on thin or short bars.
        var diameter = Math.Min(Math.Max(radius, 1f), Math.Min(bounds.Width, bounds.Height) / 2f) * 2f;
        // Four 90-degree corner arcs run clockwise from the top-left. CloseFigure then adds the
        // final straight edge between the bottom-left arc and the start.
        var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}
