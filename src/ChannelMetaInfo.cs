namespace CbdiLinAdapter
{
    /// <summary>
    /// The chosen cluster and its channel, which the get file describes.
    /// </summary>
    internal class ChannelMetaInfo
    {
        public string ClusterName { get; set; }

        public string ChannelName { get; set; }

        public int? Speed { get; set; }

        public string ProtocolVersion { get; set; }
    }
}
