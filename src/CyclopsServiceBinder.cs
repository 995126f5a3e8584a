/*
 * Hands the CyclopsService instance to a client that binds to it.
 */
using Android.OS;

namespace CyclopsLoggerAndroid
{
    class CyclopsServiceBinder : Binder
    {
        CyclopsService _service;

        public CyclopsServiceBinder(CyclopsService service)
        {
            _service = service;
        }

        public CyclopsService GetService()
        {
            return _service;
        }
    }
}
