/*
 * Starts the calendar: it sets up text and TLS, sends an update request straight to the updater,
 * and otherwise lets only one copy run per session. A second launch posts the shared restore
 * message and exits. The first copy holds the mutex for its whole run and shows any startup
 * failure in a warning box.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace KalendarzOutlook
{
    static class Program
    {
        /// <summary>
        /// Registering the same name returns the same message number in every process, so the
        /// running window can recognise the request posted by a second copy.
        /// </summary>
        internal static readonly int RestoreMessage=RegisterWindowMessage("KalendarzOutlook.RestoreWindow");
        [DllImport("user32.dll",CharSet=CharSet.Unicode)]static extern int RegisterWindowMessage(string message);
        [DllImport("user32.dll")]static extern bool PostMessage(IntPtr window,int message,IntPtr wParam,IntPtr lParam);

        [STAThread]
        static void Main(string[] args)
        {
            L.Load(null); ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // This is checked before the mutex, so the updater runs even while another copy holds
            // it.
            if(args.Length==2&&args[0]=="--apply-update")
            {
                ApplicationUpdate.Apply(args[1]);
                return;
            }
            bool created;
            using(Mutex singleCopy=new Mutex(true,@"Local\KalendarzOutlookDesktopSingleInstance",out created))
            {
                if(!created)
                {
                    // Ask the already-running calendar to restore its window,
                    // then return this second copy silently. No modal notice is needed.
                    PostMessage(new IntPtr(0xffff),RestoreMessage,IntPtr.Zero,IntPtr.Zero);
                    return;
                }
                try
                {
                    SingleFile.Prepare();
                    SingleFile.RunCalendar();
                }
                catch(Exception ex)
                {
                    MessageBox.Show(L.T("Nie udało się uruchomić kalendarza.\n")+ex.Message,L.T("Kalendarz Outlook"),MessageBoxButtons.OK,MessageBoxIcon.Warning);
                }
            }
        }
    }
    /// <summary>
    /// Plain data for one appointment, with public fields that are set and read without any checks.
    /// </summary>
    public sealed class CalendarEvent { public string Subject,Description;public DateTime Start,End;public bool AllDay;public string ShowAs; }
}
