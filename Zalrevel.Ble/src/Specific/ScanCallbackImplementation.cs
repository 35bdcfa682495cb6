using Android.Bluetooth.LE;

namespace Zalrevel.Ble.Specific
{
    /// <summary>
    /// One instance, so StopScan finds the scan that StartScan began. Every result goes to the
    /// Scanner.
    /// </summary>
    public class ScanCallbackImplementation : ScanCallback
    {
        public static ScanCallbackImplementation Instance { get; } = new ScanCallbackImplementation();

        private ScanCallbackImplementation()
        {
        }

        public override void OnScanResult(ScanCallbackType callbackType, ScanResult result)
            => Scanner.Instance.OnScanResult(callbackType, result);

        public override void OnScanFailed(ScanFailure errorCode)
            => Scanner.Instance.OnScanFailed(errorCode);
    }
}
