// Stand-in for the maker's rage.audProjectSettings, which can't be had here: reads
// <ProjectSettings> with an optional <FailBuildAtStage> and one
// <Platform PlatformTag="" Encoder="" StreamingPacketBytes="" EncryptionKey="" /> per platform.
using System;
using System.Linq;
using System.Xml.Linq;

namespace rage
{
    public class audProjectSettings
    {
        private readonly XElement m_settings;
        private PlatformSettings m_currentPlatform;

        public audProjectSettings (string path)
        {
            m_settings = XElement.Load (path);
            FailBuildAtStage = (string) m_settings.Element ("FailBuildAtStage");
        }

        public string FailBuildAtStage { get; private set; }

        public void SetCurrentPlatformByTag (string platformTag)
        {
            var platform = m_settings.Elements ("Platform")
                .FirstOrDefault (p => (string) p.Attribute ("PlatformTag") == platformTag);
            if (platform == null)
            {
                throw new Exception ("Unknown platform " + platformTag);
            }
            m_currentPlatform = new PlatformSettings
            {
                PlatformTag = platformTag,
                Encoder = (string) platform.Attribute ("Encoder"),
                StreamingPacketBytes = (int) platform.Attribute ("StreamingPacketBytes"),
                EncryptionKey = (string) platform.Attribute ("EncryptionKey")
            };
        }

        public PlatformSettings GetCurrentPlatform ()
        {
            return m_currentPlatform;
        }
    }

    public class PlatformSettings
    {
        public string PlatformTag { get; set; }
        public string Encoder { get; set; }
        public int StreamingPacketBytes { get; set; }
        public string EncryptionKey { get; set; }
    }
}
