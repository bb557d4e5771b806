/*
 * Emulates the BladeRunner HAL client on top of the SharpEvo emulator, answering hardware queries
 * from a fixed in-memory layout. The constructor seeds one CPU and one camera in the master rack's
 * LPR_1 slot, plus one IO-board accessory. Camera-indexed queries check against the camera list,
 * GetSystemStatus walks the component list, and accessory registrations rebuild a cached
 * pipe-delimited array that GetAccessoryConnectivity returns. Network identity comes from the
 * local machine's DNS entry and its first active Ethernet adapter. Time, PSU display, shutdown and
 * calibration calls store nothing or return fixed values.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.Sharp.Hal.BladeRunner;

namespace Sharp.Hal.Emulator
{
    public class SharpBladeRunnerEmulatedHalClient : SharpEvoEmulatedHalClient, IBladeRunnerHalClient
    {
        /// <summary>
        /// Holds the cached accessory records. SetAccessoryConnectivityList replaces it wholesale
        /// whenever ListAccessories changes.
        /// </summary>
        private string[] m_accessoriesConnectivity;        
        private ILogger m_logger;

        public double GnssEventPeriod { get; set; } = 500;

        public event EventHandler<GnssEventArgs> GnssEvent;

        public event EventHandler<HardwareChangeEventArgs> HardwareChangeEvent;

        public event EventHandler<HardwareErrorEventArgs> HardwareErrorEvent;

        public double HardwareEventPeriod { get; set; } = 500;

        public event EventHandler<InputEventArgs> InputEvent;

        public double InputEventPeriod { get; set; } = 500;

        public event EventHandler<JoystickEventArgs> JoystickEvent;

        public double JoystickEventPeriod { get; set; } = 500;

        public double LowLevelEventPeriod { get; set; } = 500;

        /// <summary>
        /// 2000 * 1000.0 evaluates to 2,000,000.0, returned for any valid camera index.
        /// </summary>
        protected double IlluminatorConsecutivePulsesSumDurationsMax { get; } = 2000 * 1000.0;

        /// <summary>
        /// Evaluates to 1,000,000.0, which is half the consecutive-pulse sum limit.
        /// </summary>
        protected double IlluminatorPulseDurationMax { get; } = 1000 * 1000.0;

        /// <summary>
        /// After any change, SetAccessoryConnectivityList must run, or the cached string array goes
        /// stale.
        /// </summary>
        protected readonly List<AccessoryConnectivity> ListAccessories = new List<AccessoryConnectivity>();

        protected readonly List<ComponentLocation> ListCameras = new List<ComponentLocation>();

        /// <summary>
        /// Holds the CPU entries followed by the camera entries, copied from ListSbc and
        /// ListCameras at construction. Later changes to those two lists are not reflected here.
        /// </summary>
        protected readonly List<ComponentLocation> ListComponents = new List<ComponentLocation>();

        protected readonly List<ComponentLocation> ListSbc = new List<ComponentLocation>();    

        /// <summary>
        /// SetTimeSource and this setter both write the value, and GetTimeSource reads it back.
        /// </summary>
        public TimeSource TimeSource { get; set; } = TimeSource.TimeSourceDisabled;

        public double WheelTickEventPeriod { get; set; } = 500;

        public event EventHandler<WheelTickEventArgs> WheelTickEvent;


        public SharpBladeRunnerEmulatedHalClient()
        {
            // The base SharpEvoEmulatedHalClient constructor has already run when the layout is
            // seeded here.
            InitComponentsSimple();
        }

        public string[] GetAccessoryConnectivity()
        {
            // Returns the cached array itself, so a caller that edits an element changes what
            // later callers see until the next rebuild.
            return m_accessoriesConnectivity;
        }

        public DateTimeOffset GetCurrentTime()
        {
            return DateTimeOffset.Now;
        }

        public double GetIlluminatorConsecutivePulsesSumDurationsMax(uint cameraIndex)
        {
            // Only one camera is seeded, so index 0 is the only one that passes; any other index
            // returns the -1 sentinel.
            if (cameraIndex >= ListCameras.Count)
            {
                return -1;
            }
            return IlluminatorConsecutivePulsesSumDurationsMax;
        }

        public double GetIlluminatorPulseDurationMax(uint cameraIndex)
        {
            // Uses the same index check as the pulse-sum limit, so only index 0 gets a real value.
            if (cameraIndex >= ListCameras.Count)
            {
                return -1;
            }
            return IlluminatorPulseDurationMax;
        }

        public string[] GetIpAddresses()
        {
            var list = new List<string>();
            // Builds a single record of rack, slot, component and position, then the MAC of the
            // first active Ethernet adapter, a literal true, and the host's comma-joined
            // addresses.
            list.Add($"{BladeRack.Master}|{BladeSlot.LPR_1}|{BladeComponent.LPR_uC}|{DevicePosition.Internal}|{GetMacAddressMasterLpr1()}|true" +
                $"|{GetIpAddressMasterLpr1()}");

            return list.ToArray();
        }

        public PsuDisplayMenuItem GetPsuDisplayMenuItem(uint menuLevel1, uint menuLevel2, uint menuLevel3)
        {
            // Echoes the requested menu levels back with empty text; nothing is looked up.
            return new PsuDisplayMenuItem()
            {
                MenuLevel1 = menuLevel1,
                MenuLevel2 = menuLevel2,
                MenuLevel3 = menuLevel3,
                MenuText = ""
            };
        }

        public PsuDisplayMenuItem GetSelectePsuDisplayMenuItem()
        {
            // Always returns levels 0, 0, 0 with empty text, whatever SetSelectePsuDisplayMenuItem
            // received.
            return new PsuDisplayMenuItem()
            {
                MenuLevel1 = 0,
                MenuLevel2 = 0,
                MenuLevel3 = 0,
                MenuText = ""
            };
        }

        public string[] GetSystemStatus()
        {
            var list = new List<string>();

            // Covers CPU and camera entries alike and reports each as Normal. With the seeded
            // layout this gives two entries, the CPU and then the camera, each formatted from
            // ComponentLocation's string form.
            foreach (var cameraLocation in ListComponents)
            {
                list.Add($"{cameraLocation}|{HardwareStatusType.Normal}");
            }

            return list.ToArray();
        }

        public TimeSpan GetTimeCorrection()
        {
            // Always zero, because SetTimeCorrection does not store its argument.
            return TimeSpan.Zero;
        }

        public TimeSource GetTimeSource()
        {
            return TimeSource;
        }

        public ResourceRequestResult SetAccessoryConnectivity(ComponentLocation componentLocation, HalResourceType resourceType, int numberOfLanes, BladeSlot cpuSlot)
        {
            // Appends without checking for duplicates, so registering the same location twice
            // yields two records.
            ListAccessories.Add(new AccessoryConnectivity(
                componentLocation,
                numberOfLanes,
                cpuSlot,
                resourceType));

            SetAccessoryConnectivityList();

            // Every request is accepted; no lane or slot capacity is checked.
            return ResourceRequestResult.ResourceAccepted;
        }

        /// <summary>
        /// The argument is ignored, and GetCurrentTime keeps reporting the local clock.
        /// </summary>
        public void SetCurrentTime(DateTimeOffset dateTimeOffset)
        {
        }

        public void SetPsuDisplayMenuItem(PsuDisplayMenuItem item)
        {
        }

        public void SetSelectePsuDisplayMenuItem(int menuLevel1, int menuLevel2, int menuLevel3)
        {
        }

        public bool SetTimeCorrection(TimeSpan timeSpan)
        {
           // Reports success without storing anything.
           return true;
        }

        public void SetTimeSource(TimeSource timeSource)
        {
            TimeSource = timeSource;
        }

        public void Shutdown(ComponentLocation componentLocation, TimeSpan shutdownDelay, TimeSpan shutdownTime)
        {
        }

        public void SetCalibrationData(uint cameraIndex, byte[] data)
        {
            // noop
        }

        public byte[] GetCalibrationData(uint cameraIndex)
        {
            // Returns null rather than an empty array for every camera index.
            return null;
        }

        private static string GetIpAddressMasterLpr1()
        {
            // Resolves the machine's own host name through DNS; a resolution failure propagates to
            // the caller of GetIpAddresses.
            string strHostName = Dns.GetHostName();
            IPAddress[] addresslist = Dns.GetHostEntry(strHostName).AddressList;

            // Joins every address the resolver returned, in its order, with commas.
            return string.Join<IPAddress>(",", addresslist);
        }

        private static string GetMacAddressMasterLpr1()
        {
            string macAddresses = "";

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Takes the first Ethernet adapter that is up and stops. Other adapter types and
                // adapters that are down are skipped, and with no match the result stays empty.
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet && nic.OperationalStatus == OperationalStatus.Up)
                {
                    // PhysicalAddress.ToString gives the bytes as uppercase hex digits with no
                    // separators.
                    macAddresses += nic.GetPhysicalAddress().ToString();
                    break;
                }
            }

            return macAddresses;
        }

        private void InitComponentsSimple()
        {
            // The CPU and camera share rack, slot and position and differ only in component.
            ComponentLocation locationCpu1 = new ComponentLocation()
            {
                BladeComponent = BladeComponent.AP_CPU,
                BladeRack = BladeRack.Master,
                BladeSlot = BladeSlot.LPR_1,
                DevicePosition = DevicePosition.Internal
            };

            var locationCam1 = new ComponentLocation()
            {
                BladeComponent = BladeComponent.LPR_uC,
                BladeRack = BladeRack.Master,
                BladeSlot = BladeSlot.LPR_1,
                DevicePosition = DevicePosition.Internal
            };

            var locationIo1 = new ComponentLocation()
            {
                BladeComponent = BladeComponent.IoBoard,
                BladeRack = BladeRack.Master,
                BladeSlot = BladeSlot.IO,
                DevicePosition = DevicePosition.Internal,
            };

            ListSbc.Add(locationCpu1);
            ListCameras.Add(locationCam1);

            ListComponents.AddRange(ListSbc);
            ListComponents.AddRange(ListCameras);

            // The IO board is registered as an accessory rather than a component, with 2 lanes on
            // the LPR_1 CPU slot and resource type None. It therefore appears in
            // GetAccessoryConnectivity but not in GetSystemStatus.
            ListAccessories.Add(new AccessoryConnectivity(
                locationIo1,
                2,
                BladeSlot.LPR_1,
                HalResourceType.None));

            SetAccessoryConnectivityList();
        }

        private void Log(SeverityLevels level, string message)
        {
            // Does nothing while m_logger is null. Entries are tagged with the fixed source "Hal
            // Client Emulated".
            m_logger?.InsertLog(new LogEntry(level, "Hal Client Emulated", message));
        }

        private void SetAccessoryConnectivityList()
        {
            var listAccessoriesConectivity = new List<string>();
            foreach (var accessory in ListAccessories)
            {
                // The record layout is rack|slot|resourceType|lanes|cpuSlot, and the component and
                // device position are left out. The seeded accessory gives Master|IO|None|2|LPR_1.
                listAccessoriesConectivity.Add(
                    $"{accessory.ComponentLocation.BladeRack}|{accessory.ComponentLocation.BladeSlot}|{accessory.ResourceType}" +
                    $"|{accessory.NumberOfLanes}|{accessory.CpuSlot}");
            }

            m_accessoriesConnectivity = listAccessoriesConectivity.ToArray();
        }
    }

    /// <summary>
    /// A value type with public mutable fields. ListAccessories holds copies, so changing a struct
    /// after adding it leaves the stored record unchanged.
    /// </summary>
    public struct AccessoryConnectivity
    {
        public AccessoryConnectivity(ComponentLocation location, int numberOfLanes, BladeSlot cpuSlot, HalResourceType resourceType)
        {
            ComponentLocation = location;
            NumberOfLanes = numberOfLanes;
            CpuSlot = cpuSlot;
            ResourceType = resourceType;
        }

        public ComponentLocation ComponentLocation;
        public int NumberOfLanes;
        public BladeSlot CpuSlot;
        public HalResourceType ResourceType;
    }   
}
