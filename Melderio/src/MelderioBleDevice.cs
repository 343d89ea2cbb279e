/*
 * Wraps one connected Bluetooth LE device and exposes its Wi-Fi setup characteristics as async
 * calls and two events. AssociateDevice must run first: it clears any earlier state, finds the
 * service and its characteristics, and checks that they can be used. It then subscribes
 * handleStatusChanged to status updates. After that, QueryScanResults turns the JSON on the
 * scan-results characteristic into NewScanResults events, and status notifications arrive as
 * StatusChanged events. SetNetwork, GetStatus, GetSerialNumber and GetSensors read or write the
 * stored characteristics, and each one returns false or null when its characteristic is missing or
 * the call throws.
 */
using System;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.EventArgs;

using System.Text;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;
using System.Linq;
using Acr.UserDialogs;
using Plugin.BLE;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melderio
{
    public class MelderioBleDevice
    {
        public delegate void NewScanResultsHandler(MelderioWifiNetwork[] ssids);
        public delegate void StatusChangedHandler(string status);

        public event StatusChangedHandler StatusChanged;
        public event NewScanResultsHandler NewScanResults;

        /// <summary>
        /// The characteristics below are looked up only inside this service, so a device without it
        /// is turned away as not a Melderio.
        /// </summary>
        private Guid MELDERIO_BLE_SERVICE_ID = Guid.Parse("9e40e882-7f66-e711-6c96-0c11082611d2");
        /// <summary>
        /// These four-digit characteristic IDs use the Bluetooth base UUID form, so only the second
        /// group differs between them; AssociateDevice matches each one by exact Guid equality.
        /// </summary>
        private Guid MELDERIO_BLE_SET_NETWORK_CHAR_ID = Guid.Parse("00001aa1-0000-1000-8000-00805f9b34fb");
        private Guid MELDERIO_BLE_STATUS_CHAR_ID = Guid.Parse("00001bb1-0000-1000-8000-00805f9b34fb");
        private Guid MELDERIO_BLE_SCAN_RESULTS_CHAR_ID = Guid.Parse("00001cc1-0000-1000-8000-00805f9b34fb");
        private Guid MELDERIO_BLE_SERIAL_NUMBER_CHAR_ID = Guid.Parse("00001dd1-0000-1000-8000-00805f9b34fb");
        private Guid MELDERIO_BLE_SENSORS_CHAR_ID = Guid.Parse("00001ee1-0000-1000-8000-00805f9b34fb");

        public const string MELDERIO_BLE_STATUS_IDLE = "idle";
        public const string MELDERIO_BLE_STATUS_SSID_NOT_FOUND = "ssid_not_found";
        public const string MELDERIO_BLE_STATUS_JOIN_FAILED = "join_failed";
        public const string MELDERIO_BLE_STATUS_CONNECTED_DHCP = "connected_dhcp";
        public const string MELDERIO_BLE_STATUS_CONNECTED_NO_IP = "connected_no_ip";
        public const string MELDERIO_BLE_STATUS_STATION_CONNECTED = "station_connected";
        public const string MELDERIO_BLE_STATUS_SET_NETWORK_FAILED = "set_network_failed";
        public const string MELDERIO_BLE_STATUS_INVALID_PSK = "invalid_psk";

        /// <summary>
        /// A null value means nothing is associated, and Associated reports exactly that; every
        /// failed check in AssociateDevice puts it back to null.
        /// </summary>
        private IDevice dev;

        /// <summary>
        /// These fields are set together only after AssociateDevice has checked the required three.
        /// serial_number and sensors are optional and may stay null on a device that does have the
        /// service.
        /// </summary>
        private ICharacteristic status;
        private ICharacteristic set_network;
        private ICharacteristic scan_results;
        private ICharacteristic serial_number;
        private ICharacteristic sensors;

        /// <summary>
        /// Holds the serial number after its first successful read; AssociateDevice clears it, so a
        /// new device is read again.
        /// </summary>
        private string serial;

        public MelderioBleDevice()
        {

        }

        public IDevice Device { get { return dev; } }

        /// <summary>
        /// Only dev is cleared, so Associated becomes false. The characteristic fields and the
        /// status subscription stay as they were, and SetNetwork and the Get methods keep using
        /// them.
        /// </summary>
        public void ClearDevice()
        {
            dev = null;
        }

        /// <summary>
        /// Passing null makes AssociateDevice detach the status handler and null every field, then
        /// return true without touching any device.
        /// </summary>
        public async Task Disassociate()
        {
            await AssociateDevice(null);
        }

        /// <summary>
        /// Drops every subscriber of both events. handleStatusChanged stays attached to the
        /// characteristic, so later status updates still arrive and are simply not passed on.
        /// </summary>
        public void RemoveEventListeners()
        {
            StatusChanged = null;
            NewScanResults = null;
        }

        /// <summary>
        /// With no association scan_results is null, so the read throws and the catch only logs it;
        /// no event fires on failure.
        /// </summary>
        public async Task QueryScanResults()
        {
            try
            {
                var res = await scan_results.ReadAsync();
                Log.WriteLine("scan results " + Encoding.UTF8.GetString(res));
                handleScanResults(Encoding.UTF8.GetString(res));
            }
            catch (Exception e)
            {
                Log.WriteLine("failed to get scan results " + e.Message);
            }
        }

        private void handleStatusChanged(object sender, CharacteristicUpdatedEventArgs args)
        {
            StatusChanged?.Invoke(args.Characteristic.StringValue);
        }

        private void handleScanResults(string scan)
        {
            try
            {
                // A JSON literal null deserializes to null, so ToArray throws and the catch logs
                // it instead of raising NewScanResults with nothing.
                var parsedscan = JsonConvert.DeserializeObject<List<MelderioWifiNetwork>>(scan).ToArray();
                NewScanResults?.Invoke(parsedscan);
            }
            catch (Exception e)
            {
                Log.WriteLine("Failed to parse json " + e.Message);
            }
        }

        /// <summary>
        /// Returns false with dev reset to null when the service or a required characteristic is
        /// missing or unusable. Failures after the fields are stored also return false, but they
        /// keep dev and the characteristics set, so Associated still reads true.
        /// </summary>
        public async Task<bool> AssociateDevice(IDevice newdev, bool getScanResults = true, bool getStatus = true)
        {
            // The handler is detached before the old characteristic is dropped, so a previous
            // device cannot keep raising StatusChanged after a switch.
            if (status != null)
                status.ValueUpdated -= handleStatusChanged;

            status = null;
            scan_results = null;
            set_network = null;
            serial_number = null;
            sensors = null;
            serial = null;

            dev = newdev;

            if (dev != null)
            {
                ICharacteristic status_char = null;
                ICharacteristic set_network_char = null;
                ICharacteristic scan_results_char = null;
                ICharacteristic serial_number_char = null;
                ICharacteristic sensors_char = null;
                IService melderio = null;

                Log.WriteLine("ble: associating dev");

                try
                {
                    melderio = await dev.GetServiceAsync(MELDERIO_BLE_SERVICE_ID);
                }
                catch (Exception e)
                {
                    Log.WriteLine("failed to get service " + e.Message);
                    dev = null;
                    return false;
                }

                if (melderio == null)
                {
                    Log.WriteLine("Connected device is not a Melderio: " + dev.Id);
                    dev = null;
                    return false;
                }

                try
                {
                    var chars = await melderio.GetCharacteristicsAsync();
                    // Each characteristic is compared with all five IDs; if two share an ID, the
                    // later one in the list wins.
                    foreach (var c in chars)
                    {
                        if (c.Id.Equals(MELDERIO_BLE_STATUS_CHAR_ID))
                            status_char = c;
                        if (c.Id.Equals(MELDERIO_BLE_SET_NETWORK_CHAR_ID))
                            set_network_char = c;
                        if (c.Id.Equals(MELDERIO_BLE_SCAN_RESULTS_CHAR_ID))
                            scan_results_char = c;
                        if (c.Id.Equals(MELDERIO_BLE_SERIAL_NUMBER_CHAR_ID))
                            serial_number_char = c;
                        if (c.Id.Equals(MELDERIO_BLE_SENSORS_CHAR_ID))
                            sensors_char = c;
                    }

                }
                catch (Exception e)
                {
                    Log.WriteLine("failed to get chars " + e.Message);
                    dev = null;
                    return false;
                }

                // Only status, set network and scan results are required; a device without the
                // serial number or sensors characteristic still associates.
                if (status_char == null ||
                    set_network_char == null ||
                    scan_results_char == null)
                {
                    Log.WriteLine("Connected device is not a Melderio: " + dev.Id);
                    dev = null;
                    return false;
                }

                if (status_char == null ||
                    !status_char.CanRead ||
                    !status_char.CanUpdate)
                {
                    Log.WriteLine("Connected device is not a Melderio: " + dev.Id);
                    dev = null;
                    return false;
                }

                if (scan_results_char == null ||
                    !scan_results_char.CanRead)
                {
                    Log.WriteLine("Connected device is not a Melderio: " + dev.Id);
                    dev = null;
                    return false;
                }

                if (set_network_char == null ||
                    !set_network_char.CanWrite)
                {
                    Log.WriteLine("Connected device is not a Melderio: " + dev.Id);
                    dev = null;
                    return false;
                }

                // The handler is attached before StartUpdatesAsync so no early notification is
                // lost. It is attached even when getStatus is false, but then updates are never
                // started here.
                status_char.ValueUpdated += handleStatusChanged;
                status = status_char;
                set_network = set_network_char;
                scan_results = scan_results_char;
                serial_number = serial_number_char;
                sensors = sensors_char;

                try
                {
                    // A larger MTU is requested before the first read, because that read carries
                    // the whole JSON network list.
                    await dev.RequestMtuAsync(250);

                    if (getScanResults)
                        await QueryScanResults();
                }
                catch (Exception e)
                {
                    Log.WriteLine("failed to get initial scan results " + e.Message);
                    return false;
                }


                try
                {
                    if (getStatus)
                    {
                        var initstatus = await status.ReadAsync();
                        // The current value goes through StatusChanged once, so listeners see the
                        // state before any notification arrives.
                        StatusChanged?.Invoke(Encoding.UTF8.GetString(initstatus));
                    }

                }
                catch (Exception e)
                {
                    Log.WriteLine("failed to get initial status value " + e.Message);
                    return false;
                }

                try
                {
                    if (getStatus)
                        await status.StartUpdatesAsync();
                }
                catch (Exception e)
                {
                    Log.WriteLine("failed to subscribe to chars " + e.Message);
                    return false;
                }
            }
            else
            {
                Log.WriteLine("ble: disassociating");
            }

            return true;
        }

        public async Task<bool> SetNetwork(string ssid, string key)
        {

            if (set_network != null)
            {
                try
                {
                    // JsonConvert.ToString quotes and escapes each value, and null becomes an
                    // empty string. For example, ssid Home and key ab"c give
                    // {"ssid":"Home","key":"ab\"c"}. Only the SSID is logged.
                    var basestr = "{\"ssid\":" + JsonConvert.ToString(ssid ?? "") + ",\"key\":" + JsonConvert.ToString(key ?? "") + "}";
                    
                    Log.WriteLine("setting network " + ssid);

                    var set_network_msg = Encoding.UTF8.GetBytes(basestr);

                    var res = await set_network.WriteAsync(set_network_msg);

                    Log.WriteLine("set network result " + res);

                    // This is the plugin's write result; false also comes back when nothing is
                    // associated or the write throws.
                    return res;
                }
                catch (Exception e)
                {
                    Log.WriteLine("Failed to set network " + e.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the device fresh on every call, and returns null when there is no association or
        /// the read fails.
        /// </summary>
        public async Task<string> GetStatus()
        {
            if (status != null)
            {
                try
                {
                    var currentStatus = await status.ReadAsync();

                    return Encoding.UTF8.GetString(currentStatus);
                }
                catch (Exception e)
                {
                    Log.WriteLine("Failed to get status " + e.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// After the first successful read, the cached string is returned without touching the
        /// device.
        /// </summary>
        public async Task<string> GetSerialNumber()
        {
            if (serial_number != null)
            {
                if (serial != null)
                    return serial;

                try
                {
                    var result = await serial_number.ReadAsync();

                    serial = Encoding.UTF8.GetString(result);

                    return serial;
                }
                catch (Exception e)
                {
                    Log.WriteLine("Failed to get serial number " + e);
                }
            }

            return null;
        }

        /// <summary>
        /// Json.NET turns the JSON object's string keys into ints, so {"3": …} gives key 3. A key
        /// that isn't numeric throws, and the result is null.
        /// </summary>
        public async Task<Dictionary<int, MelderioValue>> GetSensors()
        {
            if (sensors != null)
            {
                try
                {
                    var result = await sensors.ReadAsync();

                    return JsonConvert.DeserializeObject<Dictionary<int, MelderioValue>>(Encoding.UTF8.GetString(result));
                }
                catch (Exception e)
                {
                    Log.WriteLine("Failed to get sensors " + e);
                }
            }

            return null;
        }


        public bool Associated { get { return dev != null; } }
    }
}
