// Stand-in for the maker's audAssetBuilderProperties.WaveProperties, which can't be had here: the
// built asset fields of a wave's XML that audStreamBuilder reads, loaded and saved as
// <WaveProperties><BuiltAsset>...</BuiltAsset></WaveProperties>.
using System.IO;
using System.Xml.Serialization;

namespace audAssetBuilderProperties
{
    public class WaveProperties
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer (typeof (WaveProperties));

        // Used by XmlSerializer.
        public WaveProperties ()
        {
        }

        public WaveProperties (string path)
        {
            using (var stream = File.OpenRead (path))
            {
                BuiltAsset = ((WaveProperties) Serializer.Deserialize (stream)).BuiltAsset;
            }
        }

        public BuiltAssetProperties BuiltAsset { get; set; }

        // The stand-in has no use for the flag.
        public void Save (string path, bool flag)
        {
            using (var stream = File.Create (path))
            {
                Serializer.Serialize (stream, this);
            }
        }
    }

    public class BuiltAssetProperties
    {
        public string Name { get; set; }
        public uint NameHash { get; set; }
        public int HeadRoom { get; set; }
        public uint Size { get; set; }
        public uint NumberOfSamples { get; set; }
        public int Compression { get; set; }
        public string CompressionType { get; set; }
    }
}
