/*
 * Tracks which serial ports are present and raises connect and disconnect events carrying the port
 * name, e.g. "COM3". StartWatch subscribes to the device notifier's arrival and removal events,
 * then takes an initial snapshot of ports into knownPorts. Every later device event re-queries WMI
 * and compares the fresh map against that snapshot. The snapshot is keyed by device instance ID
 * and is the only state the query, the change handler and the events share, so StartWatch must run
 * before changes are reported.
 */
using KVS.Models.BussinesLogic.Logics;
using NLog;
using System;
using System.Collections.Generic;
using System.Management; // üì¶ NuGet: System.Management
using static FrontLightning.Common.Extensions.EnumerableExtension;

namespace KVS.Models.BussinesLogic.Logics
{
    public class SerialPortWatcher : ISerialPortWatcher, IDisposable
    {
        private readonly IDeviceNotificator deviceNotification;
        private readonly ILogger logger;
        /// <summary>
        /// Maps device instance ID to port name, e.g. a DeviceID to "COM3"; it is the baseline each
        /// device event is compared against.
        /// </summary>
        private readonly Dictionary<string, string> knownPorts = new();

        public event Action<string>? DeviceConnected;
        public event Action<string>? DeviceDisconnected;

        public SerialPortWatcher(IDeviceNotificator deviceNotification, ILogger logger)
        {
            this.deviceNotification = deviceNotification ?? throw new ArgumentNullException(nameof(deviceNotification));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void StartWatch()
        {
            deviceNotification.DeviceArrived += OnDeviceChanged;
            deviceNotification.DeviceRemoved += OnDeviceChanged;

            logger.Info("Starting SerialPortWatcher...");
            RefreshPorts();
            logger.Info("Initial ports: {0}", string.Join(", ", knownPorts.Values));
        }

        /// <summary>
        /// Uses the raw device path only for logging and works from a fresh port map instead.
        /// Reports at most one change per event: the first known port missing from the map,
        /// otherwise the first new port. Any further differences stay until a later event.
        /// </summary>
        private void OnDeviceChanged(string rawDevicePath)
        {
            logger.Info("Device change event received: {0}", rawDevicePath);

            // The removal loop runs first and iterates a copy of the keys, because it removes
            // entries from knownPorts while looping.
            var current = GetCurrentPortMap();

            // ÏÇ≠Ï†úÎêú Ìè¨Ìä∏ Ï≤òÎ¶¨
            foreach (var instanceId in new List<string>(knownPorts.Keys))
            {
                if (!current.ContainsKey(instanceId))
                {
                    var portName = knownPorts[instanceId];
                    knownPorts.Remove(instanceId);
                    logger.Info("Port disconnected: {0}", portName);
                    DeviceDisconnected?.Invoke(portName);
                    return;
                }
            }

            // Ï∂îÍ∞ÄÎêú Ìè¨Ìä∏ Ï≤òÎ¶¨
            foreach (var (instanceId, portName) in current)
            {
                if (!knownPorts.ContainsKey(instanceId))
                {
                    knownPorts[instanceId] = portName;
                    logger.Info("Port connected: {0}", portName);
                    DeviceConnected?.Invoke(portName);
                    return;
                }
            }

            logger.Info("No port changes detected.");
        }

        private void RefreshPorts()
        {
            logger.Info("Refreshing current ports...");
            // Clears first so that ports which vanished before this refresh do not linger in the
            // baseline.
            knownPorts.Clear();
            var current = GetCurrentPortMap();
            foreach (var kv in current)
            {
                knownPorts[kv.Key] = kv.Value;
                logger.Info($"Found serial port: {kv.Key} ({kv.Value}).");
            }
        }

        /// <summary>
        /// Queries WMI for PnP devices of one fixed device class and keeps those whose display name
        /// contains "(COM". If the query throws, the error is logged and the entries collected so
        /// far, possibly none, are returned.
        /// </summary>
        private Dictionary<string, string> GetCurrentPortMap()
        {
            var result = new Dictionary<string, string>();

            try
            {
                using var searcher = new ManagementObjectSearcher(
                   @"root\CIMV2",
                   "SELECT * FROM Win32_PnPEntity WHERE ClassGuid = '{4d36e978-e325-11ce-bfc1-08002be10318}'");

                foreach (ManagementObject obj in searcher.Get())
                {
                    var instanceId = obj["DeviceID"]?.ToString();
                    var name = obj["Name"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(instanceId) && name != null && name.Contains("(COM"))
                    {
                        // 'COM'Ïù¥ Ìè¨Ìï®Îêú Î¨∏ÏûêÏó¥ÏóêÏÑú COM Ìè¨Ìä∏ Î≤àÌò∏Îßå Ï∂îÏ∂ú
                        int comStart = name.IndexOf("(COM");
                        // For a name such as "USB Serial Device (COM3)", comStart points at "("
                        // and comEnd at the following ")", so the substring between them yields
                        // "COM3".
                        int comEnd = name.IndexOf(")", comStart);
                        if (comStart >= 0 && comEnd > comStart)
                        {
                            string portName = name.Substring(comStart + 1, comEnd - comStart - 1);
                            result[instanceId] = portName;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "WMI query failed");
            }

            return result;
        }

        /// <summary>
        /// Also disposes the injected notifier, so the watcher owns it once constructed.
        /// </summary>
        public void Dispose()
        {
            logger.Info("Disposing SerialPortWatcher...");
            deviceNotification.DeviceArrived -= OnDeviceChanged;
            deviceNotification.DeviceRemoved -= OnDeviceChanged;
            deviceNotification.Dispose();
        }
    }
}
