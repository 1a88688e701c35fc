// Stand-in for the bus-data library's importer: file information, the import into a model, its
// configuration and its failure.
using System;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using dSPACE.Common.BusData.Importer.Interfaces;
using dSPACE.Common.BusData.Model.Interfaces;
using dSPACE.Common.MessageResourceHandler;

namespace dSPACE.Common.BusData.Importer.Interfaces
{
    public enum EBusFileFormat { Unknown, Fibex, Autosar }

    public enum EFileSupportInfo { UnsupportedFile, SupportedFile }

    public interface IBusDataFileInformation
    {
        EBusFileFormat FileFormat { get; }
        string FileVersion { get; }
        EFileSupportInfo FileSupportInfo { get; }
    }

    public interface IBusDataImporter
    {
        event MessageEventHandler ImportMessage;

        ImporterConfiguration Configuration { get; }

        /// <summary>
        /// Imports the LIN clusters of the file with their channels into the model. A file that can not be
        /// imported throws an <see cref="ImportFailedException"/> and leaves the model as it was.
        /// </summary>
        void ImportClustersAndRelatedChannels(string file);
    }

    public class ImporterConfiguration
    {
        /// <summary>While on, every reference of the file must resolve, else the import fails with message 303.</summary>
        public bool IsValidationEnabled { get; set; } = true;
    }
}

namespace dSPACE.Common.BusData.Importer
{
    public enum EProtocol { Flexray }

    public class ImportFailedException : Exception
    {
        public ImportFailedException(MessageEventArguments messageData)
            : base("The import failed with message " + messageData.MessageId + ": " + string.Join(", ", messageData.MessageParameters))
        {
            MessageData = messageData;
        }

        public MessageEventArguments MessageData { get; }
    }

    public static class BusDataImporterFactory
    {
        public static IModel CreateEmptyDataModel() => new Model.Model();

        /// <summary>The protocol is not used: the importer reads the LIN clusters.</summary>
        public static IBusDataImporter CreateBusDataImporter(IModel model, EProtocol protocol) => new BusDataImporter((Model.Model)model);

        /// <summary>Null for a file that is no FIBEX or AUTOSAR XML.</summary>
        public static IBusDataFileInformation GetBusDataFileInformation(string file)
        {
            XElement root;
            try
            {
                root = XDocument.Load(file).Root;
            }
            catch (XmlException)
            {
                return null;
            }

            EBusFileFormat format;
            string version;
            string supportedVersion;
            if (root.Name.LocalName == "FIBEX")
            {
                format = EBusFileFormat.Fibex;
                version = (string)root.Attribute("VERSION") ?? string.Empty;
                supportedVersion = "^[34]\\.";
            }
            else if (root.Name.LocalName == "AUTOSAR")
            {
                // The version is the one of the xsd that xsi:schemaLocation names: AUTOSAR_4-2-2.xsd is 4.2.2.
                format = EBusFileFormat.Autosar;
                string location = (string)root.Attribute(XName.Get("schemaLocation", "http://www.w3.org/2001/XMLSchema-instance"));
                version = Regex.Match(location ?? string.Empty, "AUTOSAR_([0-9-]+)\\.xsd").Groups[1].Value.Replace('-', '.');
                supportedVersion = "^4\\.";
            }
            else
            {
                return null;
            }

            EFileSupportInfo support = Regex.IsMatch(version, supportedVersion) ? EFileSupportInfo.SupportedFile : EFileSupportInfo.UnsupportedFile;
            return new BusDataFileInformation(format, version, support);
        }
    }

    internal record BusDataFileInformation(EBusFileFormat FileFormat, string FileVersion, EFileSupportInfo FileSupportInfo) : IBusDataFileInformation;

    internal class BusDataImporter : IBusDataImporter
    {
        private readonly Model.Model model;

        public BusDataImporter(Model.Model model)
        {
            this.model = model;
        }

        public event MessageEventHandler ImportMessage;

        public ImporterConfiguration Configuration { get; } = new();

        public void ImportClustersAndRelatedChannels(string file)
        {
            XElement root;
            try
            {
                root = XDocument.Load(file).Root;
            }
            catch (XmlException e)
            {
                throw new ImportFailedException(BusDataReader.Message(EMessageSeverity.Error, 301, file, e.Message));
            }

            if (root.Name.LocalName != "FIBEX" && root.Name.LocalName != "AUTOSAR")
            {
                throw new ImportFailedException(BusDataReader.Message(EMessageSeverity.Error, 302, file));
            }

            // The reader throws before anything reaches the model, so a failed import can be retried into it.
            BusDataReader reader = new(root, Configuration.IsValidationEnabled);
            model.Clusters.AddRange(reader.Clusters);
            foreach (MessageEventArguments warning in reader.Warnings)
            {
                ImportMessage?.Invoke(this, warning);
            }
        }
    }
}
