/*
 * Runs the adapter end to end by invoking the program's entry point with command-line arguments,
 * then reading the .m file of assignment lines it writes. Each test gets a fresh temporary folder
 * for its outputs. Sample inputs come from a data folder beside the test binaries, and Copy writes
 * edited copies into the temporary folder so the samples themselves never change. The check job
 * tests cover version information, exit codes and the schema-check switch. The get job tests cover
 * bus data lines and recorded errors, and the last test builds an MStructure tree directly to pin
 * down MFile.Write's text format.
 */
using System.Reflection;
using CbdiLinAdapter;
using CbdiLinAdapter.MStructure;
using Xunit;

// The tests change the current folder and an environment variable of the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CbdiLinAdapter.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, and Dispose
    /// deletes it recursively along with everything the test wrote.
    /// </summary>
    public class JobTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("CbdiLinAdapter").FullName;

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Resolves against AppContext.BaseDirectory, so the samples must be copied into the build
        /// output's data folder.
        /// </summary>
        private static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

        private string Target(string name = "out.m") => Path.Combine(folder, name);

        /// <summary>Runs the program's entry point; returns its exit code and the lines of the target file.</summary>
        private static (int ExitCode, string[] Lines) Run(params string[] args)
        {
            // The entry point of the assembly that holds ErrorObject is the program's Main. The
            // arguments array is wrapped as Main's single parameter, and the int cast requires
            // Main to return int. An exception in Main reaches the test wrapped in
            // TargetInvocationException.
            MethodInfo main = typeof(ErrorObject).Assembly.EntryPoint;
            int exitCode = (int)main.Invoke(null, new object[] { args });
            // The target is the third argument. With fewer arguments, or with an empty third
            // argument, File.Exists is false and Lines is empty, even where the program writes its
            // default file.
            string target = args.Length > 2 ? args[2] : string.Empty;
            return (exitCode, File.Exists(target) ? File.ReadAllLines(target) : Array.Empty<string>());
        }

        /// <summary>A copy of a sample with one text replaced.</summary>
        private string Copy(string sample, string oldText, string newText)
        {
            string text = File.ReadAllText(Data(sample));
            // Fails here when the sample no longer contains the text, instead of silently
            // producing an unchanged copy.
            Assert.Contains(oldText, text);
            // Every call for the same sample writes the same path, so a later copy replaces an
            // earlier one; the version copy below overwrites the broken-reference copy once that
            // copy is no longer needed.
            string copy = Path.Combine(folder, "copy_" + sample);
            File.WriteAllText(copy, text.Replace(oldText, newText));
            return copy;
        }

        /// <summary>
        /// The expected lines are compared exactly, including the blank lines that close each
        /// paragraph. Single quotes inside a quoted text are doubled, as in ''CAN_1''. The clusters
        /// list names only LIN clusters, and each skipped cluster yields one warning.
        /// </summary>
        [Theory]
        [InlineData("sample.fibex.xml", "'Fibex'", "'3.1.0'", "{'LIN_A', 'LIN_B'}", "'Cluster ''CAN_1'' is a CAN cluster and no LIN cluster. The importer skips it.'")]
        [InlineData("sample.arxml", "'Autosar'", "'4.2.2'", "{'LIN_C'}", "'Cluster ''CAN_2'' is a CAN-CLUSTER and no LIN cluster. The importer skips it.'")]
        public void CheckJob_WritesFormatVersionSupportClustersAndImportWarnings(string sample, string format, string version, string clusters, string warning)
        {
            var (exitCode, lines) = Run("-check", Data(sample), Target());

            Assert.Equal(0, exitCode);
            Assert.Equal(new[]
            {
                "VersionInformation.FileFormat = " + format + ";",
                "VersionInformation.FileVersion = " + version + ";",
                "VersionInformation.FileSupport = 'SupportedFile';",
                "VersionInformation.Clusters = " + clusters + ";",
                string.Empty,
                "VersionInformation.Errors.Severity = 'Warning';",
                "VersionInformation.Errors.Description = " + warning + ";",
                string.Empty,
            }, lines);
        }

        [Fact]
        public void CheckJob_ExitCodesAndSchemaCheck()
        {
            // Points one frame reference at an ID that no element carries.
            string brokenReference = Copy("sample.fibex.xml", "<fx:FRAME-REF ID-REF=\"fr_Sensor\"/>", "<fx:FRAME-REF ID-REF=\"missing\"/>");
            string variable = "RTIMMSU_CBDI_DISABLE_SCHEMA_CHECK";

            // With the schema check the import fails, and the file is written without clusters.
            var (exitCode, lines) = Run("-c", brokenReference, Target());
            // A failed import still gives exit code 0. The file lists no clusters and records no
            // errors.
            Assert.Equal(0, exitCode);
            Assert.Contains("VersionInformation.Clusters = {};", lines);
            Assert.DoesNotContain(lines, line => line.Contains("Errors"));

            // Without it the import is retried, and the frame triggering that needs the reference is left out.
            Environment.SetEnvironmentVariable(variable, "1");
            // The finally block removes the variable again even if the run throws, because the
            // variable is process-wide and later tests expect the schema check to be on.
            try
            {
                (exitCode, lines) = Run("-c", brokenReference, Target());
            }
            finally
            {
                Environment.SetEnvironmentVariable(variable, null);
            }
            Assert.Equal(0, exitCode);
            Assert.Contains("VersionInformation.Clusters = {'LIN_A', 'LIN_B'};", lines);
            // With the check off, the unresolved reference becomes a recorded error, indexed as
            // Errors(1).
            Assert.Contains("VersionInformation.Errors(1).Description = 'The reference ''missing'' does not resolve. The element that needs it is left out.';", lines);

            // An empty target is InitializeVersionInformation.m in the current folder.
            string currentDirectory = Environment.CurrentDirectory;
            // The current folder is process-wide as well, so it is restored in finally. Only the
            // exit code is checked, because Run reads no lines for an empty target.
            Environment.CurrentDirectory = folder;
            try
            {
                Assert.Equal(0, Run("-c", Data("sample.arxml"), string.Empty).ExitCode);
            }
            finally
            {
                Environment.CurrentDirectory = currentDirectory;
            }
            Assert.True(File.Exists(Path.Combine(folder, "InitializeVersionInformation.m")));

            File.WriteAllText(Target("plain.txt"), "no XML");
            // Each run below differs from a passing one in a single point: an upper-case
            // extension, an upper-case option, no target, an unsupported format version, or a
            // source that is not XML. All of these give 1, while a source that does not exist
            // gives 2.
            Assert.Equal(1, Run("-c", Data("sample.fibex.xml"), Target("out.M")).ExitCode);
            Assert.Equal(1, Run("-C", Data("sample.fibex.xml"), Target("fail.m")).ExitCode);
            Assert.Equal(1, Run("-c", Data("sample.fibex.xml")).ExitCode);
            Assert.Equal(1, Run("-c", Copy("sample.fibex.xml", "VERSION=\"3.1.0\"", "VERSION=\"2.0\""), Target("fail.m")).ExitCode);
            Assert.Equal(1, Run("-c", Target("plain.txt"), Target("fail.m")).ExitCode);
            Assert.Equal(2, Run("-c", Target("missing.xml"), Target("fail.m")).ExitCode);
            // Confirms that none of the failing runs created the target file.
            Assert.False(File.Exists(Target("fail.m")));
        }

        /// <summary>
        /// Only a subset of lines is checked, by containment. A list with one element prints
        /// without an index, as Message(2).Signal shows, and doubles always print with fifteen
        /// decimals.
        /// </summary>
        [Theory]
        [InlineData("sample.fibex.xml", new[]
        {
            "BusData.Channel.Speed = 19200;",
            "BusData.Channel.Node(2).Type = 'Slave';",
            "BusData.Channel.Node(2).ConfigurableFrame(2).Id = 17;",
            "BusData.Channel.Message(1).Sender = 'Master';",
            "BusData.Channel.Message(1).Receivers = {'Door'};",
            "BusData.Channel.Message(1).Signal(1).Factor = 0.003906250000000;",
            "BusData.Channel.Message(1).Signal(1).Offset = -0.039062500000000;",
            "BusData.Channel.Message(1).Signal(2).Max = 3.000000000000000;",
            "BusData.Channel.Message(2).Signal.SignInformation = 'Signed';",
            "BusData.Channel.EventtriggeredFrame.Messages = {'SensorData'};",
            "BusData.Channel.Schedule.ScheduleEntry(1).Message = 'MotorCmd';",
            "BusData.Channel.Schedule.ScheduleEntry(1).Delay = 0.020000000000000;",
            "BusData.Channel.EncodingType.ValueNamePair(3).Value = 2;",
            "BusData.Channel.EncodingType.ValueNamePair(3).Name = 'Error';",
        })]
        [InlineData("sample.arxml", new[]
        {
            "BusData.Channel.ProtocolVersion = '2.2';",
            "BusData.Channel.Node(1).Type = 'Master';",
            "BusData.Channel.Node(2).ConfigurableFrame(1).Id = 32;",
            "BusData.Channel.Message(1).Sender = 'Body';",
            "BusData.Channel.Message(1).Receivers = {'Lamp'};",
            "BusData.Channel.Message(1).Signal(1).DefaultValue = 10;",
            "BusData.Channel.Message(1).Signal(2).StartBit = 8;",
            "BusData.Channel.Message(2).Signal.SignInformation = 'Signed';",
            "BusData.Channel.Message(2).Signal.Factor = 0.100000000000000;",
            "BusData.Channel.Message(2).Signal.Offset = 0.500000000000000;",
            "BusData.Channel.EventtriggeredFrame.Id = 59;",
            "BusData.Channel.Schedule.ScheduleEntry(2).Delay = 0.010000000000000;",
            "BusData.Channel.EncodingType.ValueNamePair(2).Name = 'Auto';",
        })]
        public void GetJob_WritesTheBusDataOfTheFirstLinCluster(string sample, string[] expectedLines)
        {
            var (exitCode, lines) = Run("-get", Data(sample), Target());

            Assert.Equal(0, exitCode);
            // The first line echoes the source path exactly as it was passed.
            Assert.Equal("BusData.SourceFile = '" + Data(sample) + "';", lines[0]);
            Assert.All(expectedLines, line => Assert.Contains(line, lines));
            Assert.DoesNotContain(lines, line => line.Contains("Errors"));
        }

        [Fact]
        public void GetJob_ChecksRecordErrorsAndTheClusterIndexChoosesTheCluster()
        {
            // The fourth argument picks the cluster: 2 gives LIN_B, the second of the two LIN
            // clusters the check job lists for this sample.
            var (exitCode, lines) = Run("-g", Data("sample.fibex.xml"), Target(), "2");

            // LIN_B breaks the checks: the file is written, and an Error makes the exit code 1.
            Assert.Equal(1, exitCode);
            (string Severity, string Text)[] expectedErrors =
            {
                ("Warning", "ProtocolVersion"), ("Warning", "''Status'' is not unique"), ("Warning", "Default value of signal ''Level''"),
                ("Warning", "basetype of the signal ''Level''"), ("Warning", "''Status'' is not unique"), ("Warning", "''Status_33'' does not contain a Sender"),
                ("Error", "''Wakeup'' is a sporadic frame"), ("Error", "''Status_33'' has no tablePosition"), ("Warning", "''Status_32'' has no delayTime"),
            };
            // Chunk(2) pairs each Severity line with the Description line after it, so this relies
            // on every error writing exactly those two lines in that order. The expected list is
            // also order-sensitive.
            string[][] errors = lines.Where(line => line.StartsWith("BusData.Errors")).Chunk(2).ToArray();
            Assert.Equal(expectedErrors.Length, errors.Length);
            for (int i = 0; i < errors.Length; i++)
            {
                Assert.EndsWith("Severity = '" + expectedErrors[i].Severity + "';", errors[i][0]);
                Assert.Contains(expectedErrors[i].Text, errors[i][1]);
            }
            // The written values show the fallbacks after a warning: an empty protocol version, a
            // default value of 0, UnknownNode for a missing sender, and a delay of 0.
            foreach (string line in new[]
            {
                "BusData.Channel.ProtocolVersion = '';",
                "BusData.Channel.Message(1).Name = 'Status_32';",
                "BusData.Channel.Message(1).Signal.SignInformation = 'Signed';",
                "BusData.Channel.Message(1).Signal.DefaultValue = 0;",
                "BusData.Channel.Message(2).Name = 'Status_33';",
                "BusData.Channel.Message(2).Sender = 'UnknownNode';",
                "BusData.Channel.Schedule.ScheduleEntry.Message = 'Status_32';",
                "BusData.Channel.Schedule.ScheduleEntry.Delay = 0.000000000000000;",
            })
            {
                Assert.Contains(line, lines);
            }
            // Only two messages are written for LIN_B.
            Assert.DoesNotContain(lines, line => line.StartsWith("BusData.Channel.Message(3)"));

            // An index past the last LIN cluster gives exit code 1 and writes no file.
            Assert.Equal(1, Run("-g", Data("sample.fibex.xml"), Target("none.m"), "3").ExitCode);
            Assert.False(File.Exists(Target("none.m")));
            (exitCode, lines) = Run("-g", Data("sample.fibex.xml"), Target(), "abc");
            Assert.Equal(0, exitCode);
            Assert.Contains("BusData.Channel.Cluster = 'LIN_A';", lines);
        }

        [Fact]
        public void MStructure_PrintsIndicesParagraphsEmptyNumbersTextAndDecimals()
        {
            Structure root = new("R");
            // An IntAttribute without a value prints as [].
            root.AddElement(new IntAttribute("Empty"));
            root.AddElement(new DoubleAttribute("Factor", 0.00390625));
            // The text holds a real line break, which the file writes as the escape \n inside
            // sprintf(...).
            root.AddElement(new CommandAttribute("Text", "'a\nb'"));
            CellArrayAttribute names = new("Names");
            names.AddValue("A");
            names.AddValue("B");
            root.AddElement(names);
            Structure single = new("Single");
            single.AddElement(new IntAttribute("X", -1));
            // A list element added once prints without an index, as R.Single.
            root.AddListElement(single);
            // Added twice, the elements print as Item(1) and Item(2).
            for (int i = 1; i <= 2; i++)
            {
                Structure item = new("Item");
                item.AddElement(new IntAttribute("X", i));
                root.AddListElement(item);
            }

            MFile.Write(root, new FileInfo(Target()));

            // The structure's attributes come first, one line each, followed by a blank line; each
            // sub-structure then forms its own paragraph closed by a blank line. NewLine is
            // normalised so the comparison holds on any platform.
            Assert.Equal(
                "R.Empty = [];\nR.Factor = 0.003906250000000;\nR.Text = sprintf('a\\nb');\nR.Names = {'A', 'B'};\n\nR.Single.X = -1;\n\n" +
                "R.Item(1).X = 1;\n\nR.Item(2).X = 2;\n\n",
                File.ReadAllText(Target()).Replace(Environment.NewLine, "\n"));
            string first = File.ReadAllText(Target());
            // A second write to the same file gives identical text, so Write replaces the file's
            // contents rather than appending to them.
            MFile.Write(root, new FileInfo(Target()));
            Assert.Equal(first, File.ReadAllText(Target()));
        }
    }
}
