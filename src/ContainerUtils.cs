/*
 * Reports whether the process runs in a Windows container by checking for a ContainerType value
 * under the registry Control key, and caches the answer in a static field.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Obrotro.Xaxd.Utils.Windows
{
    public static class ContainerUtils
    {
        private static bool? _isRunningInContainer;

        public static bool IsRunningInContainer()
        {
            // The answer is cached after the first call, including false, so later registry
            // changes are never seen.
            if (_isRunningInContainer.HasValue)
            {
                return _isRunningInContainer.Value;
            }

            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    using (RegistryKey? systemKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control"))
                    {
                        if (systemKey?.GetValue("ContainerType", null) != null)
                        {
                            _isRunningInContainer = true;
                            return _isRunningInContainer.Value;
                        }
                    }
                }
            }
            catch { }

            // Reached off Windows, when the key or value is missing, or on any registry error;
            // each of these counts as not in a container.
            _isRunningInContainer = false;
            return _isRunningInContainer.Value;
        }
    }
}
