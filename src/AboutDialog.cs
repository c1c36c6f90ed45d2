/*
 * Builds a fixed-size modal window that lists the app name, version and author details in one
 * scrolling column, with a link that opens the author's website and a close button docked at the
 * bottom. Every visible string goes through L.T, so the window follows the current interface
 * language. The theme is applied once all controls exist, and the link colours are set after that.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace KalendarzOutlook
{
    internal sealed class AboutDialog : Form
    {
        public AboutDialog(bool darkTheme)
        {
            Text = L.T("O aplikacji");
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10F);
            ClientSize = new Size(510, 350);

            var content = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(24)
            };
            var title = new Label
            {
                Text = L.T("Kalendarz Outlook"),
                AutoSize = true,
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 6)
            };
            content.Controls.Add(title);
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            AddText(content, L.T("Wersja v") + version.Minor, 16);
            AddText(content, L.T("Autor aplikacji"), 4);
            AddText(content, "Example Software Service", 8).Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            AddText(content, "NIP 0000000000", 6);
            AddText(content, "ul. Przykładowa 1\n00-000 Miasto", 6);
            AddText(content, "tel. 000-000-000", 6);
            var website = new LinkLabel
            {
                Text = "https://author.example",
                AutoSize = true,
                Margin = new Padding(0),
                AccessibleName = L.T("Strona autora aplikacji")
            };
            // Opening the address can fail, for example when no program handles the link.
            // Win32Exception and InvalidOperationException become an information box that repeats
            // the address so the user can open it by hand. Any other exception is rethrown.
            website.LinkClicked += delegate
            {
                try
                {
                    Process.Start(new ProcessStartInfo("https://author.example") { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    if (!(ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)) throw;
                    MessageBox.Show(this, L.T("Nie udało się otworzyć strony.\nhttps://author.example"), L.T("Strona autora"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            content.Controls.Add(website);

            var buttonPanel = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(16, 8, 16, 12) };
            var close = new Button { Text = L.T("Zamknij"), Dock = DockStyle.Right, Width = 105, DialogResult = DialogResult.OK };
            buttonPanel.Controls.Add(close);
            // The Fill panel is added first, so the bottom panel is docked first and takes its 56
            // pixels. The content panel then fills the space that is left.
            Controls.Add(content);
            Controls.Add(buttonPanel);
            // Using the same button for Accept and Cancel means Enter and Escape both close the
            // dialog with DialogResult.OK.
            AcceptButton = close;
            CancelButton = close;
            AppTheme.Apply(this, darkTheme);
            // All three link states get the accent colour after AppTheme.Apply, so they keep it
            // whatever Apply assigned.
            website.LinkColor = AppTheme.Accent(darkTheme);
            website.ActiveLinkColor = AppTheme.Accent(darkTheme);
            website.VisitedLinkColor = AppTheme.Accent(darkTheme);
        }

        /// <summary>
        /// The 450-pixel MaximumSize with zero height makes long text wrap onto extra lines instead
        /// of widening past the 510-pixel client area. AddText returns the label so the caller can
        /// restyle it.
        /// </summary>
        private static Label AddText(Control parent, string text, int bottomMargin)
        {
            var label = new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(450, 0),
                Margin = new Padding(0, 0, 0, bottomMargin)
            };
            parent.Controls.Add(label);
            return label;
        }
    }
}
