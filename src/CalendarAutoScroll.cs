/*
 * Scrolls a viewport down by most of its height on a repeating timer and goes back to the top
 * after the bottom, either at once or through a short eased animation driven by a second timer.
 * Every step first checks that the window is visible and not minimized, that no owned window is
 * open and that the supplied predicate allows scrolling. Wheel or mouse-down input, manual
 * scrolling and owner resize or visibility changes restart the interval timer, so a full interval
 * passes before the next automatic move. The changingPosition flag keeps the class's own scroll
 * updates from counting as user input.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace KalendarzOutlook {
/// <summary>Advances a date-sorted calendar viewport and rewinds when the viewport reaches its end.</summary>
internal sealed class CalendarAutoScroll : IDisposable {
    private readonly Form owner;
    private readonly ScrollableControl viewport;
    private readonly Control content;
    private readonly Func<bool> canScroll;
    private readonly Timer timer;
    /// <summary>
    /// Drives animation frames about every 16 ms and runs only while an eased move is in progress.
    /// </summary>
    private readonly Timer animationTimer = new Timer { Interval = 16 };
    /// <summary>
    /// Progress is measured in elapsed time, so late ticks do not slow the animation.
    /// </summary>
    private readonly Stopwatch animationClock = new Stopwatch();
    private int animationFrom;
    private int animationTo;
    private int animationDuration;
    private bool enabled = true;
    private bool changingPosition;
    private bool disposed;
    private bool smooth;

    internal bool Enabled { get { return enabled; } }
    /// <summary>
    /// Whole seconds, truncating the millisecond interval.
    /// </summary>
    internal int IntervalSeconds { get { return timer.Interval / 1000; } }
    /// <summary>True when calendar movement is animated with easing.</summary>
    internal bool Smooth { get { return smooth; } private set { smooth = value; } }

    internal void Configure(bool enabled, int seconds) { Configure(enabled, seconds, Smooth); }

    /// <summary>Applies the interval setting and starts counting immediately.</summary>
    internal void Configure(bool enabled, int seconds, bool smooth) {
        // The range is checked before the disposed flag, so invalid values throw even after
        // disposal.
        if (seconds < 1 || seconds > 300) throw new ArgumentOutOfRangeException("seconds");
        if (disposed) return;
        // Stopping and starting again resets the countdown, so the new interval counts from now.
        timer.Stop();
        StopAnimation();
        timer.Interval = seconds * 1000;
        this.enabled = enabled;
        Smooth = smooth;
        if (enabled) timer.Start();
    }

    internal CalendarAutoScroll(Form owner, ScrollableControl viewport, Control content, Func<bool> canScroll) {
        if (owner == null) throw new ArgumentNullException("owner");
        if (viewport == null) throw new ArgumentNullException("viewport");
        if (content == null) throw new ArgumentNullException("content");
        if (canScroll == null) throw new ArgumentNullException("canScroll");
        this.owner = owner;
        this.viewport = viewport;
        this.content = content;
        this.canScroll = canScroll;
        // Ten seconds is used until Configure sets an interval.
        timer = new Timer { Interval = 10000 };
        timer.Tick += new EventHandler(ScrollCalendar);
        animationTimer.Tick += new EventHandler(AnimateScroll);
        viewport.Scroll += new ScrollEventHandler(ViewportScrolled);
        viewport.MouseWheel += new MouseEventHandler(PauseAfterInteraction);
        viewport.MouseDown += new MouseEventHandler(PauseAfterInteraction);
        // Avoids subscribing twice when the content is the viewport itself.
        if (!ReferenceEquals(content, viewport)) {
            content.MouseWheel += new MouseEventHandler(PauseAfterInteraction);
            content.MouseDown += new MouseEventHandler(PauseAfterInteraction);
        }
        owner.VisibleChanged += new EventHandler(RestartTimer);
        owner.Resize += new EventHandler(RestartTimer);
        owner.Disposed += new EventHandler(OwnerDisposed);
        timer.Start();
    }

    /// <summary>Returns the next scroll offset, advancing by 80% of the viewport, or zero at the end.</summary>
    internal static int NextPosition(int current, int contentHeight, int viewportHeight) {
        // Content that fits, or a viewport with no height, gives 0.
        if (viewportHeight <= 0 || contentHeight <= viewportHeight) return 0;
        int maximum = contentHeight - viewportHeight;
        current = Math.Max(0, Math.Min(current, maximum));
        if (current == maximum) return 0;
        // With a viewport of 500 and content of 1800 the maximum is 1300, so positions go 0, 400,
        // 800, 1200, then a shortened step to 1300, then back to 0.
        int step = Math.Max(1, (int)(viewportHeight * 0.8));
        return current + Math.Min(step, maximum - current);
    }

    private void ScrollCalendar(object sender, EventArgs e) {
        // A tick is skipped while an animation is still running.
        if (!CanAdvance() || animationTimer.Enabled) return;
        int height = viewport.ClientSize.Height;
        int contentHeight = viewport.DisplayRectangle.Height;
        if (height <= 0 || contentHeight <= height) return;
        // AutoScrollPosition reads as a negative offset, so it is negated to get the distance
        // already scrolled.
        int current = -viewport.AutoScrollPosition.Y;
        int next = NextPosition(current, contentHeight, height);
        if (Smooth) {
            animationFrom = current;
            animationTo = next;
            animationDuration = 800;
            animationClock.Restart();
            animationTimer.Start();
        } else SetPosition(next);
    }

    private bool CanAdvance() {
        if (disposed || !enabled || owner.IsDisposed || viewport.IsDisposed || content.IsDisposed) return false;
        if (!owner.Visible || owner.WindowState == FormWindowState.Minimized || !viewport.Visible) return false;
        foreach (Form inner in owner.OwnedForms)
            if (inner.Visible) return false; // Never reposition while an owned window is open.
        return canScroll();
    }

    private void AnimateScroll(object sender, EventArgs args) {
        if (!CanAdvance()) {
            StopAnimation();
            return;
        }
        double progress = Math.Min(1, animationClock.ElapsedMilliseconds / (double)animationDuration);
        // Smoothstep easing starts and ends slowly; at half the time, progress 0.5 gives 0.25 × 2
        // = 0.5 of the distance.
        double eased = progress * progress * (3 - 2 * progress);
        SetPosition((int)Math.Round(animationFrom + (animationTo - animationFrom) * eased));
        if (progress >= 1) StopAnimation();
    }

    private void SetPosition(int position) {
        try {
            // Raised so the Scroll event caused by this change is not taken as user input.
            changingPosition = true;
            // The setter takes positive values while the getter returns negative ones, so X is
            // negated to keep the horizontal offset.
            viewport.AutoScrollPosition = new Point(-viewport.AutoScrollPosition.X, position);
        } finally {
            changingPosition = false;
        }
    }

    private void StopAnimation() {
        animationTimer.Stop();
        animationClock.Stop();
    }

    private void ViewportScrolled(object sender, ScrollEventArgs e) {
        // Only scrolling the user started restarts the interval.
        if (!changingPosition) RestartTimer(sender, e);
    }

    private void PauseAfterInteraction(object sender, MouseEventArgs e) { RestartTimer(sender, e); }

    private void RestartTimer(object sender, EventArgs e) {
        if (disposed) return;
        StopAnimation();
        timer.Stop();
        // When auto-scroll is disabled the timer stays stopped after any interaction.
        if (enabled) timer.Start();
    }

    private void OwnerDisposed(object sender, EventArgs e) { Dispose(); }

    public void Dispose() {
        if (disposed) return;
        disposed = true;
        timer.Stop();
        timer.Tick -= new EventHandler(ScrollCalendar);
        timer.Dispose();
        StopAnimation();
        animationTimer.Tick -= new EventHandler(AnimateScroll);
        animationTimer.Dispose();
        viewport.Scroll -= new ScrollEventHandler(ViewportScrolled);
        viewport.MouseWheel -= new MouseEventHandler(PauseAfterInteraction);
        viewport.MouseDown -= new MouseEventHandler(PauseAfterInteraction);
        if (!ReferenceEquals(content, viewport)) {
            content.MouseWheel -= new MouseEventHandler(PauseAfterInteraction);
            content.MouseDown -= new MouseEventHandler(PauseAfterInteraction);
        }
        owner.VisibleChanged -= new EventHandler(RestartTimer);
        owner.Resize -= new EventHandler(RestartTimer);
        owner.Disposed -= new EventHandler(OwnerDisposed);
    }
}
}
