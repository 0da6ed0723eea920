/*
 * Client run modes; the current mode's name is sent with each sync request.
 * Program starts the client: started with /ad it runs in ADClient mode on the machine's domain
 * token, otherwise as the user, who is asked for an access code until one is stored. It then sits
 * in the tray and syncs at start, on Update Now, and every SyncPeriod minutes the server sets.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using bralevia.Core;
using bralevia.Properties;

namespace bralevia
{
    /// <summary>
    /// Sync runs on a BackgroundWorker so the tray stays responsive. Sync starts it, SyncWork runs
    /// SyncEngine and then fetches server settings, and SyncCompleted shows the outcome and
    /// restarts the timer. The timer is stopped when a sync starts and restarted only on
    /// completion, so each interval counts from the end of the previous sync. _syncPeriodMinutes is
    /// written in SyncWork and read in SyncCompleted.
    /// </summary>
    public enum RunMode
    {
        User,
        ADClient
    }

    static class Program
    {
        public static RunMode CurrentRunMode { get; private set; }

        public static bool UseOutlookProfileNameAsEmail
        {
            // Only the exact string "true" turns this on; "True" or a missing key gives false.
            get { return ConfigurationManager.AppSettings["UseOutlookProfileNameAsEmail"] == "true"; }
        }

        private static NotifyIcon _tray;
        private static readonly BackgroundWorker _syncWorker = new BackgroundWorker { WorkerReportsProgress = true };
        private static readonly Timer _syncTimer = new Timer();
        /// <summary>
        /// Used until the server returns a positive SyncPeriod; 60 minutes becomes a 3,600,000 ms
        /// interval.
        /// </summary>
        private static int _syncPeriodMinutes = 60;

        [STAThread]
        static void Main(string[] args)
        {
            // The match ignores case, so "/AD" also selects ADClient.
            CurrentRunMode = args.Contains("/ad", StringComparer.OrdinalIgnoreCase) ? RunMode.ADClient : RunMode.User;
            Log.Init(CurrentRunMode == RunMode.ADClient);
            Application.EnableVisualStyles();

            if (CurrentRunMode == RunMode.User && !AuthorizationManager.Get.HasSavedToken)
            {
                AuthorizationManager.Get.TryMigrateOldCredentials();
                using (var invite = new InviteForm())
                {
                    // Closing the dialog without OK ends the program before the tray exists, so no
                    // sync runs.
                    if (invite.ShowDialog() != DialogResult.OK)
                        return;
                }
            }

            _tray = new NotifyIcon { Icon = Icon.FromHandle(Resources.logo.GetHicon()), Text = Resources.TrayBaloonTitle, ContextMenuStrip = new ContextMenuStrip(), Visible = true };
            _tray.ContextMenuStrip.Items.Add(Resources.UpdateNow, null, (s, e) => Sync());
            _tray.ContextMenuStrip.Items.Add("Exit", null, (s, e) => { _tray.Visible = false; Application.Exit(); });
            _syncWorker.DoWork += SyncWork;
            _syncWorker.RunWorkerCompleted += SyncCompleted;
            _syncTimer.Tick += (s, e) => Sync();
            // The first sync starts before the message loop begins.
            Sync();
            Application.Run();
        }

        static void Sync()
        {
            // A timer tick or Update Now click during a running sync is ignored, because
            // RunWorkerAsync throws while the worker is busy.
            if (_syncWorker.IsBusy)
                return;
            _syncTimer.Stop();
            _tray.ShowBalloonTip(3000, Resources.TrayBaloonTitle, Resources.TrayBaloonTextSync, ToolTipIcon.Info);
            _syncWorker.RunWorkerAsync();
        }

        static void SyncWork(object sender, DoWorkEventArgs e)
        {
            var settings = ConfigurationManager.AppSettings;
            var accessToken = AuthorizationManager.Get.AccessToken;
            // Run turns its own failures into a status; anything thrown outside it reaches
            // SyncCompleted as e.Error.
            e.Result = new SyncEngine(_syncWorker.ReportProgress).Run(new SyncEngine.Params { ServiceBaseURL = settings["ServiceBaseURL"], SyncAddress = settings["SyncAddress"], AccessToken = accessToken });

            // The period is read after the sync with the same token and takes effect when
            // SyncCompleted restarts the timer; a zero, negative or missing value keeps the
            // previous period.
            var serverParams = RunningSettings.Fetch(new RunningSettings.Params { ServiceBaseURL = settings["ServiceBaseURL"], SettingsAddress = settings["SettingsAddress"], AccessToken = accessToken });
            if (serverParams != null && serverParams.SyncPeriod > 0)
                _syncPeriodMinutes = serverParams.SyncPeriod;
        }

        static void SyncCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var status = e.Error == null ? (SyncEngine.SyncStatus)e.Result : new SyncEngine.SyncStatus { Result = SyncEngine.SyncResult.GeneralFail, Message = e.Error.Message };
            if (status.Result == SyncEngine.SyncResult.OK)
                _tray.ShowBalloonTip(3000, Resources.TrayBaloonTitle, Resources.TrayBaloonTextSyncSuccess.Replace("[name]", AuthorizationManager.Get.UserName), ToolTipIcon.Info);
            else if (status.Result == SyncEngine.SyncResult.AuthFail || status.Result == SyncEngine.SyncResult.AuthForbidden)
                _tray.ShowBalloonTip(3000, Resources.ErrorMsgTitle, Resources.AccessDenied, ToolTipIcon.Error);
            else
                _tray.ShowBalloonTip(3000, Resources.ErrorMsgTitle, Resources.ErrorMsgText + status.Message, ToolTipIcon.Error);
            Log.Info("Sync finished: {0} {1}. Next sync in {2} minutes.", status.Result, status.Message, _syncPeriodMinutes);

            // Minutes to milliseconds, e.g. 15 gives 900000.
            _syncTimer.Interval = _syncPeriodMinutes * 60000;
            _syncTimer.Start();
        }
    }
}
