// Stand-in for UnityEngine's SystemInfo, DeviceType and Rendering.GraphicsDeviceType (the engine is not
// here): the device is this machine (name, OS, processors, memory, a stable id hashed from the machine id);
// there is no graphics device, so the graphics fields describe the engine's "Null" device.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public enum DeviceType
    {
        Unknown = 0,
        Handheld = 1,
        Console = 2,
        Desktop = 3,
    }

    public static partial class SystemInfo
    {
        static string uniqueId;
        static string cpuModel;
        static int cpuMHz = -1;

        public static string deviceName
        {
            get { return Environment.MachineName; }
        }

        public static string deviceModel
        {
            get { return RuntimeInformation.OSArchitecture + " " + RuntimeInformation.OSDescription.Split(' ')[0]; }
        }

        public static DeviceType deviceType
        {
            get { return DeviceType.Desktop; }
        }

        /// <summary>SHA-1 of /etc/machine-id (or of the machine name), hex: stable for this machine.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (uniqueId == null)
                {
                    string seed = ReadText("/etc/machine-id") ?? Environment.MachineName;
                    byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(seed));
                    uniqueId = Convert.ToHexString(hash).ToLowerInvariant();
                }
                return uniqueId;
            }
        }

        public static string operatingSystem
        {
            get { return RuntimeInformation.OSDescription + (Environment.Is64BitOperatingSystem ? " 64bit" : " 32bit"); }
        }

        public static int processorCount
        {
            get { return Environment.ProcessorCount; }
        }

        /// <summary>The first "model name" of /proc/cpuinfo, else the architecture.</summary>
        public static string processorType
        {
            get
            {
                if (cpuModel == null)
                    cpuModel = CpuInfoField("model name") ?? RuntimeInformation.ProcessArchitecture.ToString();
                return cpuModel;
            }
        }

        /// <summary>MHz: /proc/cpuinfo's "cpu MHz", else cpufreq's maximum, else 0.</summary>
        public static int processorFrequency
        {
            get
            {
                if (cpuMHz < 0)
                {
                    double mhz;
                    string khz = ReadText("/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq");
                    if (double.TryParse(CpuInfoField("cpu MHz"), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out mhz))
                        cpuMHz = (int)mhz;
                    else if (double.TryParse(khz, out mhz))
                        cpuMHz = (int)(mhz / 1000);
                    else
                        cpuMHz = 0;
                }
                return cpuMHz;
            }
        }

        /// <summary>Megabytes of memory available to this process (the machine's, or its container's limit).</summary>
        public static int systemMemorySize
        {
            get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)); }
        }

        public static int graphicsDeviceID
        {
            get { return 0; }
        }

        public static string graphicsDeviceName
        {
            get { return "Null Device"; }
        }

        public static Rendering.GraphicsDeviceType graphicsDeviceType
        {
            get { return Rendering.GraphicsDeviceType.Null; }
        }

        public static string graphicsDeviceVendor
        {
            get { return "Unity"; }
        }

        public static int graphicsDeviceVendorID
        {
            get { return 0; }
        }

        public static string graphicsDeviceVersion
        {
            get { return "NULL 1.0 [1.0]"; }
        }

        public static int graphicsMemorySize
        {
            get { return 0; }
        }

        public static bool graphicsMultiThreaded
        {
            get { return false; }
        }

        public static int graphicsShaderLevel
        {
            get { return 0; }
        }

        /// <summary>Textures are blank placeholders held in memory; this is the largest side they accept.</summary>
        public static int maxTextureSize
        {
            get { return Texture2D.MaxSize; }
        }

        /// <summary>Every TextureFormat the stand-in names is accepted (raw data is checked, not kept).</summary>
        public static bool SupportsTextureFormat(TextureFormat format)
        {
            return Enum.IsDefined(typeof(TextureFormat), format);
        }

        static string ReadText(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    string s = File.ReadAllText(path).Trim();
                    if (s.Length > 0)
                        return s;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return null;
        }

        static string CpuInfoField(string key)
        {
            string text = ReadText("/proc/cpuinfo");
            if (text == null)
                return null;
            foreach (string line in text.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim() == key)
                    return line.Substring(colon + 1).Trim();
            }
            return null;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null = 4,
    }
}
