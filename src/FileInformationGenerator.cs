/*
 * Builds a VersionInformation structure from the bus file's format, version, support status,
 * cluster short names and an error list, and writes it to the destination file with MFile.
 * AddErrors is shared with MMDataGenerator, so both outputs end with the same kind of Errors list.
 */
using CbdiLinAdapter.MStructure;
using dSPACE.Common.BusData.Importer.Interfaces;
using dSPACE.Common.BusData.Model.Interfaces;
using System.Collections.Generic;
using System.IO;

namespace CbdiLinAdapter
{
    /// <summary>
    /// Writes the check file: the structure VersionInformation.
    /// </summary>
    internal class FileInformationGenerator
    {
        public void WriteVersionInformationToFile(string destinationFile, EBusFileFormat busFileFormat, string busFileVersion,
            EFileSupportInfo fileSupported, ICollection<ICluster> clusterList, List<ErrorObject> errorList)
        {
            Structure root = new("VersionInformation");
            root.AddElement(MFile.Text("FileFormat", busFileFormat.ToString()));
            root.AddElement(MFile.Text("FileVersion", busFileVersion));
            root.AddElement(MFile.Text("FileSupport", fileSupported.ToString()));

            CellArrayAttribute clusters = new("Clusters");
            // A null cluster list gives an empty Clusters cell array instead of an exception.
            foreach (ICluster cluster in clusterList ?? new List<ICluster>())
            {
                clusters.AddValue(cluster.ShortName);
            }
            root.AddElement(clusters);

            AddErrors(root, errorList);
            MFile.Write(root, new FileInfo(destinationFile));
        }

        /// <summary>
        /// One Errors structure per error, in order; both M files end with them.
        /// </summary>
        internal static void AddErrors(Structure root, IEnumerable<ErrorObject> errorList)
        {
            foreach (ErrorObject error in errorList)
            {
                Structure errorStructure = new("Errors");
                errorStructure.AddElement(MFile.Text("Severity", error.ErrorSeverity.ToString()));
                // The description goes between single quotes. MMDataGenerator.AddError doubles the
                // quotes inside its descriptions before they get here.
                errorStructure.AddElement(new CommandAttribute("Description", "'" + error.Description + "'"));
                root.AddListElement(errorStructure);
            }
        }
    }
}
