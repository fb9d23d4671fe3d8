// Stand-in for the maker's audAssetBuilderCommon.PlatformSpecific, which can't be had here: byte
// order of the target platform. PS3, XENON and XBOX360 are big-endian, every other tag
// little-endian like this machine.
namespace audAssetBuilderCommon
{
    public static class PlatformSpecific
    {
        private static bool IsBigEndian (string platform)
        {
            return platform == "PS3" || platform == "XENON" || platform == "XBOX360";
        }

        public static uint FixEndian (uint value, string platform)
        {
            return IsBigEndian (platform) ? FlipEndian (value) : value;
        }

        public static ushort FixEndian (ushort value, string platform)
        {
            return IsBigEndian (platform) ? (ushort) ((value >> 8) | (value << 8)) : value;
        }

        public static short FixEndian (short value, string platform)
        {
            return (short) FixEndian ((ushort) value, platform);
        }

        public static uint FlipEndian (uint value)
        {
            return (value >> 24) | ((value >> 8) & 0xFF00) | ((value << 8) & 0xFF0000) | (value << 24);
        }
    }
}
