/*
 * Produces a lowercase machine identifier on Windows and keeps it in a static field for later
 * calls. Inside a container the value is a fresh random GUID. Otherwise it is the UUID read
 * through WMI from Win32_ComputerSystemProduct. A failed WMI read leaves the field unset, so the
 * next call tries again.
 */
namespace Obrotro.Xaxd.Utils.Windows
{
    using System;
    using System.Management;
    using System.Runtime.InteropServices;

    public static class MachineId
    {
        private static string _machineId;

        public static string GetMachineId()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new NotSupportedException("The OS platform needs to be Windows");
            }

            // A null or empty field means either nothing was stored yet or the WMI read failed,
            // and both cases fall through to compute the value again.
            if (!string.IsNullOrEmpty(_machineId))
            {
                return _machineId;
            }

            if (ContainerUtils.IsRunningInContainer())
            {
                // The GUID is made once per process, so in a container the ID stays the same only
                // for the process lifetime.
                _machineId = Guid.NewGuid().ToString().ToLowerInvariant();
                return _machineId;
            }

            // Connect to the WMI namespace
            try
            {
                ManagementScope managementScope = new ManagementScope(@"\\localhost\root\CIMV2", null);
                managementScope.Connect();

                // WMI class Win32_ComputerSystemProduct provides access to BIOS information. In our context,
                // we are interested in the UUID, which is the machine ID.
                ObjectQuery objectQuery = new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
                using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(managementScope, objectQuery))
                {
                    // If the query returns several rows, the last one's UUID is the one kept.
                    foreach (ManagementObject managementObject in managementObjectSearcher.Get())
                    {
                        _machineId = ((string)managementObject["UUID"]).ToLowerInvariant();
                    }
                }
            }
            catch
            {
                // exceptions include ManagementException and COMException
            }

            // This is null when the query threw or returned no rows.
            return _machineId;
        }
    }
}
