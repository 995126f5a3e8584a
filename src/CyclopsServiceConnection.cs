/*
 * Tracks whether the binding to CyclopsService is live. It keeps the binder only when it is a
 * CyclopsServiceBinder, and GetBinder returns null before connection, after disconnection, or when
 * a binder of another type arrives.
 */
using System;
using Android.Content;
using Android.OS;

namespace CyclopsLoggerAndroid
{
    class CyclopsServiceConnection : Java.Lang.Object, IServiceConnection
    {
        private CyclopsServiceBinder _binder;
        private bool _bound = false;

        public CyclopsServiceConnection()
        {

        }

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            var cyclopsServiceBinder = service as CyclopsServiceBinder;
            if(cyclopsServiceBinder != null )
            {
                _binder = cyclopsServiceBinder;
                _bound = true;
            }
        }

        /// <summary>
        /// The stored binder is kept, but _bound hides it until the next OnServiceConnected.
        /// </summary>
        public void OnServiceDisconnected(ComponentName name)
        {
            _bound = false;
        }

        public CyclopsServiceBinder GetBinder()
        {
            if(_bound)
            {
                return _binder;
            }
            return null;
        }
    }
}
