/*
 * Static state shared across the program: device type, extraction path, exit-safety flag and
 * selected device.
 */
namespace BelneDor {
    static class Globals {
        public static AirohaDeviceType gDeviceType;
        public static string gExtractedPath;
        public static bool gExitSafe = true;
        public enum DeviceIndex
        {
            RAPTORX,
            RAPTORP,
            END
        }
        public static DeviceIndex gCurrentDeviceIndex;
    }
}
