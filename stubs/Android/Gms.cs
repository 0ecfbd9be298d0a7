// Stand-in for Xamarin.GooglePlayServices.Base (Android.Gms.Common): Google Play services are present on this device.
using Android.App;
using Android.Content;

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
    }

    public class GoogleApiAvailability
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        /// <summary>
        /// Always Success here; the real call checks the device's installed Play services.
        /// </summary>
        public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;

        public bool IsUserResolvableError(int errorCode) => false;

        public string GetErrorString(int errorCode) => errorCode == ConnectionResult.Success ? "SUCCESS" : "UNKNOWN_ERROR_CODE";

        public Dialog GetErrorDialog(Activity activity, int errorCode, int requestCode) => new Dialog();
    }
}
