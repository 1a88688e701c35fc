/*
 * Command-line tool that reads a bus description file and writes an M file. The check action
 * writes file version and support information, and the get action writes the imported bus data.
 * Main builds a Program, whose constructor points the default output folder at the working
 * directory. CallAdapter then validates the action, the source file and the .m destination, and
 * runs one of the two import paths. On the check path, importer messages pass through
 * busDataImporter_ImportMessage into the shared errorList, which is written out with the version
 * data. Exit code 0 means success, 1 usually means bad parameters or a failed import, and 2 means
 * a missing or unreadable file.
 */
using dSPACE.Common.BusData.Importer;
using dSPACE.Common.BusData.Model.Interfaces;
using dSPACE.Common.MessageResourceHandler;
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using dSPACE.Common.BusData.Importer.Interfaces;

namespace CbdiLinAdapter
{
    class Program
    {
        /// <summary>
        /// Set from the adapter on both paths; the check path reads format, version and support
        /// info only when this is non-null.
        /// </summary>
        private IBusDataFileInformation busDataFileInformation;
        /// <summary>
        /// Used, combined with destinationFolder, whenever the destination argument is an empty
        /// string.
        /// </summary>
        private const string defaultDestinationFileName = "InitializeVersionInformation.m";
        /// <summary>
        /// Filled by busDataImporter_ImportMessage during the check import and handed to the
        /// version file writer, so it must be populated before WriteVersionInformationToFile runs.
        /// </summary>
        readonly List<ErrorObject> errorList = new List<ErrorObject>();
        /// <summary>
        /// Static, but the constructor resets it to the working directory each time a Program is
        /// created.
        /// </summary>
        private static string destinationFolder = string.Empty;
        private static string sourceFolder = string.Empty;

        static int Main(string[] args)
        {
            // Always replaced, either by CallAdapter's result or by 1 when it throws.
            int returnValue = 2;

            try
            {                
                returnValue = new Program().CallAdapter(args);

            }
            catch (Exception e)
            {
                // Anything not handled inside CallAdapter ends up here, including a failure of the
                // validation-free retry import, and the process exits with 1.
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                returnValue = 1;
            }

            // Printed on every run, success included, so callers reading console output always see
            // the final code.
            Console.WriteLine("Error code: " + returnValue.ToString());

            return returnValue;
        }

        public Program()
        {
            destinationFolder = Environment.CurrentDirectory;
            sourceFolder = Environment.CurrentDirectory;
        }

        private int CallAdapter(string[] args)
        {
            int exitCode = 0;

            // Evaluate arguments
            int numberParams = args.Length;

            // Only three or four arguments are accepted; any other count prints usage and returns
            // 1.
            if (numberParams >= 3
                && numberParams <= 4)
            {
                EBusFileFormat busFileFormat = EBusFileFormat.Unknown;
                string busFileVersion = string.Empty;
                EFileSupportInfo fileSupported = EFileSupportInfo.UnsupportedFile;
                string action = args[0].ToString();
                string sourceFile = args[1].ToString();
                string destinationFile = args[2].ToString();
                // The index is 1-based, matching the usage text.
                int clusterIndex = 1; // Import the first cluster by default.
                EProtocol protocol = EProtocol.Flexray; // Not used anymore. But it's needed to import the bus data.

                // An empty fourth argument keeps the default of 1 rather than failing conversion.
                if (args.Length > 3 &&
                        args[3] != string.Empty)
                {
                    try
                    {
                        // Non-numeric or out-of-range text throws before assignment and is
                        // swallowed, so the index stays 1; for example "abc" or "99999999999" both
                        // leave 1.
                        clusterIndex = Convert.ToInt32(args[3].ToString());

                        // Clamps zero and negatives up to 1, so "-3" becomes 1 while "2" stays 2.
                        clusterIndex = Math.Max(clusterIndex, 1);
                    }
                    catch
                    {
                    }
                }

                #region Check file
                // Actions are matched exactly and case-sensitively; "-Check" falls through to
                // usage with exit 1.
                if (action.Equals("-check")
                    || action.Equals("-c")
                    || action.Equals("-get")
                    || action.Equals("-g"))
                {
                    // An empty source path is treated as a parameter error (1), while a path to a
                    // missing file gives 2 below.
                    if (!String.IsNullOrEmpty(sourceFile))
                    {
                        //Check if the source file exists
                        if (new FileInfo(sourceFile).Exists)
                        {
                            if (!String.IsNullOrEmpty(action))
                            {
                                if (action.Equals("-check")
                                    || action.Equals("-c"))
                                {
                                    Console.WriteLine("Checking file: " + sourceFile);

                                    try
                                    {
                                        if (String.IsNullOrEmpty(destinationFile))
                                        {
                                            // An empty third argument gives, for example,
                                            // "<working dir>\InitializeVersionInformation.m".
                                            destinationFile = Path.Combine(destinationFolder, defaultDestinationFileName);
                                        }

                                        // The suffix test is case-sensitive, so "out.M" is
                                        // rejected with usage and exit 1.
                                        if (destinationFile.EndsWith(".m"))
                                        {
                                            BusDataAdapter oBusDataAdapter = new();

                                            this.busDataFileInformation = oBusDataAdapter.GetBusDataFileInformation(sourceFile);

                                            // When no file information is returned, format stays
                                            // Unknown and support stays UnsupportedFile, which
                                            // sends the code below into the exit-1 branch.
                                            if (this.busDataFileInformation != null)
                                            {
                                                busFileFormat = oBusDataAdapter.GetBusFileFormat();
                                                busFileVersion = oBusDataAdapter.GetBusFileVersion();
                                                fileSupported = oBusDataAdapter.GetFileSupportInfo();
                                            }

                                            IModel model = BusDataImporterFactory.CreateEmptyDataModel();

                                            // The importer fills the empty model created just
                                            // above, and the clusters are read back from that
                                            // model afterwards.
                                            IBusDataImporter busDataImporter = BusDataImporterFactory.CreateBusDataImporter(
                                                model, EProtocol.Flexray /* protocol is not used anymore. But it's needed to import the bus data. */ );

                                            ICollection<ICluster> clusterList = null;

                                            try
                                            {
                                                // Subscribing before the import is what lets
                                                // warnings and errors raised during it reach
                                                // errorList.
                                                busDataImporter.ImportMessage += new MessageEventHandler(busDataImporter_ImportMessage);

                                                busDataImporter.ImportClustersAndRelatedChannels(sourceFile);

                                                clusterList = model.GetClusters();
                                            }
                                            catch (ImportFailedException importException)
                                            {
                                                // clusterList stays null here unless the retry below
                                                // succeeds, and null is what is passed to the file
                                                // writer.
                                                exitCode = 1;

                                                var messageText = this.GetFormattedMessageText(importException.MessageData);

                                                // Only message id 303 gets a retry: when the
                                                // environment variable is exactly "1", the import is
                                                // repeated with validation turned off. For 303
                                                // without that variable the message is not printed
                                                // and the exit code stays 1.
                                                if (importException.MessageData.MessageId == 303)
                                                {
                                                    string? envVariable = Environment.GetEnvironmentVariable("RTIMMSU_CBDI_DISABLE_SCHEMA_CHECK");
                                                    if (!string.IsNullOrEmpty(envVariable) && envVariable == "1")
                                                    {
                                                        busDataImporter.Configuration.IsValidationEnabled = false;
                                                        // This retry runs inside the catch block, so an
                                                        // exception from it is not caught by the handlers of
                                                        // this try.
                                                        busDataImporter.ImportClustersAndRelatedChannels(sourceFile);
                                                        clusterList = model.GetClusters();
                                                        exitCode = 0;
                                                    }
                                                }
                                                else
                                                {
                                                    Console.WriteLine(messageText);
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                Console.WriteLine(e.Message);

                                                exitCode = 1;
                                            }

                                            // The exit code is decided only by the support info,
                                            // so it replaces whatever the import set. A supported
                                            // file gives 0 and a written file even if the cluster
                                            // import failed.
                                            if (fileSupported != EFileSupportInfo.UnsupportedFile)
                                            {
                                                FileInformationGenerator oFileInformationGenerator = new();

                                                // Only write version to file
                                                oFileInformationGenerator.WriteVersionInformationToFile(destinationFile, busFileFormat, busFileVersion, fileSupported, clusterList, this.errorList);

                                                exitCode = 0;
                                            }
                                            else
                                            {
                                                exitCode = 1;

                                                this.WriteParameterMessageToConsole();
                                            }
                                        }
                                        else
                                        {
                                            exitCode = 1;

                                            this.WriteParameterMessageToConsole();
                                        }
                                    }
                                    catch (FileNotFoundException e)
                                    {
                                        // Only a missing file is mapped to 2 here; other
                                        // exceptions propagate to Main and become 1.
                                        Console.WriteLine(e.Message);
                                        Console.WriteLine(e.StackTrace);

                                        exitCode = 2;
                                    }
                                }
                                #endregion Check file
                                #region Get Fibex information
                                else if (action.Equals("-get")
                                    || action.Equals("-g"))
                                {
                                    Console.WriteLine("Getting bus data M struct for file: " + sourceFile);

                                    try
                                    {
                                        destinationFile = args[2].ToString();

                                        if (String.IsNullOrEmpty(destinationFile))
                                        {
                                            destinationFile = Path.Combine(destinationFolder, defaultDestinationFileName);
                                        }

                                        if (destinationFile.EndsWith(".m"))
                                        {
                                            try
                                            {
                                                // Import and M file generation are timed separately
                                                // with wall-clock DateTime values.
                                                DateTime start = DateTime.Now;

                                                BusDataAdapter oBusDataAdapter = new();

                                                this.busDataFileInformation = oBusDataAdapter.GetBusDataFileInformation(sourceFile);

                                                // Unlike the check path, the format is read without
                                                // testing the file information for null.
                                                busFileFormat = oBusDataAdapter.GetBusFileFormat();

                                                // Only FIBEX and AUTOSAR inputs are imported; any
                                                // other detected format prints usage and returns 1.
                                                if (
                                                    (busFileFormat == EBusFileFormat.Fibex ||
                                                        busFileFormat == EBusFileFormat.Autosar)
                                                    )
                                                {
                                                    if (protocol == EProtocol.Flexray)
                                                    {
                                                        // The clamped 1-based cluster index selects which
                                                        // cluster the adapter imports.
                                                        IModel model = oBusDataAdapter.InitializeImport(sourceFile, clusterIndex);

                                                        TimeSpan span = DateTime.Now - start;

                                                        // Prints whole seconds and zero-padded milliseconds,
                                                        // so a span of 2.045 s appears as "2,045".
                                                        Console.WriteLine("The import of the file took {0},{1:D3} seconds.", (int)span.TotalSeconds, span.Milliseconds);

                                                        // A null model produces no output file and exit 1.
                                                        if (model != null)
                                                        {
                                                            if (model.GetClusters().Count > 0)
                                                            {
                                                                start = DateTime.Now;
                                                                MMDataGenerator oMFileGenerator = new(model, sourceFile);

                                                                // Channel meta info must be attached before
                                                                // CreateMFile so that it is included in the written
                                                                // file.
                                                                if (oBusDataAdapter.ChannelMetaInfo != null)
                                                                {
                                                                    oMFileGenerator.ChannelMetaInfoList.Add(oBusDataAdapter.ChannelMetaInfo);
                                                                }

                                                                oMFileGenerator.CreateMFile(new FileInfo(destinationFile));

                                                                span = DateTime.Now - start;

                                                                Console.WriteLine("The generation of the M file took {0},{1:D3} Seconds.", (int)span.TotalSeconds, span.Milliseconds);

                                                                // The M file has already been written at this point;
                                                                // an invalid configuration only changes the exit
                                                                // code to 1.
                                                                if (oMFileGenerator.ConfigurationIsInvalid)
                                                                {
                                                                    exitCode = 1;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // With no clusters the result is always 1, but an M
                                                                // file is still written when channel meta info
                                                                // exists.
                                                                exitCode = 1;

                                                                MMDataGenerator oMFileGenerator = new(model, sourceFile);

                                                                if (oBusDataAdapter.ChannelMetaInfo != null)
                                                                {
                                                                    oMFileGenerator.ChannelMetaInfoList.Add(oBusDataAdapter.ChannelMetaInfo);


                                                                    oMFileGenerator.CreateMFile(new FileInfo(destinationFile));
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            exitCode = 1;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        exitCode = 1;

                                                        this.WriteParameterMessageToConsole();
                                                    }
                                                }
                                                else
                                                {
                                                    exitCode = 1;

                                                    this.WriteParameterMessageToConsole();
                                                }
                                            }
                                            catch (ArgumentNullException)
                                            {
                                                // ArgumentNullException derives from
                                                // ArgumentException, so its catch must come first;
                                                // both report a parameter error with exit 1.
                                                exitCode = 1;

                                                this.WriteParameterMessageToConsole();
                                            }
                                            catch (ArgumentException)
                                            {
                                                exitCode = 1;

                                                this.WriteParameterMessageToConsole();
                                            }
                                        }
                                        else
                                        {
                                            exitCode = 1;

                                            this.WriteParameterMessageToConsole();
                                        }
                                    }
                                    catch (FileNotFoundException e)
                                    {
                                        // FileNotFoundException derives from IOException and is
                                        // caught first; both print the full exception text and
                                        // return 2.
                                        Console.WriteLine(e.ToString());

                                        exitCode = 2;
                                    }
                                    catch (IOException e)
                                    {
                                        Console.WriteLine(e.ToString());

                                        exitCode = 2;
                                    }
                                }
                                #endregion Get Fibex information
                                else
                                {
                                    exitCode = 1;

                                    this.WriteParameterMessageToConsole();
                                }
                            }
                            else
                            {
                                exitCode = 1;

                                this.WriteParameterMessageToConsole();
                            }
                        }
                        else
                        {
                            exitCode = 2;

                            // The resource string is formatted with the source path, and the code
                            // is 2 instead of the usual parameter error 1.
                            Console.WriteLine(string.Format(Properties.Resource.Application_SourceFile_NotExist, sourceFile));
                        }
                    }
                    else
                    {
                        exitCode = 1;

                        this.WriteParameterMessageToConsole();
                    }
                }
                else
                {
                    // Reached for any action string other than the four accepted spellings.
                    exitCode = 1;

                    this.WriteParameterMessageToConsole();
                }
            }
            else
            {
                // Reached when the argument count is below 3 or above 4.
                exitCode = 1;

                this.WriteParameterMessageToConsole();
            }

            return exitCode;
        }

        /// <summary>
        /// Collects only warnings and errors from the importer into errorList, each with its
        /// formatted text; other severities are dropped.
        /// </summary>
        private void busDataImporter_ImportMessage(object sender, MessageEventArguments messageEventArguments)
        {
            if (messageEventArguments.MessageSeverity == EMessageSeverity.Error ||
                messageEventArguments.MessageSeverity == EMessageSeverity.Warning)
            {
                ErrorObject error = new();
                // The text is built with the same formatting used for import exceptions, including
                // the doubled single quotes.
                error.Description = GetFormattedMessageText(messageEventArguments);

                switch (messageEventArguments.MessageSeverity)
                {
                    case EMessageSeverity.Warning:

                        error.ErrorSeverity = ErrorSeverity.Warning;
                        
                        break;

                    case EMessageSeverity.Error:

                        error.ErrorSeverity = ErrorSeverity.Error;
                        
                        break;

                    default:
                        break;
                }

                this.errorList.Add(error);
            }
        }

        /// <summary>
        /// Builds readable text for a message by loading every .msgres file beside the calling
        /// assembly. It looks up the en-US text for the module, submodule and message id, then
        /// substitutes the %N placeholders. The resource files are reloaded on every call.
        /// </summary>
        private string GetFormattedMessageText(MessageEventArguments messageEventArguments)
        {
            string messageText = string.Empty;

            ITextResourceContainer textResourceContainer = TextResourceContainerFactory.Create();

            // Searches only the top level of the assembly's directory; subfolders are not scanned.
            string[] messageResourceFiles = Directory.GetFiles(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location), "*.msgres", SearchOption.TopDirectoryOnly);

            foreach (string messageResourceFile in messageResourceFiles)
            {
                textResourceContainer.AddResource(new FileInfo(messageResourceFile));
            }

            #region Replace '%'-Signes with the matching parameter strings
            try
            {
                // Text is always looked up in en-US, whatever the current culture.
                string rawMessageText = textResourceContainer.GetMessageText(messageEventArguments.MainModuleNumber, messageEventArguments.SubModuleNumber,
                                                                             messageEventArguments.MessageId, new CultureInfo("en-US"));

                // Matches a percent sign followed by a number that does not start with 0,
                // greedily. "%12" is therefore parameter 12, not parameter 1 followed by "2", and
                // "%0" is left untouched.
                Regex regex = new Regex("%[1-9][0-9]*", RegexOptions.Compiled);

                messageText = regex.Replace(rawMessageText,
                                            new MatchEvaluator(match =>
                                            {
                                                string replacedString = null;

                                                // Strips the percent sign and parses the rest; for
                                                // "%2" with parameters ["a", "b"] the index is 2 and
                                                // the replacement is "b".
                                                int parameterIndex = int.Parse(match.Value.Remove(0, 1));
                                                if (parameterIndex > 0)
                                                {
                                                    if (messageEventArguments.MessageParameters != null &&
                                                        messageEventArguments.MessageParameters.Length >= parameterIndex)
                                                    {
                                                        replacedString = messageEventArguments.MessageParameters[(parameterIndex - 1)];
                                                    }
                                                    else
                                                    {
                                                        // A placeholder beyond the supplied parameters, or a
                                                        // null parameter array, aborts the whole
                                                        // substitution and ends in the fixed text below.
                                                        throw new ArgumentException();
                                                    }
                                                }

                                                return replacedString;
                                            }
                                            ));

                // Each single quote is doubled, as single-quoted M string literals require, so
                // "it's" becomes "it''s".
                messageText = messageText.Replace("'", "''");
            }
            catch (ArgumentException)
            {
                // Replaces the whole message rather than returning a partly substituted one.
                messageText = "There are not enough parameter items available for message text replacement.";
            }
            catch (Exception)
            {
                // Do not stop
            }
            #endregion Replace '%'-Signes with the matching parameter strings

            // Empty when any exception other than ArgumentException occurred, for example when the
            // text lookup fails.
            return messageText;
        }

        /// <summary>
        /// Shared usage output for every parameter error path; it writes to the console only and
        /// does not set the exit code.
        /// </summary>
        private void WriteParameterMessageToConsole()
        {
            Console.WriteLine("Please supply the following parameters:");
            Console.WriteLine(" 1. Action: -check or -c to check the file type and version or -get or -g to get the resulting M struct");
            Console.WriteLine(" 2. Source file: The AUTOSAR or FIBEX XML file you want to check");
            Console.WriteLine(" 3. Target File: The resulting M file");
            Console.WriteLine(" 4. Cluster Index: The cluster index you want to import. Beginning from 1");
        }
    }
}
