/*
 * Runs a tray-resident calendar window that signs in to Microsoft, pages through the Graph
 * calendar view for the chosen days and hands the events to a ScheduleSurface for drawing. Load
 * reads the account and display settings from text files under AppData, then LoadEvents drives
 * each fetch: EnsureSessionAsync takes tokens from a DPAPI-protected cache, renews them silently
 * or opens an interactive sign-in, and FetchCalendarAsync pulls the pages. Shared flags
 * (refreshingCalendar, configuringConnection, updatingApplication, refreshQueued) keep refreshes,
 * connection setup and self-update from overlapping. The closing token source is cancelled on
 * FormClosed, and every awaited network call checks it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using Timer=System.Windows.Forms.Timer;
namespace KalendarzOutlook {
/// <summary>
/// Closing the window only hides it to the tray; the process ends only through the tray exit item
/// or a started update, and both of these set allowExit first.
/// </summary>
public sealed class CalendarForm : Form {
    /// <summary>
    /// RedirectUri is shown in ClientIdDialog and passed to MicrosoftSession; LoadConfig and
    /// EnsureClientId replace the two default ids.
    /// </summary>
    private const string DefaultClientId="00000000-0000-0000-0000-000000000000"; private const string RedirectUri="https://127.0.0.1:4174/callback/"; private const string DefaultTenantId="00000000-0000-0000-0000-000000000000";
    private readonly DateTimePicker startPicker=new DateTimePicker(); private readonly NumericUpDown daysForward=new NumericUpDown(); private readonly Button loginButton=new Button(), refreshButton=new Button(), settingsButton=new Button();
    private readonly Label status=new Label(), lastRefresh=new Label(); private readonly Panel scroll=new Panel(); private readonly ScheduleSurface surface=new ScheduleSurface(); private readonly HttpClient http=new HttpClient(); private readonly Timer autoRefreshTimer=new Timer();
    private readonly Timer clockTimer=new Timer(); private readonly Label clockLabel=new Label(); private readonly NotifyIcon trayIcon; private readonly ToolStripMenuItem serverUpdateItem;
    private readonly StartupUpdateCheck startupUpdateCheck;
    /// <summary>
    /// loadingInitialConfig stays true until the Load handler has applied the saved values, so the
    /// picker and daysForward change handlers do not fetch or save partway through loading.
    /// </summary>
    private bool allowExit, hasSavedAccount, loadingInitialConfig=true;
    /// <summary>
    /// Set for the whole LoadEvents loop; while it is set, ConfigureConnection is refused and the
    /// auto-scroll predicate stays false.
    /// </summary>
    private bool refreshingCalendar;
    private bool configuringConnection;
    private bool updatingApplication;
    /// <summary>
    /// Any LoadEvents call during a running refresh only sets this flag, so several requests
    /// collapse into one extra pass of the running loop.
    /// </summary>
    private bool refreshQueued;
    /// <summary>
    /// Consumed by the next loop pass, where it forces a full interactive sign-in instead of silent
    /// renewal.
    /// </summary>
    private bool interactiveRequested;
    /// <summary>
    /// While set, non-interactive passes stop at the top of the loop, so timer ticks never open a
    /// sign-in page by themselves.
    /// </summary>
    private bool needsUserLogin;
    /// <summary>
    /// Set when silent renewal was cancelled or could not start; the Refresh button then turns its
    /// request into an interactive one.
    /// </summary>
    private bool silentRenewalUnavailable;
    /// <summary>
    /// Lets the token cache be read at most once per run; ConfigureConnection also sets it so a
    /// stale cache cannot be reloaded over the tokens it has just cleared.
    /// </summary>
    private bool sessionCacheLoaded;
    /// <summary>
    /// Separates the update balloon from the hidden-to-tray balloon, so only a click on the update
    /// balloon starts an update.
    /// </summary>
    private bool updateBalloonActive;
    /// <summary>
    /// The picker follows the date across midnight only while the user has left it on today.
    /// </summary>
    private bool followToday=true;
    private bool sessionCacheSaveFailed;
    /// <summary>
    /// Kept so that ApplyLanguage can redraw the update menu and tray texts in a newly chosen
    /// language.
    /// </summary>
    private Version availableUpdateVersion;
    private DateTime observedToday=DateTime.Today;
    private DateTime? lastRefreshTime;
    private readonly CancellationTokenSource closing=new CancellationTokenSource();
    private readonly MonitorPlacement monitorPlacement;
    private readonly CalendarAutoScroll calendarAutoScroll;
    private EmbeddedLogin embeddedLogin;
    private string accessToken, refreshToken; private DateTime tokenExpiresUtc;
    private string clientId=DefaultClientId,tenantId=DefaultTenantId;
    /// <summary>
    /// The window stays off the taskbar; the tray icon and the restore message are the ways to
    /// bring it back.
    /// </summary>
    public CalendarForm(){ShowInTaskbar=false;
        Text=L.T("Kalendarz Outlook");Icon=SystemIcons.Application;StartPosition=FormStartPosition.CenterScreen;MinimumSize=new Size(900,620);Size=new Size(1250,820);BackColor=Color.White;
        // The exit item sets allowExit and hides the icon before Close, so FormClosing lets the
        // close go through instead of hiding the window again.
        var trayMenu=new ContextMenuStrip();trayMenu.Items.Add(L.T("Otwórz kalendarz"),null,delegate{RestoreFromTray();});trayMenu.Items.Add(L.T("Ustawienia"),null,delegate{RestoreFromTray();ShowSettings();});var serverUpdate=new ToolStripMenuItem(L.T("Aktualizacja aplikacji"));serverUpdateItem=new ToolStripMenuItem(L.T("Sprawdź na serwerze"));serverUpdateItem.Click+=delegate{UpdateApplication(false);};serverUpdate.DropDownItems.Add(serverUpdateItem);serverUpdate.DropDownItems.Add(L.T("Wybierz ZIP/EXE z dysku lub udziału sieciowego"),null,delegate{UpdateApplication(true);});trayMenu.Items.Add(serverUpdate);trayMenu.Items.Add(L.T("O aplikacji"),null,delegate{RestoreFromTray();ShowAbout();});trayMenu.Items.Add(L.T("Zakończ aplikację"),null,delegate{allowExit=true;trayIcon.Visible=false;Close();});
        monitorPlacement=new MonitorPlacement(this,trayMenu);
        // A balloon click starts a server update only while the balloon on screen is the update
        // one.
        trayIcon=new NotifyIcon();trayIcon.Icon=SystemIcons.Application;trayIcon.Text=L.T("Kalendarz Outlook");trayIcon.ContextMenuStrip=trayMenu;trayIcon.Visible=true;trayIcon.DoubleClick+=delegate{RestoreFromTray();};trayIcon.BalloonTipClicked+=delegate{if(updateBalloonActive)UpdateApplication(false);};
        // The startup check gets the running assembly version, the server reader, the check
        // routine, a callback on this form and the closing token, which stops it on exit.
        startupUpdateCheck=new StartupUpdateCheck(Assembly.GetExecutingAssembly().GetName().Version,ApplicationUpdate.ReadServer,ApplicationUpdate.CheckAsync,release=>NotifyStartupUpdate(release),closing.Token);
        // The check waits until the form is first shown instead of running during construction.
        Shown+=async delegate{await startupUpdateCheck.CheckAsync();};
        var top=new Panel(){Dock=DockStyle.Top,Height=64,BackColor=Color.FromArgb(15,108,189),Padding=new Padding(18,11,18,9)};
        var title=new Label{Text=L.T("Kalendarz Outlook"),ForeColor=Color.White,Font=new Font("Segoe UI",15,FontStyle.Bold),AutoSize=true,Location=new Point(18,18)};
        clockLabel.Dock=DockStyle.Right;clockLabel.Width=125;clockLabel.TextAlign=ContentAlignment.MiddleCenter;clockLabel.ForeColor=Color.White;clockLabel.Font=new Font("Segoe UI",16,FontStyle.Bold);top.Controls.Add(clockLabel);top.Controls.Add(title);
        // The one-second tick also handles the midnight rollover through UpdateClock.
        UpdateClock();clockTimer.Interval=1000;clockTimer.Tick+=delegate{UpdateClock();};clockTimer.Start();
        var controls=new FlowLayoutPanel(){Dock=DockStyle.Top,Height=58,Padding=new Padding(14,10,14,6),BackColor=Color.FromArgb(247,248,250),WrapContents=false};
        controls.Controls.Add(new Label{Text=L.T("Od dnia"),AutoSize=true,Margin=new Padding(0,9,7,0),Font=new Font("Segoe UI",9)});
        startPicker.Format=DateTimePickerFormat.Short;startPicker.Value=DateTime.Today;startPicker.Width=115;controls.Controls.Add(startPicker);
        // daysForward counts days after the start date, so 0 to 14 gives 1 to 15 columns; the
        // default of 5 shows six days.
        controls.Controls.Add(new Label{Text=L.T("Dni do przodu"),AutoSize=true,Margin=new Padding(18,9,7,0),Font=new Font("Segoe UI",9)});daysForward.Minimum=0;daysForward.Maximum=14;daysForward.Value=5;daysForward.Width=58;controls.Controls.Add(daysForward);
        loginButton.Text=L.T("Połącz z Outlook");loginButton.AutoSize=true;loginButton.Height=34;loginButton.Margin=new Padding(20,0,5,0);
        refreshButton.Text=L.T("Odśwież");refreshButton.AutoSize=true;refreshButton.Height=34;refreshButton.Enabled=false;
        settingsButton.Text=L.T("Ustawienia");settingsButton.AutoSize=true;settingsButton.Height=34;
        controls.Controls.Add(loginButton);controls.Controls.Add(refreshButton);controls.Controls.Add(settingsButton);
        status.Text=L.T("Zaloguj się, aby pobrać wydarzenia.");status.AutoSize=true;status.ForeColor=Color.DimGray;status.Margin=new Padding(18,9,0,0);
        var bottom=new Panel(){Dock=DockStyle.Bottom,Height=29,BackColor=Color.FromArgb(247,248,250),Padding=new Padding(14,0,14,0)};
        status.Dock=DockStyle.Fill;status.AutoSize=false;status.AutoEllipsis=true;status.TextAlign=ContentAlignment.MiddleLeft;
        lastRefresh.Dock=DockStyle.Right;lastRefresh.Width=270;lastRefresh.TextAlign=ContentAlignment.MiddleRight;lastRefresh.ForeColor=Color.DimGray;
        bottom.Controls.Add(status);bottom.Controls.Add(lastRefresh);
        // The surface is anchored top-left inside an auto-scrolling panel, and the size set by
        // ResizeSurface is what makes the panel scroll.
        scroll.Dock=DockStyle.Fill;scroll.AutoScroll=true;scroll.BackColor=Color.White;surface.Location=new Point(0,0);surface.Anchor=AnchorStyles.Left|AnchorStyles.Top;scroll.Controls.Add(surface);
        // The fill panel is added first and the header last, so the header takes the outermost top
        // edge, the controls strip sits under it, and the scroll panel fills the rest.
        Controls.Add(scroll);Controls.Add(bottom);Controls.Add(controls);Controls.Add(top);
        ApplyTheme();
        // Auto-scroll runs only when events exist, no refresh is in progress and no interactive
        // sign-in page is in use.
        calendarAutoScroll=new CalendarAutoScroll(this,scroll,surface,()=>surface.Events.Count>0&&!refreshingCalendar&&(embeddedLogin==null||!embeddedLogin.IsInteractive));
        ApplyLanguage();
        // Account ids load before the display settings, and the display settings load before
        // theme, start date and size are applied; loadingInitialConfig is cleared only afterwards.
        Load+=delegate{LoadConfig();LoadDisplayConfig();ApplyTheme();surface.StartDate=startPicker.Value.Date;ResizeSurface();loadingInitialConfig=false;
            // BeginInvoke defers this until after Load, once layout sizes are final; at 9:xx the
            // view scrolls to HourGridStart+480, and before 1:00 Math.Max keeps the offset at
            // HourGridStart.
            refreshButton.Enabled=hasSavedAccount;BeginInvoke(new Action(()=>{if(!surface.ListView)scroll.AutoScrollPosition=new Point(0,surface.HourGridStart+Math.Max(0,(DateTime.Now.Hour-1)*60));LoadEvents();}));};
        scroll.Resize+=delegate{ResizeSurface();};
        // Choosing today turns followToday back on; any other date turns it off.
        startPicker.ValueChanged+=delegate{followToday=startPicker.Value.Date==DateTime.Today;if(!loadingInitialConfig)LoadEvents();};
        daysForward.ValueChanged+=delegate{if(loadingInitialConfig)return;ResizeSurface();SaveDisplayConfig();LoadEvents();};
        loginButton.Click+=delegate{ConfigureConnection();};
        // When silent renewal cannot work, the Refresh button asks for an interactive sign-in
        // instead.
        refreshButton.Click+=delegate{if(needsUserLogin||silentRenewalUnavailable)interactiveRequested=true;LoadEvents();};
        settingsButton.Click+=delegate{ShowSettings();};
        autoRefreshTimer.Tick+=delegate{LoadEvents();};
        // Only a user close is turned into hide-to-tray; shutdown and closes with allowExit set go
        // ahead. updateBalloonActive is cleared so a click on this balloon starts no update.
        FormClosing+=delegate(object sender,FormClosingEventArgs e){if(!allowExit&&e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();updateBalloonActive=false;trayIcon.ShowBalloonTip(2500,L.T("Kalendarz Outlook"),L.T("Aplikacja nadal działa. Kliknij ikonę obok zegara, aby ją otworzyć."),ToolTipIcon.Info);}};
        // The token is cancelled before anything is disposed, so awaits that are still pending
        // stop at their next check.
        FormClosed+=delegate{closing.Cancel();calendarAutoScroll.Dispose();monitorPlacement.Dispose();if(embeddedLogin!=null)embeddedLogin.Dispose();autoRefreshTimer.Dispose();clockTimer.Dispose();trayIcon.Visible=false;trayIcon.Dispose();};
    }

    private void ApplyLanguage(){
        L.Apply(this);L.Apply(trayIcon.ContextMenuStrip.Items);trayIcon.Text=L.ReTranslate(trayIcon.Text);trayIcon.BalloonTipTitle=L.ReTranslate(trayIcon.BalloonTipTitle);trayIcon.BalloonTipText=L.ReTranslate(trayIcon.BalloonTipText);if(availableUpdateVersion!=null){var updateName="v"+availableUpdateVersion.Minor;serverUpdateItem.Text=L.T("Dostępna wersja ")+updateName+L.T(" — pobierz…");trayIcon.Text=L.T("Kalendarz Outlook — dostępna ")+updateName;}
        if(lastRefreshTime.HasValue)lastRefresh.Text=L.T("Ostatnia aktualizacja: ")+lastRefreshTime.Value.ToString("dd MMM HH:mm:ss",L.Culture);
        // A custom format taken from the culture's short date pattern makes the picker follow the
        // app language instead of the system locale.
        startPicker.Format=DateTimePickerFormat.Custom;startPicker.CustomFormat=L.Culture.DateTimeFormat.ShortDatePattern;ResizeSurface();surface.Invalidate();
    }

    /// <summary>
    /// Work beyond the clock text happens only on a date change: the picker is moved to the new
    /// date when following today, and that fires its change handler and a fetch; otherwise the
    /// surface is only repainted.
    /// </summary>
    private void UpdateClock(){var now=DateTime.Now;clockLabel.Text=now.ToString("HH:mm:ss");if(now.Date==observedToday)return;observedToday=now.Date;if(followToday)startPicker.Value=now.Date;else surface.Invalidate();}

    private void RestoreFromTray(){monitorPlacement.Restore();}
    /// <summary>
    /// A zero RestoreMessage is skipped, so no ordinary message can match it.
    /// </summary>
    protected override void WndProc(ref Message message){if(Program.RestoreMessage!=0 && message.Msg==Program.RestoreMessage)RestoreFromTray();base.WndProc(ref message);}
    /// <summary>
    /// F11 toggles full screen and Escape only leaves it; both are left alone while an interactive
    /// sign-in is shown, so the keys reach the login page.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message,Keys keyData){
        if(monitorPlacement!=null && (embeddedLogin==null || !embeddedLogin.IsInteractive)){
            if(keyData==Keys.Escape && monitorPlacement.IsFullscreen){monitorPlacement.SetFullscreen(false);return true;}
            if(keyData==Keys.F11){monitorPlacement.SetFullscreen(!monitorPlacement.IsFullscreen);return true;}
        }
        return base.ProcessCmdKey(ref message,keyData);
    }
    private void ShowAbout(){
        if(updatingApplication)return;
        // Only one owned dialog at a time: an open one is brought to front instead of opening
        // another.
        foreach(Form opened in OwnedForms)if(opened.Visible){opened.Activate();return;}
        using(var dialog=new AboutDialog(surface.DarkTheme))dialog.ShowDialog(this);
    }

    private void NotifyStartupUpdate(UpdateRelease release){
        // Late results are dropped once the form is closing or a manual update is already running.
        if(IsDisposed || closing.IsCancellationRequested || updatingApplication)return;
        availableUpdateVersion=release.Version;
        var updateName="v"+release.Version.Minor;
        serverUpdateItem.Text=L.T("Dostępna wersja ")+updateName+L.T(" — pobierz…");
        trayIcon.Text=L.T("Kalendarz Outlook — dostępna ")+updateName;
        updateBalloonActive=true;
        trayIcon.BalloonTipTitle=L.T("Dostępna aktualizacja ")+updateName;
        trayIcon.BalloonTipText=L.T("Kliknij, aby pobrać i zainstalować nową wersję Kalendarza Outlook.");
        trayIcon.BalloonTipIcon=ToolTipIcon.Info;
        trayIcon.ShowBalloonTip(8000);
    }

    private void ShowSettings(){
        if(updatingApplication)return;
        foreach(Form opened in OwnedForms)if(opened.Visible){opened.Activate();return;}
        using(var dialog=new SettingsDialog(surface.ListView,surface.AlternatingColors,surface.CustomColor,surface.ShowDescriptions,surface.EventFontSize,surface.BoldEvents,RefreshMinutes,(int)daysForward.Value,surface.DarkTheme,WindowsStartup.ReadPreference(),monitorPlacement.StartFullscreen,calendarAutoScroll.Enabled,calendarAutoScroll.IntervalSeconds,calendarAutoScroll.Smooth,ApplicationUpdate.ReadServer())){
            // Settings are stored in order (update server, autostart, full screen, then display
            // and language); the first failed save shows a message and returns, so the later
            // settings are not applied. Exception types not listed are rethrown.
            if(dialog.ShowDialog(this)!=DialogResult.OK)return;
            try{ApplicationUpdate.SaveServer(dialog.UpdateServer);}catch(Exception e){MessageBox.Show(this,L.T("Nie udało się zapisać serwera aktualizacji.\n")+e.Message,L.T("Ustawienia"),MessageBoxButtons.OK,MessageBoxIcon.Exclamation);return;}
            if(dialog.AutomaticStartup!=null){
                try{WindowsStartup.SetEnabled(dialog.AutomaticStartup.Value);}catch(Exception e){if(!(e is IOException||e is UnauthorizedAccessException||e is System.Security.SecurityException||e is InvalidOperationException))throw;MessageBox.Show(this,L.T("Nie udało się zapisać autostartu.\n")+e.Message,L.T("Ustawienia kalendarza"),MessageBoxButtons.OK,MessageBoxIcon.Exclamation);return;}
            }
            try{monitorPlacement.SetStartFullscreen(dialog.StartFullscreen);}catch(Exception e){if(!(e is IOException||e is UnauthorizedAccessException||e is System.Security.SecurityException))throw;MessageBox.Show(this,L.T("Nie udało się zapisać trybu pełnoekranowego.\n")+e.Message,L.T("Ustawienia kalendarza"),MessageBoxButtons.OK,MessageBoxIcon.Exclamation);return;}
            // Compared before assignment, because the next line overwrites ListView.
            bool layoutChanged=surface.ListView!=dialog.ListView;
            surface.ListView=dialog.ListView;surface.AlternatingColors=dialog.AlternatingColors;surface.CustomColor=dialog.CustomColor;surface.ShowDescriptions=dialog.ShowDescriptions;surface.EventFontSize=dialog.EventFontSize;surface.BoldEvents=dialog.BoldEvents;surface.DarkTheme=dialog.DarkTheme;
            calendarAutoScroll.Configure(dialog.AutoScrollEnabled,dialog.AutoScrollSeconds,dialog.SmoothScroll);
            ApplyTheme();
            // The timer state is the only record of the refresh interval; RefreshMinutes reads it
            // back, so 0 leaves it stopped and saves as 0.
            autoRefreshTimer.Stop();if(dialog.RefreshMinutes>0){autoRefreshTimer.Interval=dialog.RefreshMinutes*60000;autoRefreshTimer.Start();}
            // Changing daysForward fires its handler, which resizes, saves and fetches; when the
            // value is unchanged, resize and save must be done here.
            if(daysForward.Value!=dialog.DaysForward)daysForward.Value=dialog.DaysForward;else{ResizeSurface();SaveDisplayConfig();}
            if(layoutChanged)scroll.AutoScrollPosition=Point.Empty;
            if(dialog.Language!=L.SelectedLanguage){
                // The language is applied only after it has been saved; if the save fails, the old
                // language stays.
                try{L.Save(dialog.Language);}catch(Exception e){if(!(e is IOException||e is UnauthorizedAccessException))throw;MessageBox.Show(this,L.T("Nie udało się zapisać języka.\n")+e.Message,L.T("Ustawienia"),MessageBoxButtons.OK,MessageBoxIcon.Exclamation);return;}
                L.Use(dialog.Language);
                ApplyLanguage();
            }
        }
    }

    private async void UpdateApplication(bool chooseFile)
    {
        // Refused while an update is running or any owned dialog is open; Mono keeps a closed
        // message box among the owned forms, hidden.
        if(updatingApplication || Array.Exists(OwnedForms,opened=>opened.Visible))return;
        // preparedPath is discarded in finally unless keepUpdate shows the helper was started with
        // it.
        startupUpdateCheck.Suppress();updateBalloonActive=false;updatingApplication=true;string preparedPath=null;bool keepUpdate=false;
        try
        {
            RestoreFromTray();
            if(chooseFile)
            {
                string source,target;
                using(OpenFileDialog picker=new OpenFileDialog{Title=L.T("Wybierz aktualizację z dysku lub udziału sieciowego"),Filter=L.T("Kalendarz Outlook")+" (ZIP, EXE)|*.zip;*.exe",CheckFileExists=true,Multiselect=false,RestoreDirectory=true})
                {
                    // Returning inside try still runs finally, which resets updatingApplication.
                    if(picker.ShowDialog(this)!=DialogResult.OK)return;
                    source=picker.FileName;
                }
                status.Text=L.T("Sprawdzam wybraną aktualizację…");
                target=Application.ExecutablePath;
                // Local preparation reads and checks the chosen file on a worker thread, with the
                // running executable as target.
                preparedPath=await Task.Run(()=>ApplicationUpdate.PrepareLocal(source,target,closing.Token));
            }
            else
            {
                status.Text=L.T("Sprawdzam serwer aktualizacji…");
                UpdateRelease release=await ApplicationUpdate.CheckAsync(ApplicationUpdate.ReadServer(),closing.Token);
                // A server release that is not newer clears any update earlier shown in the menu
                // and tray.
                if(release.Version<=Assembly.GetExecutingAssembly().GetName().Version)
                {
                    availableUpdateVersion=null;serverUpdateItem.Text=L.T("Sprawdź na serwerze");trayIcon.Text=L.T("Kalendarz Outlook");MessageBox.Show(this,L.T("Masz już aktualną wersję aplikacji."),L.T("Aktualizacja"),MessageBoxButtons.OK,MessageBoxIcon.Information);return;
                }
                if(MessageBox.Show(this,L.T("Dostępna jest wersja v")+release.Version.Minor+L.T(".\nPobrać ją z serwera i zainstalować?"),L.T("Aktualizacja"),MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
                status.Text=L.T("Pobieram aktualizację…");
                preparedPath=await ApplicationUpdate.PrepareAsync(release,Application.ExecutablePath,closing.Token);
            }
            // If the form began closing during an await, nothing more is shown or started.
            if(closing.IsCancellationRequested)return;
            if(chooseFile)
            {
                // For a local file the prepared path holds JSON; its UpdatePlan Version is parsed
                // only to show the Minor number in the confirmation.
                UpdatePlan plan=new JavaScriptSerializer().Deserialize<UpdatePlan>(File.ReadAllText(preparedPath));
                if(MessageBox.Show(this,L.T("Zainstalować wersję v")+Version.Parse(plan.Version).Minor+L.T("?\nKalendarz uruchomi się ponownie. Zapisane ustawienia zostaną zachowane."),L.T("Aktualizacja"),MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
            }
            // Once the helper is started, keepUpdate stops the discard and allowExit lets Close
            // end the process.
            ApplicationUpdate.StartHelper(preparedPath);keepUpdate=true;allowExit=true;Close();
        }
        catch(OperationCanceledException){if(!closing.IsCancellationRequested)MessageBox.Show(this,L.T("Przekroczono czas oczekiwania na aktualizację. Spróbuj ponownie."),L.T("Aktualizacja"),MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        catch(Exception e){if(!closing.IsCancellationRequested)MessageBox.Show(this,L.T("Nie udało się przygotować aktualizacji.\n")+e.Message,L.T("Aktualizacja"),MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        finally
        {
            if(!keepUpdate)ApplicationUpdate.Discard(preparedPath);
            updatingApplication=false;
            if(!IsDisposed)status.Text=L.T("Sprawdzanie aktualizacji zakończone.");
        }
    }

    private void ApplyTheme(){
        bool dark=surface.DarkTheme;AppTheme.Apply(this,dark);scroll.BackColor=AppTheme.Background(dark);surface.BackColor=AppTheme.Background(dark);status.ForeColor=AppTheme.Muted(dark);lastRefresh.ForeColor=AppTheme.Muted(dark);
        // The header panel is found only by Dock Top with Height 64, so changing its height stops
        // it being recoloured.
        foreach(Control c in Controls){if(c.Dock!=DockStyle.Top||c.Height!=64)continue;c.BackColor=dark?Color.FromArgb(18,43,65):Color.FromArgb(15,108,189);foreach(Control child in c.Controls){child.BackColor=c.BackColor;child.ForeColor=Color.White;}}
        surface.Invalidate();
    }
    private string DisplayConfigPath{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"KalendarzOutlook","display-config.txt");}}
    /// <summary>
    /// Derived from the timer: 900000 ms gives 15, a stopped timer gives 0.
    /// </summary>
    private int RefreshMinutes{get{return autoRefreshTimer.Enabled?autoRefreshTimer.Interval/60000:0;}}
    private void SaveDisplayConfig(){
        try{
            Directory.CreateDirectory(Path.GetDirectoryName(DisplayConfigPath));
            // Twelve positional lines that must match the indexes in LoadDisplayConfig;
            // Color.Empty writes as 0, which loading maps back to Empty, and the font size uses
            // invariant culture so decimals survive a change of locale.
            File.WriteAllLines(DisplayConfigPath,new[]{surface.ListView.ToString(),surface.AlternatingColors.ToString(),surface.CustomColor.ToArgb().ToString(),surface.ShowDescriptions.ToString(),surface.EventFontSize.ToString(CultureInfo.InvariantCulture),surface.BoldEvents.ToString(),RefreshMinutes.ToString(),daysForward.Value.ToString(),surface.DarkTheme.ToString(),calendarAutoScroll.Enabled.ToString(),calendarAutoScroll.IntervalSeconds.ToString(),calendarAutoScroll.Smooth.ToString()});
        }catch(IOException){ShowDisplaySaveError();}catch(UnauthorizedAccessException){ShowDisplaySaveError();}
    }
    private void ShowDisplaySaveError(){MessageBox.Show(this,L.T("Ustawienia działają teraz, ale nie udało się ich zapisać na następne uruchomienie."),L.T("Ustawienia kalendarza"),MessageBoxButtons.OK,MessageBoxIcon.Warning);}
    private void LoadDisplayConfig(){
        if(!File.Exists(DisplayConfigPath))return;
        try{
        // The first eight values are required; a short file or any bad value among them returns
        // early and keeps every default.
        string[] values=File.ReadAllLines(DisplayConfigPath);if(values.Length<8)return;
        bool list,alternating,showDescriptions,bold;int color,days,minutes;float fontSize;
        if(!bool.TryParse(values[0],out list)||!bool.TryParse(values[1],out alternating)||!int.TryParse(values[2],out color)||!bool.TryParse(values[3],out showDescriptions)||!float.TryParse(values[4],NumberStyles.Float,CultureInfo.InvariantCulture,out fontSize)||!bool.TryParse(values[5],out bold)||!int.TryParse(values[6],out minutes)||!int.TryParse(values[7],out days))return;
        // Font sizes outside 8 to 24 fall back to 9.
        surface.ListView=list;surface.AlternatingColors=alternating;surface.CustomColor=color==0?Color.Empty:Color.FromArgb(color);surface.ShowDescriptions=showDescriptions;surface.EventFontSize=fontSize>=8&&fontSize<=24?fontSize:9;surface.BoldEvents=bold;
        // Indexes 8 to 11 are optional, so files with only eight lines still load with defaults
        // for the rest.
        bool dark;if(values.Length>8 && bool.TryParse(values[8],out dark))surface.DarkTheme=dark;
        bool autoEnabled=true;int autoSeconds=10;
        bool parsedAutoEnabled;if(values.Length>9 && bool.TryParse(values[9],out parsedAutoEnabled))autoEnabled=parsedAutoEnabled;
        // Auto-scroll seconds outside 1 to 300 keep the default of 10.
        int parsedAutoSeconds;if(values.Length>10 && int.TryParse(values[10],out parsedAutoSeconds) && parsedAutoSeconds>=1 && parsedAutoSeconds<=300)autoSeconds=parsedAutoSeconds;
        // On failure TryParse leaves smoothScroll false, which is the default.
        bool smoothScroll=false;if(values.Length>11 && bool.TryParse(values[11],out smoothScroll)){}
        calendarAutoScroll.Configure(autoEnabled,autoSeconds,smoothScroll);
        // This runs while loadingInitialConfig is still true, so the change handler neither saves
        // nor fetches; the value is clamped to the control's range.
        daysForward.Value=Math.Max(daysForward.Minimum,Math.Min(daysForward.Maximum,days));
        // Only 1, 5, 15, 30 or 60 minutes starts the timer; any other value leaves auto refresh
        // off.
        if(Array.IndexOf(new[]{1,5,15,30,60},minutes)>=0){autoRefreshTimer.Interval=minutes*60000;autoRefreshTimer.Start();}
        }catch(IOException){}catch(UnauthorizedAccessException){}
    }
    /// <summary>
    /// Schedule mode needs at least 72+150 px per day, so six days give 972 px even when the panel
    /// is narrower; list mode uses the available width. The height is the larger of viewport and
    /// content.
    /// </summary>
    private void ResizeSurface(){int days=(int)daysForward.Value+1;surface.Days=days;int avail=Math.Max(1,scroll.Width-SystemInformation.VerticalScrollBarWidth-2);surface.Width=surface.ListView?avail:Math.Max(avail,72+days*150);surface.Height=Math.Max(scroll.ClientSize.Height,surface.MeasureContentHeight());surface.Invalidate();}
    private string ConfigPath{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"KalendarzOutlook","microsoft-config.txt");}}
    private string TokenCachePath{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"KalendarzOutlook","session.dat");}}
    /// <summary>
    /// The JSON is protected for the current Windows user, written to a .new file and then swapped
    /// into place, so an interrupted write leaves the previous cache. Failures only set
    /// sessionCacheSaveFailed, which LoadEvents adds to the status line.
    /// </summary>
    private void SaveTokenCache(){try{var cache=new Dictionary<string,string>{{"clientId",clientId},{"tenantId",tenantId},{"accessToken",accessToken},{"expiresUtc",tokenExpiresUtc.ToString("o")},{"refreshToken",refreshToken}};string path=TokenCachePath,temporaryPath=path+".new";Directory.CreateDirectory(Path.GetDirectoryName(path));byte[] bytes=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(cache));File.WriteAllBytes(temporaryPath,ProtectedData.Protect(bytes,null,DataProtectionScope.CurrentUser));if(File.Exists(path))File.Replace(temporaryPath,path,null);else File.Move(temporaryPath,path);sessionCacheSaveFailed=false;}catch(IOException){sessionCacheSaveFailed=true;}catch(UnauthorizedAccessException){sessionCacheSaveFailed=true;}catch(CryptographicException){sessionCacheSaveFailed=true;}}
    /// <summary>
    /// A cache whose ids differ from the configured ones (ignoring case) is ignored, so switching
    /// registration never reuses its tokens; any read, decrypt or parse error leaves the tokens
    /// empty, and a missing refresh token reads as null.
    /// </summary>
    private void RestoreTokenCache(){if(sessionCacheLoaded)return;sessionCacheLoaded=true;if(!File.Exists(TokenCachePath))return;try{byte[] record=File.ReadAllBytes(TokenCachePath);byte[] bytes=ProtectedData.Unprotect(record,null,DataProtectionScope.CurrentUser);var cache=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(Encoding.UTF8.GetString(bytes));if(!string.Equals(cache["clientId"],clientId,StringComparison.OrdinalIgnoreCase)||!string.Equals(cache["tenantId"],tenantId,StringComparison.OrdinalIgnoreCase))return;tokenExpiresUtc=DateTime.Parse(cache["expiresUtc"],null,DateTimeStyles.RoundtripKind);accessToken=cache["accessToken"];string storedRefresh;cache.TryGetValue("refreshToken",out storedRefresh);refreshToken=storedRefresh;}catch{}}
    /// <summary>
    /// Values of 10 characters or fewer keep the defaults, yet an existing file always sets
    /// hasSavedAccount.
    /// </summary>
    private void LoadConfig(){if(File.Exists(ConfigPath)){string[] values=File.ReadAllLines(ConfigPath);if(values.Length>0 && values[0].Trim().Length>10)clientId=values[0].Trim();if(values.Length>1 && values[1].Trim().Length>10)tenantId=values[1].Trim();hasSavedAccount=true;}}
    /// <summary>
    /// Both ids must parse as GUIDs and are stored in the lowercase hyphenated D form, so later
    /// case-insensitive cache comparisons match.
    /// </summary>
    private bool EnsureClientId(){using(var dialog=new ClientIdDialog(clientId,tenantId,RedirectUri)){AppTheme.Apply(dialog,surface.DarkTheme);if(dialog.ShowDialog(this)!=DialogResult.OK)return false;Guid parsedClient,parsedTenant;if(!Guid.TryParse(dialog.ClientId.Trim(),out parsedClient)||!Guid.TryParse(dialog.TenantId.Trim(),out parsedTenant)){MessageBox.Show(this,L.T("Client ID i Tenant ID muszą mieć poprawny format."),L.T("Niepoprawna konfiguracja"),MessageBoxButtons.OK,MessageBoxIcon.Exclamation);return false;}string folder=Path.GetDirectoryName(ConfigPath);Directory.CreateDirectory(folder);string normalizedClient=parsedClient.ToString("D"),normalizedTenant=parsedTenant.ToString("D");File.WriteAllLines(ConfigPath,new[]{normalizedClient,normalizedTenant});clientId=normalizedClient;tenantId=normalizedTenant;hasSavedAccount=true;return true;}}
    /// <summary>
    /// The session is cleared and an empty cache saved, so old tokens cannot be reused. LoadEvents
    /// runs only after finally has cleared configuringConnection, because LoadEvents returns early
    /// while that flag is set.
    /// </summary>
    private void ConfigureConnection(){
        if(refreshingCalendar || configuringConnection)return;
        configuringConnection=true;
        try{
        try{loginButton.Enabled=false;if(!EnsureClientId())return;sessionCacheLoaded=true;accessToken=refreshToken=null;tokenExpiresUtc=DateTime.MinValue;SaveTokenCache();needsUserLogin=false;interactiveRequested=true;surface.Events.Clear();lastRefresh.Text="";lastRefreshTime=null;refreshButton.Enabled=true;}catch(IOException){status.Text=L.T("Nie udało się zapisać konfiguracji Outlook.");}catch(UnauthorizedAccessException){status.Text=L.T("Brak dostępu do konfiguracji Outlook.");}}
        finally{configuringConnection=false;loginButton.Enabled=true;}
        if(interactiveRequested)LoadEvents();
    }

    private async Task EnsureSessionAsync(bool interactive)
    {
        RestoreTokenCache();
        // A token is reused only with more than a minute left; one expiring in 30 seconds counts
        // as expired.
        if(!interactive && !string.IsNullOrEmpty(accessToken) && tokenExpiresUtc>DateTime.UtcNow.AddMinutes(1))return;
        if(embeddedLogin==null)embeddedLogin=new EmbeddedLogin(this);
        var session=new MicrosoftSession(clientId,tenantId,RedirectUri,embeddedLogin,surface.DarkTheme);
        // Without a refresh token even a non-interactive call goes straight to interactive
        // sign-in.
        if(!interactive && !string.IsNullOrEmpty(refreshToken))
        {
            status.Text=L.T("Odnawiam połączenie z Outlookiem…");
            // Refusal that needs a new login is tolerated while the current access token is still
            // unexpired; other session errors propagate, and cancellation not caused by closing
            // marks silent renewal unavailable.
            try{MicrosoftToken refreshed=await session.RefreshAsync(refreshToken,closing.Token);RememberToken(refreshed,false);return;}
            catch(MicrosoftSessionException e){if(!e.LoginRequired)throw;if(tokenExpiresUtc>DateTime.UtcNow && !string.IsNullOrEmpty(accessToken))return;}
            catch(OperationCanceledException){if(closing.IsCancellationRequested)throw;silentRenewalUnavailable=true;throw new MicrosoftSessionException(L.T("Nie zakończono odnowienia. Kliknij Odśwież, aby zalogować się ponownie."),false);}
            catch(Win32Exception){silentRenewalUnavailable=true;throw new MicrosoftSessionException(L.T("Nie udało się uruchomić logowania. Kliknij Odśwież, aby ponowić."),false);}
        }
        status.Text=L.T("Dokończ logowanie Microsoft w oknie kalendarza…");
        // Any sign-in failure sets needsUserLogin before rethrowing, so timer passes stop until
        // the user acts.
        try{MicrosoftToken token=await session.SignInAsync(closing.Token);RememberToken(token,true);}
        catch{needsUserLogin=true;throw;}
    }

    private void RememberToken(MicrosoftToken token,bool newLogin)
    {
        accessToken=token.AccessToken;
        // A renewal that returns no refresh token keeps the old one; a new login always replaces
        // it, even with null.
        if(newLogin||!string.IsNullOrEmpty(token.RefreshToken))refreshToken=token.RefreshToken;
        tokenExpiresUtc=token.ExpiresUtc;needsUserLogin=false;silentRenewalUnavailable=false;
        SaveTokenCache();
    }

    private async void LoadEvents(){
        // Start date and size update even when no fetch follows, so the empty grid still tracks
        // the picker.
        surface.StartDate=startPicker.Value.Date;ResizeSurface();
        if(!hasSavedAccount || configuringConnection || updatingApplication || closing.IsCancellationRequested)return;
        refreshQueued=true;if(refreshingCalendar)return;refreshingCalendar=true;loginButton.Enabled=false;
        try{
            while(refreshQueued && !closing.IsCancellationRequested)
            {
                refreshQueued=false;bool interactive=interactiveRequested;interactiveRequested=false;
                // A pending login with no user request ends the loop instead of showing a sign-in
                // page.
                if(needsUserLogin && !interactive)break;
        try{
            await EnsureSessionAsync(interactive);if(closing.IsCancellationRequested)break;loginButton.Text=L.T("Połączono");
            DateTime rangeStart=startPicker.Value.Date;int dayCount=(int)daysForward.Value+1;
            status.Text=L.T("Pobieram wydarzenia…");
            List<CalendarEvent> events=await FetchCalendarAsync(rangeStart,dayCount);
            // null means HTTP 401: the access token is dropped and the fetch is retried once after
            // silent renewal, with the range read again from the controls.
            if(events==null){accessToken=null;tokenExpiresUtc=DateTime.MinValue;SaveTokenCache();await EnsureSessionAsync(false);if(closing.IsCancellationRequested)break;rangeStart=startPicker.Value.Date;dayCount=(int)daysForward.Value+1;events=await FetchCalendarAsync(rangeStart,dayCount);}
            if(closing.IsCancellationRequested)break;
            if(events==null){
                // A second 401 asks for a new login; continue lets queued requests run, though
                // non-interactive ones then stop at the top of the loop.
                accessToken=null;tokenExpiresUtc=DateTime.MinValue;SaveTokenCache();needsUserLogin=true;loginButton.Text=L.T("Połącz z Outlook");status.Text=L.T("Microsoft odrzucił połączenie. Kliknij Odśwież, aby zalogować się ponownie.");
                continue;
            }
            // When the range changed during the await, these results are dropped; the change
            // handler has already queued a pass for the new range.
            if(rangeStart!=startPicker.Value.Date || dayCount!=(int)daysForward.Value+1)continue;
            surface.Events=events;ResizeSurface();status.Text=L.T("Wydarzenia: ")+events.Count;if(sessionCacheSaveFailed)status.Text+=L.T(" · Nie udało się zapisać sesji.");lastRefreshTime=DateTime.Now;lastRefresh.Text=L.T("Ostatnia aktualizacja: ")+lastRefreshTime.Value.ToString("dd MMM HH:mm:ss",L.Culture);
        }catch(OperationCanceledException){if(closing.IsCancellationRequested)break;status.Text=L.T("Przekroczono czas oczekiwania. Kliknij Odśwież, aby ponowić.");}
        catch(MicrosoftSessionException e){status.Text=e.Message;}
        catch(HttpRequestException){status.Text=L.T("Brak połączenia z Outlookiem. Spróbuj ponownie.");}
        catch(Exception e){status.Text=e.Message;}
        // Restores the connect caption after any failure that left a login pending.
        if(needsUserLogin)loginButton.Text=L.T("Połącz z Outlook");
            }
        }finally{refreshingCalendar=false;if(!IsDisposed)loginButton.Enabled=true;}
    }

    private async Task<List<CalendarEvent>> FetchCalendarAsync(DateTime start,int dayCount)
    {
        // The range runs from local midnight of the start date to local midnight after dayCount
        // days, sent as UTC round-trip strings; dayCount 6 covers the start date and five more
        // days.
        string startUtc=DateTime.SpecifyKind(start,DateTimeKind.Local).ToUniversalTime().ToString("o");string endUtc=DateTime.SpecifyKind(start.AddDays(dayCount),DateTimeKind.Local).ToUniversalTime().ToString("o");
        string url="https://graph.microsoft.com/v1.0/me/calendarView?startDateTime="+Uri.EscapeDataString(startUtc)+
            "&endDateTime="+Uri.EscapeDataString(endUtc)+
            "&$select=subject,bodyPreview,start,end,isAllDay,showAs&$orderby=start/dateTime&$top=200";
        // The 8 MB limit raises the serializer default; seen holds every page URL fetched, to
        // catch repeats.
        var serializer=new JavaScriptSerializer(){MaxJsonLength=8*1024*1024};var result=new List<CalendarEvent>();HashSet<string> seen=new HashSet<string>();
        while(!string.IsNullOrEmpty(url))
        {
            Uri next;
            // A next link that is not HTTPS on that exact host and default port, carries user info
            // or repeats an earlier page throws, so paging cannot loop or leave the host.
            if(!Uri.TryCreate(url,UriKind.Absolute,out next) || next.Scheme!=Uri.UriSchemeHttps || next.Host!="graph.microsoft.com" || !next.IsDefaultPort || !string.IsNullOrEmpty(next.UserInfo) || !seen.Add(url))throw new InvalidDataException(L.T("Microsoft Graph zwrócił niepoprawną stronę wyników."));
            using(var request=new HttpRequestMessage(HttpMethod.Get,next))
            {
                request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",accessToken);
                // Asks Graph to return event times in the local Windows time zone.
                request.Headers.Add("Prefer","outlook.timezone=\""+TimeZoneInfo.Local.Id+"\"");
                using(var response=await http.SendAsync(request,closing.Token))
                {
                    // 401 returns null instead of throwing; LoadEvents uses this as the signal to
                    // renew the token.
                    if(response.StatusCode==System.Net.HttpStatusCode.Unauthorized)return null;
                    if(!response.IsSuccessStatusCode)throw new InvalidOperationException(L.T("Nie udało się pobrać kalendarza (Microsoft Graph ")+(int)response.StatusCode+").");
                    Dictionary<string,object> page=serializer.Deserialize<Dictionary<string,object>>(await response.Content.ReadAsStringAsync());
                    foreach(object item in (System.Collections.IEnumerable)page["value"])
                    {
                        var value=(Dictionary<string,object>)item;
                        result.Add(new CalendarEvent{Subject=MicrosoftToken.Get(value,"subject"),Description=MicrosoftToken.Get(value,"bodyPreview"),Start=ParseEventDate((Dictionary<string,object>)value["start"]),End=ParseEventDate((Dictionary<string,object>)value["end"]),AllDay=Convert.ToBoolean(value["isAllDay"]),ShowAs=MicrosoftToken.Get(value,"showAs")});
                    }
                    // Paging ends when a page has no next link and the URL is null or empty.
                    url=MicrosoftToken.Get(page,"@odata.nextLink");
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Times that carry an offset or Z are converted to local time; unspecified times marked UTC
    /// are read as UTC and then converted; any other unspecified time is returned unchanged as
    /// wall-clock time.
    /// </summary>
    private static DateTime ParseEventDate(Dictionary<string,object> value)
    {
        string raw=MicrosoftToken.Get(value,"dateTime");
        DateTime parsed=DateTime.Parse(raw,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind);
        if(parsed.Kind!=DateTimeKind.Unspecified)return parsed.ToLocalTime();
        if(MicrosoftToken.Get(value,"timeZone").Equals("UTC",StringComparison.OrdinalIgnoreCase))return DateTime.SpecifyKind(parsed,DateTimeKind.Utc).ToLocalTime();
        return parsed;
    }
}
}
