// Stand-in for the host SDK (VideoOS.Platform.Metadata): one metadata document of a stream.
namespace VideoOS.Platform.Metadata
{
    public class MetadataContent
    {
        private readonly string _xml;

        public MetadataContent(string xml)
        {
            _xml = xml;
        }

        public string GetMetadataString()
        {
            return _xml;
        }
    }
}
