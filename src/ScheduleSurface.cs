/*
 * Paints a multi-day schedule either as a 24-hour grid with one column per day or as a wrapped
 * grid of per-day event lists, and reports the height that content needs so a host can size or
 * scroll it. The public fields and properties are read again on every paint and every measurement;
 * nothing is cached between them. In grid mode all-day events stack in rows above the hour lines,
 * and timed events are packed into side-by-side lanes at one pixel per minute. In list mode a
 * single layout routine both measures and draws, so the reported height always matches what is
 * painted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KalendarzOutlook
{
    public sealed class ScheduleSurface : Control
    {
        /// <summary>
        /// Chooses the list layout instead of the hour grid, in both OnPaint and
        /// MeasureContentHeight.
        /// </summary>
        public bool ListView { get; set; }
        public bool AlternatingColors { get; set; }
        public Color CustomColor { get; set; }
        public bool ShowDescriptions { get; set; }
        public float EventFontSize { get; set; }
        public bool BoldEvents { get; set; }
        public bool DarkTheme { get; set; }
        /// <summary>
        /// Only the date part is used, because every read goes through StartDate.Date.
        /// </summary>
        public DateTime StartDate = DateTime.Today;
        public int Days = 6;
        /// <summary>
        /// Drawing never changes this list: each grid column works on a filtered copy.
        /// </summary>
        public List<CalendarEvent> Events = new List<CalendarEvent>();
        private const int DayHeaderHeight = 48;
        /// <summary>
        /// Also the pixel height of the hour grid, since one minute is drawn as one pixel.
        /// </summary>
        private const int DayMinutes = 1440;
        private readonly Font hourFont = new Font("Segoe UI", 8f);
        private readonly Font dayFont = new Font("Segoe UI", 9f, FontStyle.Bold);

        public ScheduleSurface()
        {
            DoubleBuffered = true;
            DarkTheme = true;
            BackColor = AppTheme.Background(true);
            // Empty means odd-indexed events fall back to the theme's built-in alternate colour in
            // EventFill.
            CustomColor = Color.Empty;
            ShowDescriptions = true;
            EventFontSize = 9f;
        }

        /// <summary>
        /// The grid height is fixed: the header and all-day band, plus 1440 minute pixels, plus 2.
        /// The list height depends on text wrapping, so it runs LayoutList without drawing, using a
        /// temporary Graphics to get the same measurements that painting will use.
        /// </summary>
        public int MeasureContentHeight()
        {
            if (!ListView) return HourGridStart + DayMinutes + 2;
            using (Graphics g = CreateGraphics()) return LayoutList(g, false);
        }

        /// <summary>
        /// Gives the y of the midnight line. It counts all-day events per visible day and reserves
        /// rows for the busiest day. Example: counts 0, 2 and 1 at font size 9 give 48 + 2 × 28 =
        /// 104. The value is recomputed on every read, at a cost of Days × Events.
        /// </summary>
        public int HourGridStart
        {
            get
            {
                int tallest = 0;
                for (int offset = 0; offset < Days; offset++)
                {
                    DateTime day = StartDate.Date.AddDays(offset);
                    int allDay = 0;
                    foreach (CalendarEvent item in Events)
                        if (item.AllDay && OverlapsDay(item, day)) allDay++;
                    tallest = Math.Max(tallest, allDay);
                }
                return DayHeaderHeight + tallest * AllDayRowHeight;
            }
        }

        private int AllDayRowHeight
        {
            get
            {
                // At least 28 px, and it grows with the font: size 9 gives ceil(26) and so 28;
                // size 12 gives 32.
                return Math.Max(28, (int)Math.Ceiling(EventFontSize * 2 + 8));
            }
        }

        /// <summary>
        /// A day is the half-open range from its midnight to the next midnight, so an event ending
        /// exactly at midnight does not appear on the following day. Zero-length or inverted events
        /// count only on the day their start falls in.
        /// </summary>
        private static bool OverlapsDay(CalendarEvent item, DateTime day)
        {
            DateTime dayEnd = day.AddDays(1);
            if (item.End <= item.Start) return item.Start >= day && item.Start < dayEnd;
            return item.Start < dayEnd && item.End > day;
        }

        /// <summary>
        /// Clamps the range to the given day: an earlier start shows as 00:00 and an end at or
        /// after the next midnight shows as 24:00. On the middle day of an event running 22:00 to
        /// 02:00 two days later, the result is "00:00–24:00". Identical ends collapse to one time.
        /// </summary>
        private static string TimeLabel(CalendarEvent item, DateTime day)
        {
            if (item.AllDay) return L.T("Cały dzień");
            string start = item.Start < day ? "00:00" : item.Start.ToString("HH:mm");
            string end = item.End >= day.AddDays(1) ? "24:00" : item.End.ToString("HH:mm");
            return start == end ? start : start + "–" + end;
        }

        private sealed class TimedPlacement
        {
            public CalendarEvent Event;
            public int StartMinute;
            public int EndMinute;
            public int Lane;
        }

        /// <summary>
        /// The alternating rule takes precedence over everything else, using CustomColor or a theme
        /// fallback for odd indices. Otherwise list cards use the surface colour, and grid blocks
        /// are tinted by whether ShowAs is "busy".
        /// </summary>
        private Color EventFill(CalendarEvent item, int eventIndex, bool asList)
        {
            if (AlternatingColors && eventIndex % 2 == 1) return CustomColor.IsEmpty ? (DarkTheme ? Color.FromArgb(50, 67, 87) : Color.FromArgb(255, 247, 214)) : CustomColor;
            if (asList) return AppTheme.Surface(DarkTheme);
            if (DarkTheme) return item.ShowAs == "busy" ? Color.FromArgb(76, 43, 49) : Color.FromArgb(34, 61, 85);
            return item.ShowAs == "busy" ? Color.FromArgb(252, 235, 234) : Color.FromArgb(232, 243, 252);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // List painting reuses the measuring layout, with drawing switched on.
            if (ListView) LayoutList(e.Graphics, true);
            else DrawHours(e.Graphics);
        }

        private void DrawHours(Graphics g)
        {
            // The 65 px left gutter holds the hour labels. Columns are at least 118 px wide, so
            // they can run past the control's width. Max(1, Days) guards the division. Example:
            // Width 785 with 6 days gives 720 / 6 = 120.
            int columnWidth = Math.Max(118, (Width - 65) / Math.Max(1, Days));
            int gridTop = HourGridStart;
            DateTime now = DateTime.Now;
            using (Font eventFont = new Font("Segoe UI", EventFontSize, BoldEvents ? FontStyle.Bold : FontStyle.Regular))
            using (SolidBrush header = new SolidBrush(AppTheme.Raised(DarkTheme)))
            using (SolidBrush today = new SolidBrush(AppTheme.Today(DarkTheme)))
            using (SolidBrush muted = new SolidBrush(AppTheme.Muted(DarkTheme)))
            using (SolidBrush foreground = new SolidBrush(AppTheme.Foreground(DarkTheme)))
            using (SolidBrush accent = new SolidBrush(AppTheme.Accent(DarkTheme)))
            using (Pen line = new Pen(AppTheme.Line(DarkTheme)))
            {
                g.FillRectangle(header, 0, 0, Width, gridTop);
                // Today is highlighted, and the current-time line drawn, only when today falls in
                // 0..Days-1.
                int todayOffset = (now.Date - StartDate.Date).Days;
                if (todayOffset >= 0 && todayOffset < Days) g.FillRectangle(today, 65 + todayOffset * columnWidth, gridTop, columnWidth, DayMinutes);
                // The label appears only when at least one all-day row exists; y 54 sits just
                // below the 48 px header.
                if (gridTop > DayHeaderHeight) g.DrawString(L.T("Cały dzień"), hourFont, muted, 8, 54);
                for (int h = 0; h < 24; h++)
                {
                    int y = gridTop + h * 60;
                    g.DrawString(h.ToString("00") + ":00", hourFont, muted, 10, y + 2);
                    g.DrawLine(line, 65, y, Width, y);
                }
                for (int d = 0; d < Days; d++)
                {
                    int x = 65 + d * columnWidth;
                    DateTime day = StartDate.Date.AddDays(d);
                    g.DrawLine(line, x, 0, x, Height);
                    string label = day.ToString("ddd, dd MMM", L.Culture);
                    float labelWidth = g.MeasureString(label, dayFont).Width;
                    g.DrawString(label, dayFont, day == now.Date ? accent : foreground, x + (columnWidth - labelWidth) / 2f, 15);
                    // FindAll returns a new list, which is needed because DrawTimedDay removes
                    // from and sorts the list it receives.
                    List<CalendarEvent> items = Events.FindAll(delegate(CalendarEvent item) { return OverlapsDay(item, day); });
                    // This counter sets the row position and also seeds the colour index of the
                    // timed events, so colour alternation runs on from the all-day events.
                    int allDayIndex = 0;
                    foreach (CalendarEvent item in items)
                    {
                        if (!item.AllDay) continue;
                        Rectangle rect = new Rectangle(x + 4, DayHeaderHeight + allDayIndex * AllDayRowHeight + 1, columnWidth - 8, AllDayRowHeight - 2);
                        DrawHourEvent(g, eventFont, item, rect, allDayIndex++, "");
                    }
                    DrawTimedDay(g, eventFont, items, day, x, gridTop, columnWidth, allDayIndex);
                }
                if (todayOffset >= 0 && todayOffset < Days)
                {
                    int x = 65 + todayOffset * columnWidth;
                    // Current time is placed to the minute, matching one pixel per minute.
                    int y = gridTop + now.Hour * 60 + now.Minute;
                    using (Pen pen = new Pen(Color.FromArgb(255, 105, 115), 2)) g.DrawLine(pen, x, y, x + columnWidth, y);
                    using (SolidBrush marker = new SolidBrush(Color.FromArgb(255, 105, 115))) g.FillEllipse(marker, x - 4, y - 4, 8, 8);
                }
            }
        }

        /// <summary>
        /// Assigns lanes greedily: events are sorted by start, and each goes into the first lane
        /// whose last end is at or before its own start, or else a new lane. Every event of the day
        /// then gets width divided by the total lane count, even one that overlaps nothing.
        /// Example: A 540–600, B 570–660 and C 600–630 go into lanes 0, 1 and 0, giving two
        /// half-width lanes.
        /// </summary>
        private void DrawTimedDay(Graphics g, Font font, List<CalendarEvent> events, DateTime day, int x, int y, int width, int eventIndex)
        {
            events.RemoveAll(delegate(CalendarEvent item) { return item.AllDay; });
            events.Sort(delegate(CalendarEvent first, CalendarEvent second) { return first.Start.CompareTo(second.Start); });
            List<int> laneEnds = new List<int>();
            List<TimedPlacement> placements = new List<TimedPlacement>();
            foreach (CalendarEvent item in events)
            {
                // Events that began on an earlier day start at minute 0.
                int start = Math.Max(0, (int)Math.Floor((item.Start - day).TotalMinutes));
                // Enforces a minimum of 24 minutes (24 px), capped at midnight. Example: a 23:50
                // start gives 1430, and max(1454, …) is capped to 1440, leaving 10 px.
                int end = Math.Min(DayMinutes, Math.Max(start + 24, (int)Math.Ceiling((item.End - day).TotalMinutes)));
                int lane = laneEnds.FindIndex(delegate(int laneEnd) { return laneEnd <= start; });
                if (lane < 0) { lane = laneEnds.Count; laneEnds.Add(end); }
                else laneEnds[lane] = end;
                placements.Add(new TimedPlacement { Event = item, StartMinute = start, EndMinute = end, Lane = lane });
            }
            foreach (TimedPlacement placement in placements)
            {
                // Both edges use the same integer fraction, so neighbouring lanes meet exactly and
                // the -1 below leaves a one-pixel gap. Example: width 120 with 2 lanes gives 58 px
                // per lane.
                int left = x + 2 + (width - 4) * placement.Lane / laneEnds.Count;
                int right = x + 2 + (width - 4) * (placement.Lane + 1) / laneEnds.Count;
                Rectangle rect = new Rectangle(left, y + placement.StartMinute, Math.Max(1, right - left - 1), placement.EndMinute - placement.StartMinute);
                DrawHourEvent(g, font, placement.Event, rect, eventIndex++, TimeLabel(placement.Event, day));
            }
        }

        private void DrawHourEvent(Graphics g, Font font, CalendarEvent item, Rectangle rect, int eventIndex, string time)
        {
            Color fill = EventFill(item, eventIndex, false);
            using (SolidBrush brush = new SolidBrush(fill)) g.FillRectangle(brush, rect);
            using (Pen accent = new Pen(item.ShowAs == "busy" ? Color.IndianRed : AppTheme.Accent(DarkTheme), 2)) g.DrawLine(accent, rect.Left + 1, rect.Top, rect.Left + 1, rect.Bottom);
            // Blocks that are too small keep their fill and accent bar but get no text.
            if (rect.Width <= 10 || rect.Height <= 6) return;
            // All-day blocks pass an empty time string, so only the title is shown.
            string label = string.IsNullOrEmpty(time) ? EventTitle(item) : time + "  " + EventTitle(item);
            if (ShowDescriptions && !string.IsNullOrWhiteSpace(item.Description)) label += Environment.NewLine + Shorten(item.Description, 150);
            // Drawing into a rectangle wraps the text and clips it to the block.
            using (SolidBrush text = new SolidBrush(AppTheme.TextOn(fill))) g.DrawString(label, font, text, new RectangleF(rect.X + 5, rect.Y + 2, rect.Width - 9, rect.Height - 4));
        }

        /// <summary>
        /// Fits as many day columns as the width allows, with 10 px gaps, capped at Days, and flows
        /// the days left to right in rows. Each row is as tall as its tallest day, and the bottom y
        /// plus a gap is returned. Example: Width 480 at size 9 gives columnWidth 145, then 470 /
        /// 155 = 3 columns, each (480 − 40) / 3 = 146 px wide.
        /// </summary>
        private int LayoutList(Graphics g, bool draw)
        {
            int gap = 10;
            int columnWidth = Math.Max(145, (int)Math.Ceiling(EventFontSize * 7.5 + 12));
            int columns = Math.Min(Days, Math.Max(1, (Width - gap) / (columnWidth + gap)));
            int width = Math.Max(1, (Width - gap * (columns + 1)) / Math.Max(1, columns));
            int y = gap;
            DateTime today = DateTime.Today;
            using (Font eventFont = new Font("Segoe UI", EventFontSize, BoldEvents ? FontStyle.Bold : FontStyle.Regular))
            using (Font descriptionFont = new Font("Segoe UI", Math.Max(8f, EventFontSize - 1)))
            using (SolidBrush headerBrush = new SolidBrush(AppTheme.Raised(DarkTheme)))
            {
                for (int first = 0; first < Days; first += columns)
                {
                    // Starts at y because LayoutListDay returns an absolute bottom, not a height.
                    int rowHeight = y;
                    for (int column = 0; column < columns && first + column < Days; column++)
                    {
                        int x = gap + column * (width + gap);
                        DateTime day = StartDate.Date.AddDays(first + column);
                        int columnHeight = LayoutListDay(g, draw, day, today, x, y, width, eventFont, descriptionFont, headerBrush);
                        rowHeight = Math.Max(rowHeight, columnHeight);
                    }
                    y = rowHeight + gap;
                }
            }
            return y;
        }

        /// <summary>
        /// Stacks a header box and then one card per overlapping event, in the order of Events (not
        /// sorted). Heights are measured whether or not drawing, so the returned bottom y is the
        /// same in both modes. A day without events gets a placeholder box.
        /// </summary>
        private int LayoutListDay(Graphics g, bool draw, DateTime day, DateTime today, int x, int y, int width, Font eventFont, Font descriptionFont, Brush headerBrush)
        {
            int contentWidth = Math.Max(1, width - 16);
            string header = day.ToString("dddd, d MMMM", L.Culture);
            // Room for two lines of the day font plus padding, at least 38 px.
            int headerHeight = Math.Max(38, (int)Math.Ceiling(dayFont.GetHeight(g) * 2 + 16));
            if (draw)
            {
                g.FillRectangle(headerBrush, x, y, width, headerHeight);
                using (Pen border = new Pen(AppTheme.Line(DarkTheme))) g.DrawRectangle(border, x, y, width, headerHeight);
                using (SolidBrush text = new SolidBrush(day == today ? AppTheme.Accent(DarkTheme) : AppTheme.Foreground(DarkTheme))) g.DrawString(header, dayFont, text, new RectangleF(x + 8, y + 8, contentWidth, headerHeight - 16));
            }
            y += headerHeight;
            int eventIndex = 0;
            foreach (CalendarEvent item in Events)
            {
                if (!OverlapsDay(item, day)) continue;
                string time = TimeLabel(item, day);
                string title = EventTitle(item);
                // Shorten returns "" for null or blank text, which keeps descriptionHeight at 0
                // and drops the extra 3 px.
                string description = ShowDescriptions ? Shorten(item.Description, 150) : "";
                int timeHeight = TextHeight(g, time, eventFont, contentWidth);
                int titleHeight = TextHeight(g, title, eventFont, contentWidth);
                int descriptionHeight = description.Length == 0 ? 0 : TextHeight(g, description, descriptionFont, contentWidth) + 3;
                // 16 is 8 px of padding above and 8 px below the text.
                int itemHeight = 16 + timeHeight + titleHeight + descriptionHeight;
                if (draw)
                {
                    Color fill = EventFill(item, eventIndex, true);
                    using (SolidBrush background = new SolidBrush(fill)) g.FillRectangle(background, x, y, width, itemHeight);
                    using (Pen border = new Pen(AppTheme.Line(DarkTheme))) g.DrawRectangle(border, x, y, width, itemHeight);
                    int textX = x + 8;
                    int textY = y + 8;
                    // Mirrors EventFill's alternating branch when CustomColor is set; the time and
                    // description then use the text colour for that fill.
                    bool customFill = AlternatingColors && eventIndex % 2 == 1 && !CustomColor.IsEmpty;
                    using (SolidBrush primaryText = new SolidBrush(customFill ? AppTheme.TextOn(fill) : AppTheme.Accent(DarkTheme)))
                    using (SolidBrush titleText = new SolidBrush(AppTheme.TextOn(fill)))
                    using (SolidBrush secondaryText = new SolidBrush(customFill ? AppTheme.TextOn(fill) : AppTheme.Muted(DarkTheme)))
                    {
                        g.DrawString(time, eventFont, primaryText, new RectangleF(textX, textY, contentWidth, timeHeight));
                        textY += timeHeight;
                        g.DrawString(title, eventFont, titleText, new RectangleF(textX, textY, contentWidth, titleHeight));
                        if (descriptionHeight > 0) g.DrawString(description, descriptionFont, secondaryText, new RectangleF(textX, textY + titleHeight + 3, contentWidth, descriptionHeight - 3));
                    }
                }
                y += itemHeight;
                eventIndex++;
            }
            // Zero here means no event overlapped the day.
            if (eventIndex == 0)
            {
                string empty = L.T("Brak wydarzeń");
                int emptyHeight = TextHeight(g, empty, descriptionFont, contentWidth);
                if (draw)
                {
                    using (SolidBrush surface = new SolidBrush(AppTheme.Surface(DarkTheme))) g.FillRectangle(surface, x, y, width, emptyHeight + 16);
                    using (Pen border = new Pen(AppTheme.Line(DarkTheme))) g.DrawRectangle(border, x, y, width, emptyHeight + 16);
                    using (SolidBrush text = new SolidBrush(AppTheme.Muted(DarkTheme))) g.DrawString(empty, descriptionFont, text, new RectangleF(x + 8, y + 8, contentWidth, emptyHeight));
                }
                y += emptyHeight + 16;
            }
            return y;
        }

        private static int TextHeight(Graphics g, string text, Font font, int width)
        {
            // Measures with wrapping at the given width and rounds up to whole pixels.
            return (int)Math.Ceiling(g.MeasureString(text, font, width).Height);
        }

        private static string EventTitle(CalendarEvent item)
        {
            return string.IsNullOrWhiteSpace(item.Subject) ? L.T("Bez tytułu") : item.Subject;
        }

        /// <summary>
        /// Replaces line breaks with spaces and trims. Longer text keeps max − 1 characters plus
        /// "…", so the result never exceeds max. Example: 200 characters become 149 + "…".
        /// </summary>
        private static string Shorten(string value, int max)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string cleaned = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return cleaned.Length <= max ? cleaned : cleaned.Substring(0, max - 1).TrimEnd() + "…";
        }

        /// <summary>
        /// Only the two fonts held in fields are owned here; fonts and brushes made during painting
        /// are released by their using blocks.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                hourFont.Dispose();
                dayFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
