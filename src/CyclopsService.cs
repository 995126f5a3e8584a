/*
 * Runs as an Android service that owns the shared Cyclops device connection and reports its state
 * through the notification shade. When the service is created it registers a notification channel,
 * puts a new CyclopsDevice into StaticData.ActiveCyclops and subscribes to its ConnectionChanged
 * event. After that, each state change either shows or removes two notifications, which are told
 * apart by their ids. Clients reach the service instance through the CyclopsServiceBinder returned
 * from OnBind. The service stops itself when it is unbound or when its task is removed, and
 * OnDestroy disconnects the device, clears StaticData.ActiveCyclops and removes the notifications.
 */
using System;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Android.Util;

namespace CyclopsLoggerAndroid
{
    [Service]
    class CyclopsService : Service
    {
        /// <summary>
        /// Fixed ids let the ongoing "connected" notification and the "connection lost" alert be
        /// replaced or cancelled on their own.
        /// </summary>
        int _connectionNotificationId = 101;
        int _connectionLostNotificationId = 102;
        private const string NotificationChannelId = "cyrivik_land_logger_channel_0";
        NotificationManager _notificationManager;

        public override void OnCreate()
        {
            // The channel has to exist before either Show method builds a notification, because
            // Notification.Builder posts to NotificationChannelId.
            _notificationManager = NotificationManager.FromContext(this);
            _notificationManager.CreateNotificationChannel(new NotificationChannel(NotificationChannelId, GetString(Resource.String.app_name), NotificationImportance.Default));

            base.OnCreate();

            // Each service instance gets a fresh device object. The handler is attached before any
            // connect attempt can raise ConnectionChanged.
            StaticData.ActiveCyclops = new CyclopsDevice();
            StaticData.ActiveCyclops.ConnectionChanged += ActiveCyclops_ConnectionChanged;

            Log.Debug("CyclopsLogger", "Cyclops Service Created");

            // Removes notifications that an earlier instance of the service may have left showing,
            // so the shade starts out matching a device that is not yet connected.
            CancelNotification(_connectionLostNotificationId);
            CancelNotification(_connectionNotificationId);
        }

        /// <summary>
        /// Makes sure at most one of the two notifications is showing for the current state.
        /// Connected keeps only the ongoing notice, Lost keeps only the alert, and Disconnected or
        /// Connecting clears both.
        /// </summary>
        private void ActiveCyclops_ConnectionChanged()
        {

            // The event can still fire after OnDestroy has set the shared device to null.
            if (StaticData.ActiveCyclops == null)
                return;

            switch(StaticData.ActiveCyclops.ConnectionState)
            {
                case CyclopsDevice.ConnectionStates.Connected:
                    ShowConnectedNotification();
                    CancelNotification(_connectionLostNotificationId);
                    break;

                case CyclopsDevice.ConnectionStates.Disconnected:
                case CyclopsDevice.ConnectionStates.Connecting:
                    CancelNotification(_connectionLostNotificationId);
                    CancelNotification(_connectionNotificationId);
                    break;

                case CyclopsDevice.ConnectionStates.Lost:
                    ShowConnectionLostNotification();
                    CancelNotification(_connectionNotificationId);
                    break;
            }

        }

        /// <summary>
        /// The device is disconnected before the shared reference is cleared, so the call still
        /// reaches the live object. CancelAll also removes any other notification that this app has
        /// posted.
        /// </summary>
        public override void OnDestroy()
        {
            Log.Debug("CyclopsLogger", "Cyclops Service Destroyed");
            StaticData.ActiveCyclops.Disconnect();
            StaticData.ActiveCyclops = null;
            CancelNotification(_connectionLostNotificationId);
            CancelNotification(_connectionNotificationId);
            _notificationManager.CancelAll();
            _notificationManager.Dispose();
            base.OnDestroy();
        }

        /// <summary>
        /// When the user swipes the app away, the service stops too, so the device connection does
        /// not outlive the UI.
        /// </summary>
        public override void OnTaskRemoved(Intent rootIntent)
        {
            Log.Debug("CyclopsLogger", "Cyclops Service Task Removed");
            StopSelf();
            base.OnTaskRemoved(rootIntent);
        }

        /// <summary>
        /// The service lives only as long as it is bound. When the last client unbinds, the service
        /// ends and OnDestroy tears the connection down.
        /// </summary>
        public override bool OnUnbind(Intent intent)
        {
            Log.Debug("CyclopsLogger", "Cyclops Service Unbound");
            // Service is unbound from MainActivity
            StopSelf();
            return base.OnUnbind(intent);
        }

        /// <summary>
        /// A new binder is created on each bind, and each one wraps this same service instance.
        /// </summary>
        public override IBinder OnBind(Intent intent)
        {
            var binder = new CyclopsServiceBinder(this);
            Log.Debug("CyclopsLogger", "Cyclops Service New Bind");

            return binder;
        }

        /// <summary>
        /// The notification is ongoing, so the user cannot swipe it away while connected. ClearTop
        /// with SingleTop makes a tap return to the existing MainActivity instead of stacking a new
        /// one.
        /// </summary>
        void ShowConnectedNotification()
        {
            NotificationManager notificationManager = (NotificationManager)GetSystemService(NotificationService);

            Intent resultIntent = new Intent(this, typeof(MainActivity));
            resultIntent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);

            // The platform requires a mutability flag on PendingIntent for newer Android versions,
            // and this intent never needs changing.
            PendingIntent resultPendingIntent = PendingIntent.GetActivity(this, 0, resultIntent, PendingIntentFlags.Immutable);

            Notification.Builder notificationBuilder = new Notification.Builder(this, NotificationChannelId);
            notificationBuilder.SetSmallIcon(Resource.Drawable.bluetooth_white);
            notificationBuilder.SetOngoing(true);
            notificationBuilder.SetContentIntent(resultPendingIntent);
            notificationBuilder.SetContentTitle(Resources.GetString(Resource.String.app_name));
            notificationBuilder.SetContentText(Resources.GetString(Resource.String.btservice_connected));
            notificationBuilder.SetWhen(Java.Lang.JavaSystem.CurrentTimeMillis());

            notificationManager.Notify(_connectionNotificationId, notificationBuilder.Build());
        }

        /// <summary>
        /// Cancelling an id that is not currently showing has no effect, so callers cancel without
        /// checking first.
        /// </summary>
        void CancelNotification(int id)
        {
            NotificationManager notificationManager = (NotificationManager)GetSystemService(NotificationService);
            notificationManager.Cancel(id);
        }

        /// <summary>
        /// Unlike the connected notice, this one can be dismissed, and it clears itself when
        /// tapped. It also vibrates to get the user's attention.
        /// </summary>
        void ShowConnectionLostNotification()
        {
            NotificationManager notificationManager = (NotificationManager)GetSystemService(NotificationService);

            Intent resultIntent = new Intent(this, typeof(MainActivity));
            resultIntent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);

            PendingIntent resultPendingIntent = PendingIntent.GetActivity(this, 0, resultIntent, PendingIntentFlags.Immutable);

            Notification.Builder notificationBuilder = new Notification.Builder(this, NotificationChannelId);
            notificationBuilder.SetSmallIcon(Resource.Drawable.bluetooth_white_off);
            notificationBuilder.SetOngoing(false);
            notificationBuilder.SetAutoCancel(true);
            notificationBuilder.SetContentIntent(resultPendingIntent);
            notificationBuilder.SetContentTitle(Resources.GetString(Resource.String.app_name));
            notificationBuilder.SetContentText(Resources.GetString(Resource.String.btservice_connectionlost));
            notificationBuilder.SetWhen(Java.Lang.JavaSystem.CurrentTimeMillis());

            notificationManager.Notify(_connectionLostNotificationId, notificationBuilder.Build());

 
            Vibrator v = (Vibrator) GetSystemService(VibratorService);
            if (v != null)
            {
                if (v.HasVibrator)
                {
                    // The pattern starts with no delay and gives three 200 ms pulses separated by
                    // 300 ms pauses. A repeat index of -1 plays it once.
                    var vibrationEffect = VibrationEffect.CreateWaveform(new long[] { 0, 200, 300, 200, 300, 200 }, -1);
                    v.Vibrate(vibrationEffect);
                }
            }
            
        }
    }
}
