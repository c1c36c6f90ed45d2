/*
 * Places a Windows Forms window on one chosen display and switches it into or out of a borderless
 * mode that covers that display's full bounds. The constructor records the form's original minimum
 * size and border style, reads the saved monitor and start-fullscreen flag, and adds two tray menu
 * entries. Load, tray menu clicks, display changes and the fullscreen toggle all end in
 * PlaceWindow, after SelectMonitor picks a display from a freshly sorted list. The
 * applyingPlacement flag is raised around every change made in code, so OnResize records only
 * window states the user chose; those are later used to bring a minimized window back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Security;
using System.Windows.Forms;
using Microsoft.Win32;

namespace KalendarzOutlook {
/// <summary>Keeps the calendar on the selected monitor while preserving the application's window behavior.</summary>
internal sealed class MonitorPlacement : IDisposable {
    private readonly Form form;
    private readonly ContextMenuStrip trayMenu;
    private readonly ToolStripMenuItem monitorMenu = new ToolStripMenuItem(L.T("Monitor"));
    private readonly ToolStripMenuItem fullscreenMenu = new ToolStripMenuItem(L.T("Pełny ekran"));
    private readonly string preferencePath;
    /// <summary>
    /// Captured once in the constructor, because PlaceWindow overwrites the form's MinimumSize with
    /// a clipped copy and PlaceFullscreen clears it.
    /// </summary>
    private readonly Size minimumSize;
    /// <summary>
    /// Original border style, put back when leaving fullscreen.
    /// </summary>
    private readonly FormBorderStyle windowBorder;
    /// <summary>
    /// State to return to when fullscreen ends; it is never Minimized, because a minimized form
    /// takes lastVisibleState instead.
    /// </summary>
    private FormWindowState windowedState = FormWindowState.Normal;
    /// <summary>
    /// Last Normal or Maximized state the user chose, kept by OnResize and used to un-minimize the
    /// window when it is revealed.
    /// </summary>
    private FormWindowState lastVisibleState = FormWindowState.Normal;
    /// <summary>
    /// Device name of the chosen display; an empty value means the choice is automatic.
    /// </summary>
    private string preferredMonitor;
    private bool fullScreen;
    /// <summary>
    /// Window bounds saved on entering fullscreen and reapplied on leaving it.
    /// </summary>
    private Rectangle windowedBounds;
    /// <summary>
    /// True while this class changes the form itself, so OnResize ignores those changes.
    /// </summary>
    private bool applyingPlacement;
    private bool disposed;
    /// <summary>
    /// Set only if the subscription succeeded, so Dispose removes only what was added.
    /// </summary>
    private bool listeningForChanges;
    private bool startFullscreen;

    public bool StartFullscreen { get { return startFullscreen; } private set { startFullscreen = value; } }

    public MonitorPlacement(Form form, ContextMenuStrip trayMenu, string preferencePath = null) {
        this.form = form;
        this.trayMenu = trayMenu;
        this.preferencePath = preferencePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KalendarzOutlook", "monitor-config.txt");
        minimumSize = form.MinimumSize;
        windowBorder = form.FormBorderStyle;
        // ReadPreference also sets StartFullscreen, so it must run before the Load handler reads
        // that flag.
        preferredMonitor = ReadPreference();
        // Manual start position keeps Windows from overriding the bounds set in code.
        form.StartPosition = FormStartPosition.Manual;
        // Inserting at indexes 1 and 2 needs at least one existing item in the tray menu,
        // otherwise Insert throws.
        trayMenu.Items.Insert(1, monitorMenu);
        trayMenu.Items.Insert(2, fullscreenMenu);
        // Toggling also reveals the window, since SetFullscreen on its own leaves a hidden form
        // hidden.
        fullscreenMenu.Click += delegate { SetFullscreen(!fullScreen); Restore(); };
        // The monitor submenu is rebuilt on every opening, so it always lists the displays
        // connected at that moment.
        trayMenu.Opening += new CancelEventHandler(OnMenuOpening);
        form.Load += new EventHandler(OnLoad);
        form.Resize += new EventHandler(OnResize);
        form.Disposed += new EventHandler(OnFormDisposed);
        try {
            SystemEvents.DisplaySettingsChanged += new EventHandler(OnDisplaySettingsChanged);
            listeningForChanges = true;
        } catch (InvalidOperationException) {
            // SystemEvents requires a Windows desktop session; placement still works without live updates.
        } catch (System.Runtime.InteropServices.ExternalException) {
            // The shell window may be unavailable; live updates are optional.
        }
    }

    public bool IsFullscreen { get { return fullScreen; } }

    /// <summary>Shows the window on the selected monitor.</summary>
    public void Restore() { PlaceWindow(SelectMonitor(GetMonitors(), preferredMonitor), true, false); }

    /// <summary>
    /// Saving comes first, so a failed write throws before the flag or the window changes.
    /// </summary>
    public void SetStartFullscreen(bool enabled) {
        SavePreference(preferredMonitor, enabled);
        StartFullscreen = enabled;
        SetFullscreen(enabled);
    }

    /// <summary>Switches between a borderless full-display presentation and normal window mode.</summary>
    public void SetFullscreen(bool enabled) {
        // Repeating the current mode does nothing, which keeps windowedBounds from being
        // overwritten by fullscreen bounds.
        if (disposed || form.IsDisposed || enabled == fullScreen) return;
        if (enabled) {
            // RestoreBounds gives the normal-size rectangle of a maximized or minimized window.
            windowedBounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
            // A minimized form reports a one-point restore placeholder. Restore the visible window,
            // not that placeholder, when the user leaves fullscreen.
            if (windowedBounds.Width <= 0 || windowedBounds.Height <= 0) windowedBounds = form.Bounds;
            windowedState = form.WindowState == FormWindowState.Minimized ? lastVisibleState : form.WindowState;
            fullScreen = true;
        } else {
            bool wasVisible = form.Visible;
            // A fullscreen window that is minimized at this moment stays minimized; otherwise the
            // saved windowed state is reapplied.
            FormWindowState targetState = form.WindowState == FormWindowState.Minimized ? FormWindowState.Minimized : windowedState;
            // Cleared before the PlaceWindow call below, so that call takes the windowed path.
            fullScreen = false;
            applyingPlacement = true;
            form.SuspendLayout();
            try {
                // Passing through Normal first makes the border and bounds apply to the restored
                // window, not to a maximized or minimized one.
                form.WindowState = FormWindowState.Normal;
                form.FormBorderStyle = windowBorder;
                form.Bounds = windowedBounds;
                form.WindowState = targetState;
                lastVisibleState = windowedState;
                // A form that was hidden in the tray stays hidden after these changes.
                if (!wasVisible) form.Hide();
            } finally {
                form.ResumeLayout(true);
                applyingPlacement = false;
            }
        }
        // Reapplies placement on the selected display without revealing the form; in fullscreen
        // this covers the whole monitor.
        PlaceWindow(SelectMonitor(GetMonitors(), preferredMonitor), false, false);
        fullscreenMenu.Checked = fullScreen;
    }

    private void OnLoad(object sender, EventArgs args) {
        // The first placement always centers the window in the chosen display's working area.
        PlaceWindow(SelectMonitor(GetMonitors(), preferredMonitor), false, true);
        if (StartFullscreen) {
            // Starting from Normal makes SetFullscreen record a normal window as the state to
            // return to.
            form.WindowState = FormWindowState.Normal;
            SetFullscreen(true);
        }
    }

    private void OnResize(object sender, EventArgs args) {
        // Programmatic changes, fullscreen and minimizing are skipped, so only a visible state
        // chosen by the user is kept.
        if (!applyingPlacement && !fullScreen && form.WindowState != FormWindowState.Minimized) lastVisibleState = form.WindowState;
    }

    private void OnMenuOpening(object sender, CancelEventArgs args) {
        fullscreenMenu.Checked = fullScreen;
        RebuildMenu();
    }

    private void RebuildMenu() {
        // Old items are disposed as they are removed, because every rebuild creates new ones.
        while (monitorMenu.DropDownItems.Count > 0) {
            ToolStripItem old = monitorMenu.DropDownItems[0];
            monitorMenu.DropDownItems.RemoveAt(0);
            old.Dispose();
        }
        List<MonitorInfo> monitors = GetMonitors();
        ToolStripMenuItem automatic = new ToolStripMenuItem(L.T("Automatycznie — monitor dodatkowy"));
        automatic.Checked = String.IsNullOrEmpty(preferredMonitor);
        automatic.Click += delegate { ChooseMonitor(""); };
        monitorMenu.DropDownItems.Add(automatic);
        monitorMenu.DropDownItems.Add(new ToolStripSeparator());
        // Starts true in automatic mode; otherwise it becomes true only when a listed display
        // matches the saved name.
        bool savedMonitorConnected = String.IsNullOrEmpty(preferredMonitor);
        for (int i = 0; i < monitors.Count; i++) {
            MonitorInfo monitor = monitors[i];
            bool selected = String.Equals(preferredMonitor, monitor.DeviceName, StringComparison.OrdinalIgnoreCase);
            savedMonitorConnected |= selected;
            // The label number is the text after the last DISPLAY in the device name, so a name
            // ending in DISPLAY3 gives 3; if that text is missing or not a number, the 1-based
            // position in the sorted list is used.
            int numberStart = monitor.DeviceName.LastIndexOf("DISPLAY", StringComparison.OrdinalIgnoreCase);
            string number = numberStart >= 0 ? monitor.DeviceName.Substring(numberStart + 7) : "";
            int displayNumber;
            if (!int.TryParse(number, out displayNumber)) number = (i + 1).ToString();
            string label = L.T("Monitor ") + number + (monitor.Primary ? L.T(" — główny") : L.T(" — dodatkowy")) + " (" + monitor.Bounds.Width + " × " + monitor.Bounds.Height + ")";
            ToolStripMenuItem item = new ToolStripMenuItem(label) { Checked = selected };
            // The monitor variable is declared inside the loop, so each item's handler selects its
            // own display.
            item.Click += delegate { ChooseMonitor(monitor.DeviceName); };
            monitorMenu.DropDownItems.Add(item);
        }
        if (!savedMonitorConnected) {
            monitorMenu.DropDownItems.Add(new ToolStripSeparator());
            monitorMenu.DropDownItems.Add(new ToolStripMenuItem(L.T("Wybrany monitor jest odłączony")) { Enabled = false });
        }
    }

    private void ChooseMonitor(string deviceName) {
        try {
            // The field is updated only after a successful save, so a failed write leaves the
            // current choice unchanged.
            SavePreference(deviceName, StartFullscreen);
            preferredMonitor = deviceName;
        } catch (Exception ex) {
            // Only file access failures are shown to the user; any other exception propagates.
            if (!(ex is IOException) && !(ex is UnauthorizedAccessException) && !(ex is SecurityException)) throw;
            MessageBox.Show(form, L.T("Nie udało się zapisać wyboru monitora.\n") + ex.Message, L.T("Kalendarz Outlook"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Reveals the window and centers it on the newly chosen display.
        PlaceWindow(SelectMonitor(GetMonitors(), preferredMonitor), true, true);
    }

    /// <summary>
    /// Fits the window into the display's working area; reveal shows and activates it, and center
    /// forces centering.
    /// </summary>
    private void PlaceWindow(MonitorInfo monitor, bool reveal, bool center) {
        if (disposed || form.IsDisposed || monitor == null) return;
        if (fullScreen) {
            PlaceFullscreen(monitor, reveal);
            return;
        }
        Rectangle area = monitor.WorkingArea;
        if (area.Width <= 0 || area.Height <= 0) return;
        FormWindowState current = form.WindowState;
        // A minimized window that is being revealed comes back in the last state the user saw.
        FormWindowState visible = reveal && current == FormWindowState.Minimized ? lastVisibleState : current;
        Rectangle bounds = current == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
        // A zero size from RestoreBounds falls back to the current bounds.
        if (bounds.Width <= 0 || bounds.Height <= 0) bounds = form.Bounds;
        // The minimum size is capped at the working area, so a 1200×800 minimum on a 1024×768 area
        // becomes 1024×768; the window then grows to at least that size.
        Size available = new Size(Math.Min(minimumSize.Width, area.Width), Math.Min(minimumSize.Height, area.Height));
        bounds.Size = new Size(Math.Max(bounds.Width, available.Width), Math.Max(bounds.Height, available.Height));
        // The window moves only when centering is requested or it does not fit wholly inside the
        // area; CenterBounds also clips its size to the area.
        Rectangle target = center || !area.Contains(bounds) ? CenterBounds(area, bounds.Size) : bounds;
        applyingPlacement = true;
        form.SuspendLayout();
        try {
            // The window returns to the normal state before it moves, so that a maximized
            // window does not stay on the previous display.
            if (current != FormWindowState.Normal) form.WindowState = FormWindowState.Normal;
            form.MinimumSize = available;
            form.StartPosition = FormStartPosition.Manual;
            form.Bounds = target;
            form.WindowState = visible;
            if (reveal) {
                form.Show();
                // The state is applied again after Show, so the shown window ends in that state.
                form.WindowState = visible;
                form.Activate();
                form.BringToFront();
            }
        } finally {
            form.ResumeLayout(true);
            applyingPlacement = false;
        }
    }

    private void PlaceFullscreen(MonitorInfo monitor, bool reveal) {
        // A display with empty bounds is skipped and the form is left as it is.
        if (monitor.Bounds.Width <= 0 || monitor.Bounds.Height <= 0) return;
        bool wasVisible = form.Visible;
        // Revealing always ends in Normal; a minimized fullscreen window stays minimized only when
        // it is not being revealed.
        FormWindowState state = reveal || form.WindowState != FormWindowState.Minimized ? FormWindowState.Normal : FormWindowState.Minimized;
        applyingPlacement = true;
        form.SuspendLayout();
        try {
            form.WindowState = FormWindowState.Normal;
            // Cleared so the old minimum cannot keep the borderless window larger than the
            // display.
            form.MinimumSize = Size.Empty;
            form.FormBorderStyle = FormBorderStyle.None;
            form.StartPosition = FormStartPosition.Manual;
            form.Bounds = monitor.Bounds;
            form.WindowState = state;
            if (reveal) {
                form.Show();
                form.WindowState = state;
                form.Activate();
                form.BringToFront();
            } else if (!wasVisible) {
                // A hidden tray application must not appear when displays are changed in the background.
                form.Hide();
            }
        } finally {
            form.ResumeLayout(true);
            applyingPlacement = false;
        }
    }

    /// <summary>
    /// This event can arrive on another thread, so placement is passed to the form's thread with
    /// BeginInvoke; with no handle yet there is nothing to move.
    /// </summary>
    private void OnDisplaySettingsChanged(object sender, EventArgs args) {
        if (disposed || form.IsDisposed || !form.IsHandleCreated) return;
        // The guards are checked again inside the delegate because the form may be disposed before
        // it runs, and an InvalidOperationException from BeginInvoke drops that update.
        try { form.BeginInvoke((Action)delegate {
            if (!disposed && !form.IsDisposed) PlaceWindow(SelectMonitor(GetMonitors(), preferredMonitor), false, false);
        }); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// The first line holds the device name and the second the start-fullscreen flag; a missing or
    /// unreadable file gives automatic choice and a windowed start.
    /// </summary>
    private string ReadPreference() {
        try {
            if (!File.Exists(preferencePath)) return "";
            string[] lines = File.ReadAllLines(preferencePath);
            // The original one-line file remains fully valid; fullscreen defaults off.
            bool fullscreen;
            // Anything other than a parsable true on the second line gives false.
            StartFullscreen = lines.Length > 1 && Boolean.TryParse(lines[1].Trim(), out fullscreen) && fullscreen;
            return lines.Length > 0 ? lines[0].Trim() : "";
        } catch (IOException) {
            return "";
        } catch (UnauthorizedAccessException) {
            return "";
        } catch (SecurityException) {
            return "";
        }
    }

    private void SavePreference(string deviceName, bool startFullscreen) {
        // Writes to a side file first and then swaps it in, so a failed write leaves the previous
        // file intact.
        Directory.CreateDirectory(Path.GetDirectoryName(preferencePath));
        string temporaryPath = preferencePath + ".new";
        File.WriteAllLines(temporaryPath, new[] { deviceName, startFullscreen.ToString() });
        if (File.Exists(preferencePath)) File.Replace(temporaryPath, preferencePath, null);
        else File.Move(temporaryPath, preferencePath);
    }

    private static List<MonitorInfo> GetMonitors() {
        List<MonitorInfo> monitors = new List<MonitorInfo>();
        foreach (Screen screen in Screen.AllScreens) monitors.Add(new MonitorInfo(screen.DeviceName, screen.Primary, screen.Bounds, screen.WorkingArea));
        // Sort by device name so the order stays stable between calls.
        monitors.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.DeviceName, right.DeviceName));
        return monitors;
    }

    /// <summary>Chooses the saved monitor when connected; otherwise prefers an additional monitor.</summary>
    internal static MonitorInfo SelectMonitor(IList<MonitorInfo> monitors, string preference) {
        // Order of choice: the saved name (case-insensitive), then the first non-primary display
        // in sorted order, then the primary, and null for an empty list.
        foreach (MonitorInfo monitor in monitors)
            if (!String.IsNullOrEmpty(preference) && String.Equals(monitor.DeviceName, preference, StringComparison.OrdinalIgnoreCase)) return monitor;
        foreach (MonitorInfo monitor in monitors) if (!monitor.Primary) return monitor;
        foreach (MonitorInfo monitor in monitors) if (monitor.Primary) return monitor;
        return monitors.Count > 0 ? monitors[0] : null;
    }

    /// <summary>Centers a window of the given size in the working area, clamped to fit the display.</summary>
    internal static Rectangle CenterBounds(Rectangle workingArea, Size windowSize) {
        // Each side is clipped to the area and kept at least 1; a 1000×700 window in area
        // (0,0,1920,1040) lands at (460,170).
        int width = Math.Max(1, Math.Min(windowSize.Width, workingArea.Width));
        int height = Math.Max(1, Math.Min(windowSize.Height, workingArea.Height));
        return new Rectangle(workingArea.Left + (workingArea.Width - width) / 2,
            workingArea.Top + (workingArea.Height - height) / 2, width, height);
    }

    private void OnFormDisposed(object sender, EventArgs args) { Dispose(); }

    /// <summary>
    /// Running it twice does nothing; the disposed flag also stops queued placement work and later
    /// calls, and handlers are removed with new delegates that match by target and method.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        if (listeningForChanges) SystemEvents.DisplaySettingsChanged -= new EventHandler(OnDisplaySettingsChanged);
        trayMenu.Opening -= new CancelEventHandler(OnMenuOpening);
        form.Load -= new EventHandler(OnLoad);
        form.Resize -= new EventHandler(OnResize);
        form.Disposed -= new EventHandler(OnFormDisposed);
        trayMenu.Items.Remove(monitorMenu);
        monitorMenu.Dispose();
        trayMenu.Items.Remove(fullscreenMenu);
        fullscreenMenu.Dispose();
    }
}
}
