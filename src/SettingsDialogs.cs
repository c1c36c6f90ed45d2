/*
 * Two modal Windows Forms dialogs that only collect values. Each is built entirely in its
 * constructor from the values passed in. The caller reads the edited results back through get-only
 * properties that query control state on each read. ClientIdDialog holds two editable ID boxes and
 * a read-only redirect URI box. SettingsDialog stacks labelled rows in a scrolling panel by
 * tracking a running y coordinate, and its chained constructors fill in defaults for parameters
 * that shorter calls omit. Neither dialog writes settings anywhere; the results exist only in its
 * controls until they are read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace KalendarzOutlook
{
    /// <summary>
    /// The two properties read the text boxes live, so they return whatever is typed at the moment
    /// they are read, untrimmed and unvalidated.
    /// </summary>
    public sealed class ClientIdDialog : Form
    {
        readonly TextBox clientInput = new TextBox();
        readonly TextBox tenantInput = new TextBox();
        public string ClientId { get { return clientInput.Text; } }
        public string TenantId { get { return tenantInput.Text; } }
        public ClientIdDialog(string currentClient, string currentTenant, string redirect)
        {
            ShowInTaskbar = false;
            Text = L.T("Konfiguracja Microsoft"); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(540, 290); Font = new Font("Segoe UI", 9f);
            Controls.Add(new Label { Text = L.T("Application (client) ID"), AutoSize = true, Location = new Point(20, 20) });
            // A null current value becomes an empty box rather than failing.
            clientInput.Location = new Point(20, 44); clientInput.Width = 495; clientInput.Text = currentClient ?? ""; Controls.Add(clientInput);
            Controls.Add(new Label { Text = L.T("Directory (tenant) ID"), AutoSize = true, Location = new Point(20, 82) });
            tenantInput.Location = new Point(20, 106); tenantInput.Width = 495; tenantInput.Text = currentTenant ?? ""; Controls.Add(tenantInput);
            Controls.Add(new Label { Text = L.T("W Microsoft Entra ustaw Redirect URI:"), AutoSize = true, Location = new Point(20, 146) });
            // ReadOnly lets the user select and copy the redirect URI for registration but not
            // change it.
            TextBox uri = new TextBox { Text = redirect, ReadOnly = true, Location = new Point(20, 170), Width = 495 }; Controls.Add(uri);
            Button cancel = new Button { Text = L.T("Anuluj"), DialogResult = DialogResult.Cancel, Location = new Point(350, 232), Width = 78 };
            Button save = new Button { Text = L.T("Zapisz"), DialogResult = DialogResult.OK, Location = new Point(437, 232), Width = 78 };
            // The buttons' DialogResult values close the modal dialog with that result, and
            // AcceptButton and CancelButton map Enter and Esc to Save and Cancel.
            Controls.Add(cancel); Controls.Add(save); AcceptButton = save; CancelButton = cancel;
        }
    }
    /// <summary>
    /// Every public property maps a combo index back to a value, so the item order in each combo is
    /// part of the contract. For example, the view combo must keep the list entry at index 1 for
    /// ListView to work.
    /// </summary>
    public sealed class SettingsDialog : Form
    {
        readonly Panel content = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        readonly ComboBox language = new ComboBox(); readonly ComboBox theme = new ComboBox(); readonly ComboBox view = new ComboBox(), colors = new ComboBox();
        readonly CheckBox descriptions = new CheckBox();
        /// <summary>
        /// Parallel to the language combo items: item i selects languageValues[i], so index 0 (the
        /// system entry) yields "system" and index 2 yields "en". Both sequences must stay in the
        /// same order.
        /// </summary>
        static readonly string[] languageValues = new string[] { L.SystemLanguage, "pl", "en", "de" };
        readonly NumericUpDown fontSize = new NumericUpDown(); readonly CheckBox bold = new CheckBox();
        readonly ComboBox refresh = new ComboBox(); readonly NumericUpDown days = new NumericUpDown();
        readonly CheckBox automaticStartup = new CheckBox(); readonly CheckBox startFullscreen = new CheckBox(), autoScrollEnabled = new CheckBox();
        readonly NumericUpDown autoScrollSeconds = new NumericUpDown(); readonly ComboBox scrollMode = new ComboBox(); readonly TextBox updateServer = new TextBox();
        /// <summary>
        /// Last colour picked or passed in. It is kept even while another colour mode is selected,
        /// and is reported through CustomColor only when mode 2 is selected.
        /// </summary>
        Color selectedColor;
        public bool ListView { get { return view.SelectedIndex == 1; } }
        public string Language { get { return languageValues[language.SelectedIndex]; } }
        public bool AlternatingColors { get { return colors.SelectedIndex > 0; } }
        /// <summary>
        /// Example: mode 2 with nothing picked (selectedColor empty) returns LightGoldenrodYellow,
        /// the same colour the picker opens on. Modes 0 and 1 return Color.Empty, which the
        /// constructor reads back as plain alternating.
        /// </summary>
        public Color CustomColor { get { return colors.SelectedIndex == 2 ? (selectedColor.IsEmpty ? Color.LightGoldenrodYellow : selectedColor) : Color.Empty; } }
        public bool ShowDescriptions { get { return descriptions.Checked; } }
        public float EventFontSize { get { return (float)fontSize.Value; } }
        public bool BoldEvents { get { return bold.Checked; } }
        /// <summary>
        /// SelectedValue is the int Value of the bound KeyValuePair, so the fifteen-minute entry
        /// gives 15. With no selection, Convert.ToInt32 turns null into 0, the same as the Off
        /// entry.
        /// </summary>
        public int RefreshMinutes { get { return Convert.ToInt32(refresh.SelectedValue); } }
        public int DaysForward { get { return (int)days.Value; } }
        public bool DarkTheme { get { return theme.SelectedIndex == 0; } }
        /// <summary>
        /// Returns null whenever the checkbox is disabled, which happens only when the constructor
        /// received null. This way "not available" round-trips unchanged instead of becoming false.
        /// </summary>
        public bool? AutomaticStartup { get { return automaticStartup.Enabled ? (bool?)automaticStartup.Checked : null; } }
        public bool StartFullscreen { get { return startFullscreen.Checked; } }
        public bool AutoScrollEnabled { get { return autoScrollEnabled.Checked; } }
        public int AutoScrollSeconds { get { return (int)autoScrollSeconds.Value; } }
        public bool SmoothScroll { get { return scrollMode.SelectedIndex == 1; } }
        public string UpdateServer { get { return updateServer.Text.Trim(); } }
        /// <summary>
        /// The shorter overloads chain down to the full constructor and supply defaults: fullscreen
        /// off, auto-scroll on every 10 seconds, jump scrolling, and a fixed default update
        /// address.
        /// </summary>
        public SettingsDialog(bool listView, bool alternating, Color customColor, bool showDescriptions, float eventFontSize,
            bool boldEvents, int refreshMinutes, int daysForward, bool darkTheme, bool? automaticStartupEnabled)
            : this(listView, alternating, customColor, showDescriptions, eventFontSize, boldEvents, refreshMinutes, daysForward, darkTheme, automaticStartupEnabled, false) { }
        public SettingsDialog(bool listView, bool alternating, Color customColor, bool showDescriptions, float eventFontSize,
            bool boldEvents, int refreshMinutes, int daysForward, bool darkTheme, bool? automaticStartupEnabled, bool startFullscreenEnabled)
            : this(listView, alternating, customColor, showDescriptions, eventFontSize, boldEvents, refreshMinutes, daysForward, darkTheme, automaticStartupEnabled, startFullscreenEnabled, true, 10) { }
        public SettingsDialog(bool listView, bool alternating, Color customColor, bool showDescriptions, float eventFontSize,
            bool boldEvents, int refreshMinutes, int daysForward, bool darkTheme, bool? automaticStartupEnabled, bool startFullscreenEnabled,
            bool scrollEnabled, int scrollSeconds)
            : this(listView, alternating, customColor, showDescriptions, eventFontSize, boldEvents, refreshMinutes, daysForward, darkTheme, automaticStartupEnabled, startFullscreenEnabled, scrollEnabled, scrollSeconds, false) { }
        public SettingsDialog(bool listView, bool alternating, Color customColor, bool showDescriptions, float eventFontSize,
            bool boldEvents, int refreshMinutes, int daysForward, bool darkTheme, bool? automaticStartupEnabled, bool startFullscreenEnabled,
            bool scrollEnabled, int scrollSeconds, bool smoothScroll)
            : this(listView, alternating, customColor, showDescriptions, eventFontSize, boldEvents, refreshMinutes, daysForward,
                darkTheme, automaticStartupEnabled, startFullscreenEnabled, scrollEnabled, scrollSeconds, smoothScroll,
                ApplicationUpdate.DefaultServer) { }
        public SettingsDialog(bool listView, bool alternating, Color customColor, bool showDescriptions, float eventFontSize,
            bool boldEvents, int refreshMinutes, int daysForward, bool darkTheme, bool? automaticStartupEnabled, bool startFullscreenEnabled,
            bool scrollEnabled, int scrollSeconds, bool smoothScroll, string server)
        {
            ShowInTaskbar = false;
            Text = L.T("Ustawienia"); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(580, 700); Font = new Font("Segoe UI", 9f);
            Controls.Add(content);

            // Rows are laid out by hand. y is the top of the current row and grows by 52 for a
            // label/control row, and by less for single checkboxes. Every later position depends
            // on the increments above it, so a new row needs its own y bump.
            int y = 20;
            AddLabel(L.T("Język"), y); language.DropDownStyle = ComboBoxStyle.DropDownList;
            language.Items.AddRange(new object[] { L.T("Język systemowy"), "Polski", "English", "Deutsch" });
            // The display items are in the same order as languageValues, so the index of the
            // current language code picks the matching entry.
            language.SelectedIndex = Array.IndexOf(languageValues, L.SelectedLanguage); AddControl(language, y);
            y += 52;
            AddLabel(L.T("Motyw aplikacji"), y); theme.DropDownStyle = ComboBoxStyle.DropDownList;
            theme.Items.AddRange(new object[] { L.T("Ciemny"), L.T("Jasny") }); theme.SelectedIndex = darkTheme ? 0 : 1; AddControl(theme, y);
            y += 52;
            AddLabel(L.T("Widok"), y); view.DropDownStyle = ComboBoxStyle.DropDownList; view.Items.AddRange(new object[] { L.T("Widok godzinowy"), L.T("Lista zadań") });
            view.SelectedIndex = listView ? 1 : 0; AddControl(view, y);
            y += 52;
            AddLabel(L.T("Kolory"), y); colors.DropDownStyle = ComboBoxStyle.DropDownList;
            colors.Items.AddRange(new object[] { L.T("Standardowe"), L.T("Co drugie zadanie"), L.T("Co drugie — własny kolor") });
            // Maps two inputs to three modes. Not alternating gives 0 whatever the colour;
            // alternating with Color.Empty gives 1; alternating with any real colour gives 2.
            colors.SelectedIndex = alternating ? (customColor == Color.Empty ? 1 : 2) : 0; AddControl(colors, y);
            y += 52;
            selectedColor = customColor;
            Button picker = new Button { Text = L.T("Wybierz własny kolor"), Location = new Point(270, y), Width = 270, Height = 30 };
            // The picker opens on the current custom colour, or on LightGoldenrodYellow if there
            // is none. Confirming also switches the mode to 2 so the pick takes effect, while
            // cancelling changes nothing.
            picker.Click += delegate {
                using (ColorDialog dialog = new ColorDialog())
                {
                    dialog.Color = selectedColor.IsEmpty ? Color.LightGoldenrodYellow : selectedColor;
                    if (dialog.ShowDialog(this) == DialogResult.OK) { selectedColor = dialog.Color; colors.SelectedIndex = 2; }
                }
            };
            content.Controls.Add(picker); y += 46;
            descriptions.Text = L.T("Wyświetlaj opis wydarzenia (maks. 150 znaków)"); descriptions.Checked = showDescriptions; descriptions.AutoSize = true; descriptions.Location = new Point(20, y); content.Controls.Add(descriptions);
            y += 42;

            // NumericUpDown throws if Value is outside Minimum..Maximum, so the incoming size is
            // clamped first: 30 becomes 24, and 6.5 becomes 8.
            AddLabel(L.T("Rozmiar czcionki"), y); fontSize.Minimum = 8; fontSize.Maximum = 24; fontSize.Value = Math.Max(8M, Math.Min(24M, (decimal)eventFontSize)); AddControl(fontSize, y);
            y += 52;
            bold.Text = L.T("Pogrubiona czcionka wydarzeń"); bold.Checked = boldEvents; bold.AutoSize = true; bold.Location = new Point(20, y); content.Controls.Add(bold);
            y += 42;
            AddLabel(L.T("Automatyczne odświeżanie"), y); refresh.DropDownStyle = ComboBoxStyle.DropDownList; refresh.DisplayMember = "Key"; refresh.ValueMember = "Value";
            refresh.DataSource = new List<KeyValuePair<string, int>> { new KeyValuePair<string, int>(L.T("Wyłączone"), 0), new KeyValuePair<string, int>(L.T("Co 1 minutę"), 1), new KeyValuePair<string, int>(L.T("Co 5 minut"), 5), new KeyValuePair<string, int>(L.T("Co 15 minut"), 15), new KeyValuePair<string, int>(L.T("Co 30 minut"), 30), new KeyValuePair<string, int>(L.T("Co 1 godzinę"), 60) };
            // A fresh BindingContext makes the DataSource bind now, before the combo sits on a
            // form. This lets SelectedValue pick the entry whose Value equals refreshMinutes.
            refresh.BindingContext = new BindingContext(); refresh.SelectedValue = refreshMinutes; AddControl(refresh, y);
            y += 52;
            // The day count ranges from 0 to 14, and 0 is allowed.
            AddLabel(L.T("Dni do przodu"), y); days.Minimum = 0; days.Maximum = 14; days.Value = daysForward; AddControl(days, y);
            y += 52;
            automaticStartup.Text = L.T("Uruchamiaj po zalogowaniu do Windows"); automaticStartup.AutoSize = true;
            // The checkbox is disabled when the caller passes null, so the user cannot change a
            // setting marked unavailable, and GetValueOrDefault leaves it unchecked. The note
            // below is chosen by the same HasValue test.
            automaticStartup.Location = new Point(20, y); automaticStartup.Enabled = automaticStartupEnabled.HasValue; automaticStartup.Checked = automaticStartupEnabled.GetValueOrDefault(); content.Controls.Add(automaticStartup);
            Label note = new Label { Text = automaticStartupEnabled.HasValue ? L.T("Zapis dotyczy bieżącego konta Windows i tej lokalizacji EXE.") : L.T("Windows nie udostępnia ustawienia autostartu."), Location = new Point(20, y + 27), Size = new Size(440, 35) }; content.Controls.Add(note);
            y += 78;
            startFullscreen.Text = L.T("Uruchamiaj na pełnym ekranie"); startFullscreen.AutoSize = true;
            startFullscreen.Location = new Point(20, y); startFullscreen.Checked = startFullscreenEnabled; content.Controls.Add(startFullscreen);
            content.Controls.Add(new Label { Text = L.T("Klawisz Esc wyłącza pełny ekran."), Location = new Point(20, y + 27), Size = new Size(440, 30) });
            y += 70;
            autoScrollEnabled.Text = L.T("Automatyczne przewijanie kalendarza"); autoScrollEnabled.AutoSize = true;
            autoScrollEnabled.Location = new Point(20, y); autoScrollEnabled.Checked = scrollEnabled; content.Controls.Add(autoScrollEnabled);
            y += 38;
            AddLabel(L.T("Przewijaj co (sekundy)"), y);
            autoScrollSeconds.Minimum = 1; autoScrollSeconds.Maximum = 300;
            // Clamped to 1..300 for the same reason as the font size; for example, 0 becomes 1.
            autoScrollSeconds.Value = Math.Max(1, Math.Min(300, scrollSeconds));
            autoScrollSeconds.Enabled = scrollEnabled;
            AddControl(autoScrollSeconds, y);
            y += 52;
            AddLabel(L.T("Sposób przewijania"), y);
            scrollMode.DropDownStyle = ComboBoxStyle.DropDownList;
            scrollMode.Items.AddRange(new object[] { L.T("Skokowe"), L.T("Płynne") });
            scrollMode.SelectedIndex = smoothScroll ? 1 : 0;
            scrollMode.Enabled = scrollEnabled;
            AddControl(scrollMode, y);
            // Seconds and scroll mode are editable only while auto-scroll is on, and this handler
            // keeps them in step when the box is toggled. It is attached after Checked is set, so
            // construction does not fire it.
            autoScrollEnabled.CheckedChanged += delegate {
                autoScrollSeconds.Enabled = autoScrollEnabled.Checked;
                scrollMode.Enabled = autoScrollEnabled.Checked;
            };

            y += 52;
            AddLabel(L.T("Serwer aktualizacji (HTTPS)"), y);
            // Shown as passed. UpdateServer trims the text on read, but nothing here checks the
            // scheme.
            updateServer.Text = server;
            updateServer.Location = new Point(20, y + 30);
            updateServer.Width = 520;
            content.Controls.Add(updateServer);

            // The scroll extent must reach past the last row. The update box sits at y + 30, so y
            // + 80 leaves room below it. Without this, the panel could not scroll to rows hidden
            // when Shown shortens the dialog.
            content.AutoScrollMinSize = new Size(560, y + 80);
            // Added after the Fill panel, so it docks to the bottom first and the content panel
            // takes the space left above it. This keeps the buttons visible while the rows scroll.
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 54 };
            Button cancel = new Button { Text = L.T("Anuluj"), DialogResult = DialogResult.Cancel, Location = new Point(365, 13), Width = 85 };
            Button save = new Button { Text = L.T("Zapisz"), DialogResult = DialogResult.OK, Location = new Point(460, 13), Width = 85 };
            footer.Controls.Add(cancel); footer.Controls.Add(save); Controls.Add(footer);
            AcceptButton = save; CancelButton = cancel;
            // Applied once for the starting theme. The handler below reapplies on every theme
            // change using the current selection, so the choice is previewed before Save. It is
            // attached after SelectedIndex is set, so construction does not trigger it.
            AppTheme.Apply(this, darkTheme);
            theme.SelectedIndexChanged += delegate { AppTheme.Apply(this, DarkTheme); };
            // Fits the dialog to the working area of the owner's screen, or its own screen when it
            // has no owner. chrome is the title bar plus border height. Example: a 600-pixel
            // working area with 39 pixels of chrome gives min(700, max(260, 537)) = 537, and the
            // rows beyond that scroll. The window is then moved so its edges stay inside the
            // working area.
            Shown += delegate {
                Rectangle r = Screen.FromControl(Owner ?? this).WorkingArea;
                int chrome = Height - ClientSize.Height;
                ClientSize = new Size(ClientSize.Width, Math.Min(ClientSize.Height, Math.Max(260, r.Height - chrome - 24)));
                Location = new Point(Math.Max(r.Left, Math.Min(Left, r.Right - Width)), Math.Max(r.Top, Math.Min(Top, r.Bottom - Height)));
            };
        }
        /// <summary>
        /// Left column: labels sit at x = 20 and are 240 wide, nudged down 4 pixels to line up with
        /// the taller control beside them.
        /// </summary>
        void AddLabel(string text, int y)
        {
            content.Controls.Add(new Label { Text = text, Size = new Size(240, 36), Location = new Point(20, y + 4) });
        }
        /// <summary>
        /// Right column: every input sits at x = 270, 270 wide and 30 high, inside the scrolling
        /// panel rather than on the form.
        /// </summary>
        void AddControl(Control control, int y)
        {
            control.Location = new Point(270, y); control.Width = 270; control.Height = 30; content.Controls.Add(control);
        }
    }
}
