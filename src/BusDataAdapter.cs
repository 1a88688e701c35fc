using dSPACE.Common.BusData.Importer;
using dSPACE.Common.BusData.Importer.Interfaces;
using dSPACE.Common.BusData.Model.Interfaces;
using System.Linq;

namespace CbdiLinAdapter
{
    /// <summary>
    /// Wraps the bus-data library: the information of a file and its import.
    /// </summary>
    internal class BusDataAdapter
    {
        private IBusDataFileInformation busDataFileInformation;

        /// <summary>
        /// The cluster and channel that the last <see cref="InitializeImport"/> chose.
        /// </summary>
        public ChannelMetaInfo ChannelMetaInfo { get; private set; }

        /// <summary>
        /// Null for a file that is no FIBEX or AUTOSAR XML.
        /// </summary>
        public IBusDataFileInformation GetBusDataFileInformation(string file)
        {
            busDataFileInformation = BusDataImporterFactory.GetBusDataFileInformation(file);
            return busDataFileInformation;
        }

        public EBusFileFormat GetBusFileFormat()
        {
            return busDataFileInformation?.FileFormat ?? EBusFileFormat.Unknown;
        }

        public string GetBusFileVersion()
        {
            return busDataFileInformation?.FileVersion ?? string.Empty;
        }

        public EFileSupportInfo GetFileSupportInfo()
        {
            return busDataFileInformation?.FileSupportInfo ?? EFileSupportInfo.UnsupportedFile;
        }

        /// <summary>
        /// Imports the file into a new model and chooses the cluster at the 1-based clusterIndex and its
        /// first channel. Returns null when the file has no such cluster.
        /// </summary>
        public IModel InitializeImport(string file, int clusterIndex)
        {
            IModel model = BusDataImporterFactory.CreateEmptyDataModel();
            BusDataImporterFactory.CreateBusDataImporter(model, EProtocol.Flexray).ImportClustersAndRelatedChannels(file);

            ICluster cluster = model.GetClusters().ElementAtOrDefault(clusterIndex - 1);
            if (cluster == null)
            {
                return null;
            }

            ChannelMetaInfo = new ChannelMetaInfo
            {
                ClusterName = cluster.ShortName,
                ChannelName = cluster.Channels.FirstOrDefault()?.ShortName,
                Speed = cluster.Speed,
                ProtocolVersion = cluster.ProtocolVersion,
            };
            return model;
        }
    }
}
