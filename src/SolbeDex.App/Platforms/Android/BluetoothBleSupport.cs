/*
 * Scans for nearby Bluetooth LE devices on Android and returns them as name-and-address options,
 * with devices whose names look like a scale listed first. ScanAsync first requests the runtime
 * permissions that fit the Android version. It then checks the adapter and scanner, runs a scan
 * for a fixed delay and stops it. A private scan callback gathers results into a dictionary keyed
 * by address, so the latest report for each device replaces earlier ones. Each of the three
 * permission classes asks for one Android permission on the versions where it applies and for
 * nothing on the others.
 */
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Microsoft.Maui.ApplicationModel;

namespace SolbeDex.App;

internal sealed record BluetoothBleDeviceOption(string Name, string Address)
{
    /// <summary>
    /// Gives "Name (Address)" when a non-blank name is known, and only the address otherwise.
    /// </summary>
    public string DisplayName
    {
        get
        {
            return !string.IsNullOrWhiteSpace(Name)
                ? Name + " (" + Address + ")"
                : Address;
        }
    }
}

internal static class BluetoothBleSupport
{
    /// <summary>
    /// Matched as case-insensitive substrings, so a name containing "hc" or "ble" anywhere counts
    /// as a likely scale.
    /// </summary>
    private static readonly string[] ScaleNameKeywords =
    {
        "FM29",
        "FM29I",
        "FIDELITY",
        "SCALE",
        "WEIGH",
        "BLE",
        "H-C",
        "HC",
    };

    /// <summary>
    /// From API 31 on it asks for the scan permission and then the connect permission. Below 31 it
    /// asks for fine location instead. Any denial throws UnauthorizedAccessException, which the
    /// caller must handle.
    /// </summary>
    public static async Task EnsureScanPermissionAsync()
    {
        if (OperatingSystem.IsAndroidVersionAtLeast(31))
        {
            var status = await Permissions.RequestAsync<BluetoothScanPermission>();
            if (status != PermissionStatus.Granted)
            {
                throw new UnauthorizedAccessException(
                    "Bluetooth scan permission was not granted. Please allow Nearby devices permission for this app.");
            }

            await EnsureConnectPermissionAsync();
            return;
        }

        var locationStatus = await Permissions.RequestAsync<LocationWhenInUsePermission>();
        if (locationStatus != PermissionStatus.Granted)
        {
            throw new UnauthorizedAccessException(
                "Location permission is required for BLE scanning on this Android version.");
        }
    }

    public static async Task EnsureConnectPermissionAsync()
    {
        // Below API 31 there is no runtime connect permission to request, so this returns without
        // asking.
        if (!OperatingSystem.IsAndroidVersionAtLeast(31))
        {
            return;
        }

        var status = await Permissions.RequestAsync<BluetoothConnectPermission>();
        if (status != PermissionStatus.Granted)
        {
            throw new UnauthorizedAccessException(
                "Bluetooth connect permission was not granted. Please allow Nearby devices permission for this app.");
        }
    }

    public static async Task<IReadOnlyList<BluetoothBleDeviceOption>> ScanAsync(
        int scanMilliseconds = 5000,
        CancellationToken cancellationToken = default)
    {
        await EnsureScanPermissionAsync();

        var adapter = BluetoothAdapter.DefaultAdapter
                      ?? throw new InvalidOperationException("Bluetooth is not available on this Android device.");

        if (!adapter.IsEnabled)
        {
            throw new InvalidOperationException("Bluetooth is turned off. Please turn Bluetooth on.");
        }

        var scanner = adapter.BluetoothLeScanner
                      ?? throw new InvalidOperationException("Bluetooth LE scanner is not available on this Android device.");

        var callback = new BleScanCallback();
        scanner.StartScan(callback);

        try
        {
            // Math.Max sets a one-second floor, so 500 becomes 1000 while 5000 stays 5000. If the
            // token is cancelled, the delay throws after the finally block has stopped the scan,
            // so no partial list is returned.
            await Task.Delay(Math.Max(1000, scanMilliseconds), cancellationToken);
        }
        finally
        {
            // Any exception from StopScan is discarded, so it does not replace the delay's own
            // outcome or cancellation.
            try
            {
                scanner.StopScan(callback);
            }
            catch
            {
            }
        }

        // Descending on the bool puts likely scales first, then sorts by name and address. Unnamed
        // devices have empty names, so they sort ahead of named ones within the non-scale group.
        return callback.Devices
            .OrderByDescending(device => IsLikelyScaleBluetoothDevice(device.Name))
            .ThenBy(device => device.Name)
            .ThenBy(device => device.Address)
            .ToList();
    }

    public static bool IsLikelyScaleBluetoothDevice(string name)
    {
        // Null or blank names never match, which keeps unnamed devices out of the scale group.
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        return ScaleNameKeywords.Any(keyword =>
            name.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    private sealed class BluetoothScanPermission : Permissions.BasePlatformPermission
    {
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions
        {
            get
            {
                // Requests BLUETOOTH_SCAN only on API 31 and later. The empty array on older
                // versions means there is nothing to request.
                return OperatingSystem.IsAndroidVersionAtLeast(31)
                     ? new[] { ("android.permission.BLUETOOTH_SCAN", true) }
                     : Array.Empty<(string androidPermission, bool isRuntime)>();
            }
        }
    }

    private sealed class BluetoothConnectPermission : Permissions.BasePlatformPermission
    {
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions
        {
            get
            {
                return OperatingSystem.IsAndroidVersionAtLeast(31)
                     ? new[] { ("android.permission.BLUETOOTH_CONNECT", true) }
                     : Array.Empty<(string androidPermission, bool isRuntime)>();
            }
        }
    }

    private sealed class LocationWhenInUsePermission : Permissions.BasePlatformPermission
    {
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions
        {
            get
            {
                // This is the reverse of the other two: fine location is requested only below API
                // 31.
                return OperatingSystem.IsAndroidVersionAtLeast(31)
                     ? Array.Empty<(string androidPermission, bool isRuntime)>()
                     : new[] { ("android.permission.ACCESS_FINE_LOCATION", true) };
            }
        }
    }

    private sealed class BleScanCallback : ScanCallback
    {
        /// <summary>
        /// Keyed by address with case ignored, so repeated reports of the same device keep a single
        /// entry.
        /// </summary>
        private readonly Dictionary<string, BluetoothBleDeviceOption> _devices =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Exposes the dictionary's values directly. ScanAsync reads it only after StopScan.
        /// </summary>
        public IReadOnlyCollection<BluetoothBleDeviceOption> Devices => _devices.Values;

        public override void OnScanResult(ScanCallbackType callbackType, ScanResult? result)
        {
            Add(result);
        }

        public override void OnBatchScanResults(IList<ScanResult>? results)
        {
            if (results is null)
            {
                return;
            }

            foreach (var result in results)
            {
                Add(result);
            }
        }

        /// <summary>
        /// Results with no address are dropped. The name advertised in the scan record is
        /// preferred, and the device's own name is the fallback. A missing name is stored as an
        /// empty string, so Name is never null.
        /// </summary>
        private void Add(ScanResult? result)
        {
            var device = result?.Device;
            var address = device?.Address;

            if (string.IsNullOrWhiteSpace(address))
            {
                return;
            }

            var name = result?.ScanRecord?.DeviceName;
            if (string.IsNullOrWhiteSpace(name))
            {
                name = device?.Name;
            }

            _devices[address] = new BluetoothBleDeviceOption(name ?? string.Empty, address);
        }
    }
}
