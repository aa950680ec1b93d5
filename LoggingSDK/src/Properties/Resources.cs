/*
 * Reads embedded tool binaries by name. Each property passes its own name to Read, which looks up
 * LoggingNetStandardLib.Resources.<name> and copies the whole stream into a new array, so every
 * access reads the resource again and returns a fresh copy.
 */
using System.IO;

namespace LoggingNetStandardLib.Properties
{
    /// <summary>
    /// Files embedded in the assembly under LoggingNetStandardLib.Resources.&lt;name&gt;. A
    /// resource that is not embedded reads as null.
    /// </summary>
    internal class Resources
    {
        internal static byte[] adb => Read(nameof(adb));
        internal static byte[] AdbWinApi => Read(nameof(AdbWinApi));
        internal static byte[] AdbWinUsbApi => Read(nameof(AdbWinUsbApi));
        internal static byte[] BluetoothStack => Read(nameof(BluetoothStack));
        internal static byte[] BTETLParse => Read(nameof(BTETLParse));
        internal static byte[] etl2pcapng => Read(nameof(etl2pcapng));

        private static byte[] Read(string name)
        {
            // Resource names are case-sensitive, so a property name must match the embedded name
            // exactly.
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("LoggingNetStandardLib.Resources." + name))
            {
                if (stream == null)
                {
                    return null;
                }

                using (var memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    return memoryStream.ToArray();
                }
            }
        }
    }
}
