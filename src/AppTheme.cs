/*
 * Supplies paired light and dark palettes and paints a whole control tree with them. Each colour
 * method takes the dark flag and returns one fixed value per theme, so callers keep no colours of
 * their own. Apply walks a control and its children top-down. TextOn picks black or white text for
 * any fill by its luminance.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace KalendarzOutlook
{
    internal static class AppTheme
    {
        public static Color Background(bool dark){return dark?Color.FromArgb(20,24,31):Color.FromArgb(245,247,250);}
        public static Color Surface(bool dark){return dark?Color.FromArgb(29,35,45):Color.White;}
        public static Color Raised(bool dark){return dark?Color.FromArgb(38,46,59):Color.FromArgb(239,244,249);}
        public static Color Foreground(bool dark){return dark?Color.FromArgb(233,239,248):Color.FromArgb(27,33,43);}
        public static Color Muted(bool dark){return dark?Color.FromArgb(167,182,201):Color.FromArgb(86,99,117);}
        public static Color Line(bool dark){return dark?Color.FromArgb(55,67,83):Color.FromArgb(211,219,229);}
        public static Color Accent(bool dark){return dark?Color.FromArgb(112,188,255):Color.FromArgb(15,108,189);}
        public static Color Today(bool dark){return dark?Color.FromArgb(31,49,68):Color.FromArgb(239,247,255);}
        /// <summary>
        /// Converts each channel to linear light, weights the channels into relative luminance and
        /// picks white at or below 0.179. Example: the light accent 15,108,189 gives about 0.005,
        /// 0.150 and 0.509, a luminance of about 0.145, so the text is white; pure white gives 1.0,
        /// so the text is black.
        /// </summary>
        public static Color TextOn(Color fill)
        {
            double R=Linear(fill.R),G=Linear(fill.G),B=Linear(fill.B);
            double luminance=R*0.2126+G*0.7152+B*0.0722;
            return luminance<=0.179?Color.White:Color.Black;
        }
        static double Linear(byte value)
        {
            double channel=value/255.0;
            // Undoes the sRGB gamma curve: small values are scaled linearly and the rest are
            // raised to the 2.4 power, so the result stays between 0 and 1.
            return channel<=0.04045?channel/12.92:Math.Pow((channel+0.055)/1.055,2.4);
        }

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr handle,int attribute,ref int value,int size);

        public static void Apply(Control control,bool dark)
        {
            control.BackColor=control is Form?Background(dark):Surface(dark);
            control.ForeColor=Foreground(dark);
            // Parents are painted before their children, so a label or check box here copies the
            // colour its container already has and blends with it.
            if(control.Parent!=null&&(control is Label||control is CheckBox))control.BackColor=control.Parent.BackColor;
            if(control is Button button)
            {
                button.UseVisualStyleBackColor=false;
                button.FlatStyle=FlatStyle.Flat;
                button.FlatAppearance.BorderSize=1;
                button.FlatAppearance.BorderColor=Line(dark);
                button.FlatAppearance.MouseOverBackColor=Raised(dark);
                button.BackColor=Raised(dark);
            }
            if(control is ComboBox combo)combo.FlatStyle=FlatStyle.Flat;
            if(control is CheckBox checkBox)checkBox.UseVisualStyleBackColor=false;
            if(control is DateTimePicker picker)
            {
                picker.CalendarMonthBackground=Surface(dark);picker.CalendarForeColor=Foreground(dark);
                picker.CalendarTitleBackColor=Raised(dark);picker.CalendarTitleForeColor=Foreground(dark);
            }
            foreach(Control child in control.Controls)Apply(child,dark);
            if(control is Form form)
            {
                // Passes the theme flag to the window frame. A missing library or entry point is
                // ignored so that the rest of the theme still applies.
                try{int flag=dark?1:0;DwmSetWindowAttribute(form.Handle,20,ref flag,4);}catch(DllNotFoundException){}catch(EntryPointNotFoundException){}
            }
        }
    }
}
