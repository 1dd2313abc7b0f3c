using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalraVio.Helpers;

/// <summary>
/// Slide-in / slide-out animator for a form, anchored to the bottom-right
/// of its current monitor's working area (just above the taskbar). Uses a
/// 15ms timer-driven ease-out over ~250 ms.
/// Owns nothing more than the timer and start/end coordinates; the caller
/// drives Show()/Close() and re-uses the same instance across show cycles.
/// </summary>
public sealed class WindowSlideAnimator : IDisposable
{
    private static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(250);

    private readonly Form _form;
    private readonly System.Windows.Forms.Timer _timer;
    private DateTime _startTime;
    private Point _from;
    private Point _to;
    private bool _hideOnComplete;
    private Action? _onComplete;

    public WindowSlideAnimator(Form form)
    {
        _form = form;
        _timer = new System.Windows.Forms.Timer() { Interval = 15 };
        _timer.Tick += OnTick;
    }

    /// <summary>True while a slide is in progress - callers use this to
    /// avoid starting a second simultaneous animation on the same form.
    /// </summary>
    public bool IsAnimating => _timer.Enabled;

    /// <summary>
    /// Computes the docked-bottom-right location for the given form on its
    /// current monitor, with a small margin from both right and bottom
    /// edges.
    /// </summary>
    public static Point GetDockedLocation(Form form)
    {
        Rectangle wa = GetWorkingArea(form);
        // Leaves a 12-pixel margin from the right and bottom edges of the working area.
        int x = wa.Right - form.Width - 12;
        int y = wa.Bottom - form.Height - 12;
        return new Point(x, y);
    }

    /// <summary>
    /// Off-screen anchor - just past the bottom edge of the working area
    /// at the same X. Both slide endpoints share this idea: from-location
    /// interpolates to the docked point during slide-in, and down to this
    /// point during slide-out.
    /// </summary>
    private static Point GetHiddenLocation(Form form, Point docked)
    {
        Rectangle wa = GetWorkingArea(form);
        int extra = 8; // tiny overshoot so the bottom shadow drops off cleanly
        return new Point(docked.X, wa.Bottom + extra);
    }

    private static Rectangle GetWorkingArea(Form form)
    {
        try
        {
            if (form.IsHandleCreated)
                return Screen.FromHandle(form.Handle).WorkingArea;
        }
        catch { /* fall through to primary */ }

        Screen? primary = Screen.PrimaryScreen;
        // Primary monitor, or a fixed 1024x768 area when no primary screen is reported.
        return primary?.WorkingArea ?? new Rectangle(0, 0, 1024, 768);
    }

    /// <summary>
    /// Honor the user's "Animate windows when minimizing and maximizing"
    /// setting. When that's off, slide animation is disabled and we fall
    /// back to an instant show.
    /// </summary>
    private static bool SystemAnimationsEnabled
    {
        get
        {
            // If the setting can't be read, animation is assumed to be on.
            try { return SystemInformation.IsMinimizeRestoreAnimationEnabled; }
            catch { return true; }
        }
    }

    /// <summary>
    /// Slide-in to the docked location from GetDockedLocation.
    /// </summary>
    public void SlideIn(Action? onComplete = null)
    {
        SlideIn(target: null, onComplete);
    }

    /// <summary>
    /// Slide-in. Caller may pass the desired target location explicitly.
    /// If <paramref name="target"/> is null, falls back to GetDockedLocation.
    /// </summary>
    public void SlideIn(Point? target, Action? onComplete = null)
    {
        // The form is shown before the docked location is computed, so that GetWorkingArea can use
        // the form's handle. Without a handle it falls back to the primary monitor.
        if (!_form.Visible)
            _form.Show();
        if (_form.WindowState != FormWindowState.Normal)
            _form.WindowState = FormWindowState.Normal;

        Point finalDocked = target ?? GetDockedLocation(_form);

        if (!SystemAnimationsEnabled)
        {
            _form.Location = finalDocked;
            ShowFormInstant();
            onComplete?.Invoke();
            return;
        }

        // In the animated path the form is placed below the working area before it is shown, so it
        // never flashes at the docked spot.
        Point hidden = GetHiddenLocation(_form, finalDocked);
        _form.Location = hidden;
        ShowFormInstant();
        StartAnimation(from: hidden, to: finalDocked, hideOnComplete: false, onComplete);
    }

    public void SlideOut(Action? onComplete = null)
    {
        // An already hidden form still gets its callback, so callers chaining work after SlideOut
        // always continue.
        if (!_form.Visible)
        {
            onComplete?.Invoke();
            return;
        }
        Point current = _form.Location;
        if (!SystemAnimationsEnabled)
        {
            _form.Hide();
            onComplete?.Invoke();
            return;
        }
        // The slide-out target comes from the docked point rather than the current location. A
        // form moved by the user still drops straight down at the docked X.
        Point hidden = GetHiddenLocation(_form, GetDockedLocation(_form));
        StartAnimation(from: current, to: hidden, hideOnComplete: true, onComplete);
    }

    private void ShowFormInstant()
    {
        if (!_form.Visible)
            _form.Show();
        _form.WindowState = FormWindowState.Normal;
        _form.Activate();
    }

    private void StartAnimation(Point from, Point to, bool hideOnComplete, Action? onComplete)
    {
        // Restarting cancels any slide already running, and its pending callback is replaced
        // without ever firing.
        _timer.Stop();
        _from = from;
        _to = to;
        _hideOnComplete = hideOnComplete;
        _onComplete = onComplete;
        _startTime = DateTime.UtcNow;
        _timer.Start();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        var elapsed = DateTime.UtcNow - _startTime;
        // Progress is measured from the wall clock, not by counting ticks, so a late or dropped
        // tick never stretches the slide. t is clamped to 0..1, so a long stall lands exactly on
        // the target.
        double t = Math.Min(Math.Max(elapsed.TotalMilliseconds / Duration.TotalMilliseconds, 0), 1);
        // Cubic ease-out: feels responsive without overshooting the dock.
        double eased = 1 - Math.Pow(1 - t, 3);

        // Example: for a slide from y=800 to y=600 at t=0.5, eased is 0.875, so y = 800 - 175 =
        // 625.
        int x = (int)Math.Round(_from.X + (_to.X - _from.X) * eased);
        int y = (int)Math.Round(_from.Y + (_to.Y - _from.Y) * eased);
        _form.Location = new Point(x, y);

        if (t >= 1)
        {
            _timer.Stop();
            // Snap to exact target to avoid sub-pixel drift after the slide.
            _form.Location = _to;
            if (_hideOnComplete)
                _form.Hide();
            // The callback is cleared before it runs. A callback that starts another slide can
            // then set a new _onComplete without it being wiped.
            var cb = _onComplete;
            _onComplete = null;
            cb?.Invoke();
        }
    }

    public void Dispose()
    {
        // The handler is removed before disposal so that a queued tick can't move a disposed form.
        _timer.Tick -= OnTick;
        _timer.Dispose();
    }
}
