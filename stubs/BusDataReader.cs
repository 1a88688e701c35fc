// Stand-in for the bus-data library's file reader: reads the FIBEX and AUTOSAR 4 subset that
// ../shared/DESIGN.md lists into the model. Elements are matched by their local name.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using dSPACE.Common.BusData.Model;
using dSPACE.Common.BusData.Model.Interfaces;
using dSPACE.Common.MessageResourceHandler;

namespace dSPACE.Common.BusData.Importer
{
    internal class BusDataReader
    {
        private readonly bool isFibex;
        // The elements that references point at: by ID in FIBEX, by SHORT-NAME path in AUTOSAR.
        private readonly Dictionary<string, XElement> targets = new();
        // The model object read from an element, so that an element shared by references is read once.
        private readonly Dictionary<XElement, object> objects = new();
        // AUTOSAR: the frame triggerings, with their channel, that refer to a frame port.
        private readonly Dictionary<XElement, List<(Channel Channel, FrameTriggering Triggering)>> portUsers = new();

        public BusDataReader(XElement root, bool isValidationEnabled)
        {
            isFibex = root.Name.LocalName == "FIBEX";
            IEnumerable<XElement> references;
            if (isFibex)
            {
                foreach (XElement element in root.Descendants().Where(e => e.Attribute("ID") != null))
                {
                    targets[(string)element.Attribute("ID")] = element;
                }
                references = root.Descendants().Where(e => e.Attribute("ID-REF") != null);
            }
            else
            {
                AddPaths(root, string.Empty);
                references = root.Descendants().Where(e => e.Name.LocalName.EndsWith("-REF") && !e.HasElements);
            }

            if (isValidationEnabled && references.FirstOrDefault(r => !targets.ContainsKey(Key(r))) is XElement broken)
            {
                throw new ImportFailedException(Message(EMessageSeverity.Error, 303, Key(broken)));
            }

            if (isFibex)
            {
                ReadFibex(root);
            }
            else
            {
                ReadAutosar(root);
            }
        }

        public List<ICluster> Clusters { get; } = new();

        public List<MessageEventArguments> Warnings { get; } = new();

        public static MessageEventArguments Message(EMessageSeverity severity, int messageId, params string[] parameters)
        {
            return new MessageEventArguments
            {
                MessageSeverity = severity,
                MainModuleNumber = 1,
                SubModuleNumber = 1,
                MessageId = messageId,
                MessageParameters = parameters,
            };
        }

        private void ReadFibex(XElement root)
        {
            foreach (XElement element in Path(root, "ELEMENTS/CLUSTERS/CLUSTER"))
            {
                string protocol = Text(element, "PROTOCOL");
                if (protocol != "LIN")
                {
                    Warnings.Add(Message(EMessageSeverity.Warning, 304, Text(element, "SHORT-NAME"), protocol + " cluster"));
                    continue;
                }
                Cluster cluster = NewCluster(element, "SPEED", "PROTOCOL-VERSION");
                foreach (XElement channelElement in References(element, "CHANNEL-REFS/CHANNEL-REF"))
                {
                    Channel channel = NewChannel(channelElement, "FRAME-TRIGGERINGS/FRAME-TRIGGERING", "IDENTIFIER/IDENTIFIER-VALUE");
                    AddScheduleTables(channel, channelElement, "SCHEDULE-TABLES/SCHEDULE-TABLE", "SCHEDULE-TABLE-ENTRIES/SCHEDULE-TABLE-ENTRY");
                    cluster.Channels.Add(channel);
                }
            }

            // An ECU is on a channel through a connector that refers to the channel.
            foreach (XElement ecuElement in Path(root, "ELEMENTS/ECUS/ECU"))
            {
                foreach (XElement connector in Path(ecuElement, "CONNECTORS/CONNECTOR"))
                {
                    if (Reference(connector, "CHANNEL-REF") is XElement channelElement && objects.GetValueOrDefault(channelElement) is Channel channel)
                    {
                        Ecu ecu = NewEcu(channel, ecuElement, Text(ecuElement, "CONTROLLERS/CONTROLLER/IS-MASTER") == "true", Path(connector, "CONFIGURABLE-FRAMES/CONFIGURABLE-FRAME"));
                        AddEcu(ecu, Triggerings(connector, "OUTPUTS/OUTPUT-PORT/FRAME-TRIGGERING-REF"), t => t.SendingEcus);
                        AddEcu(ecu, Triggerings(connector, "INPUTS/INPUT-PORT/FRAME-TRIGGERING-REF"), t => t.ReceivingEcus);
                    }
                }
            }
        }

        private void ReadAutosar(XElement root)
        {
            foreach (XElement element in root.Descendants().Where(e => e.Name.LocalName.EndsWith("-CLUSTER") && e.Parent.Name.LocalName == "ELEMENTS"))
            {
                if (element.Name.LocalName != "LIN-CLUSTER")
                {
                    Warnings.Add(Message(EMessageSeverity.Warning, 304, Text(element, "SHORT-NAME"), element.Name.LocalName));
                    continue;
                }
                XElement conditional = Path(element, "LIN-CLUSTER-VARIANTS/LIN-CLUSTER-CONDITIONAL").FirstOrDefault();
                Cluster cluster = NewCluster(element, "LIN-CLUSTER-VARIANTS/LIN-CLUSTER-CONDITIONAL/BAUDRATE", "LIN-CLUSTER-VARIANTS/LIN-CLUSTER-CONDITIONAL/PROTOCOL-VERSION");
                foreach (XElement channelElement in Path(conditional, "PHYSICAL-CHANNELS/LIN-PHYSICAL-CHANNEL"))
                {
                    Channel channel = NewChannel(channelElement, "FRAME-TRIGGERINGS/LIN-FRAME-TRIGGERING", "IDENTIFIER");
                    foreach (XElement triggeringElement in Path(channelElement, "FRAME-TRIGGERINGS/LIN-FRAME-TRIGGERING"))
                    {
                        if (objects.GetValueOrDefault(triggeringElement) is FrameTriggering triggering)
                        {
                            foreach (XElement port in References(triggeringElement, "FRAME-PORT-REFS/FRAME-PORT-REF"))
                            {
                                portUsers.TryAdd(port, new());
                                portUsers[port].Add((channel, triggering));
                            }
                        }
                    }
                    AddScheduleTables(channel, channelElement, "SCHEDULE-TABLES/LIN-SCHEDULE-TABLE", "TABLE-ENTRYS/APPLICATION-ENTRY");
                    cluster.Channels.Add(channel);
                }
            }

            // An ECU is on a channel when a frame triggering of that channel refers to one of its frame ports.
            foreach (XElement ecuElement in root.Descendants().Where(e => e.Name.LocalName == "ECU-INSTANCE"))
            {
                var uses = Path(ecuElement, "CONNECTORS/LIN-COMMUNICATION-CONNECTOR/ECU-COMM-PORT-INSTANCES/FRAME-PORT")
                    .SelectMany(port => portUsers.GetValueOrDefault(port, new()).Select(user => (port, channel: user.Channel, triggering: user.Triggering)));
                foreach (var channelUses in uses.GroupBy(use => use.channel))
                {
                    Ecu ecu = NewEcu(channelUses.Key, ecuElement, Path(ecuElement, "COMM-CONTROLLERS/LIN-MASTER").Any(),
                        Path(ecuElement, "CONNECTORS/LIN-COMMUNICATION-CONNECTOR/ORDERED-CONFIGURABLE-FRAMES/LIN-ORDERED-CONFIGURABLE-FRAME"));
                    AddEcu(ecu, channelUses.Where(use => Text(use.port, "COMMUNICATION-DIRECTION") == "OUT").Select(use => use.triggering), t => t.SendingEcus);
                    AddEcu(ecu, channelUses.Where(use => Text(use.port, "COMMUNICATION-DIRECTION") == "IN").Select(use => use.triggering), t => t.ReceivingEcus);
                }
            }
        }

        private Cluster NewCluster(XElement element, string speedPath, string protocolVersionPath)
        {
            Cluster cluster = new()
            {
                ShortName = Text(element, "SHORT-NAME"),
                Speed = (int?)Number(element, speedPath),
                ProtocolVersion = Text(element, protocolVersionPath),
            };
            Clusters.Add(cluster);
            return cluster;
        }

        private Channel NewChannel(XElement element, string triggeringsPath, string identifierPath)
        {
            Channel channel = new() { ShortName = Text(element, "SHORT-NAME") };
            objects[element] = channel;
            foreach (XElement triggeringElement in Path(element, triggeringsPath))
            {
                // A frame triggering without its frame is left out.
                if (Reference(triggeringElement, "FRAME-REF") is XElement frameElement)
                {
                    Frame frame = ReadFrame(frameElement);
                    FrameTriggering triggering = new() { Identifier = (int?)Number(triggeringElement, identifierPath), Frame = frame };
                    frame.FrameTriggerings.Add(triggering);
                    channel.FrameTriggerings.Add(triggering);
                    objects[triggeringElement] = triggering;
                }
            }
            return channel;
        }

        private void AddScheduleTables(Channel channel, XElement channelElement, string tablesPath, string entriesPath)
        {
            foreach (XElement tableElement in Path(channelElement, tablesPath))
            {
                ScheduleTable table = new() { ShortName = Text(tableElement, "SHORT-NAME") };
                foreach (XElement entry in Path(tableElement, entriesPath))
                {
                    if (Triggerings(entry, "FRAME-TRIGGERING-REF").FirstOrDefault() is FrameTriggering triggering)
                    {
                        table.Entries.Add(new ScheduleTableEntry
                        {
                            Position = (int?)Number(entry, "POSITION-IN-TABLE"),
                            DelayTime = Number(entry, "DELAY"),
                            FrameTriggering = triggering,
                        });
                    }
                }
                channel.ScheduleTables.Add(table);
            }
        }

        private Ecu NewEcu(Channel channel, XElement ecuElement, bool isMaster, IEnumerable<XElement> configurableFrames)
        {
            Ecu ecu = new() { ShortName = Text(ecuElement, "SHORT-NAME"), IsMaster = isMaster };
            foreach (XElement configurableFrame in configurableFrames)
            {
                ecu.ConfigurableFrames.Add(new ConfigurableFrame
                {
                    Index = (int?)Number(configurableFrame, "INDEX"),
                    FrameTriggering = Triggerings(configurableFrame, "FRAME-TRIGGERING-REF").FirstOrDefault(),
                });
            }
            channel.Ecus.Add(ecu);
            return ecu;
        }

        private static void AddEcu(Ecu ecu, IEnumerable<FrameTriggering> triggerings, System.Func<FrameTriggering, IList<IEcu>> ecus)
        {
            foreach (FrameTriggering triggering in triggerings)
            {
                ecus(triggering).Add(ecu);
            }
        }

        private Frame ReadFrame(XElement element)
        {
            if (objects.GetValueOrDefault(element) is Frame read)
            {
                return read;
            }
            Frame frame = new() { ShortName = Text(element, "SHORT-NAME") };
            objects[element] = frame;
            string substitutedFramesPath;
            if (isFibex)
            {
                frame.ByteLength = (int?)Number(element, "BYTE-LENGTH");
                frame.FrameType = Text(element, "FRAME-TYPE") switch
                {
                    "EVENT-TRIGGERED" => EFrameType.EventTriggered,
                    "SPORADIC" => EFrameType.Sporadic,
                    _ => EFrameType.Unconditional,
                };
                foreach (XElement instance in Path(element, "SIGNAL-INSTANCES/SIGNAL-INSTANCE"))
                {
                    AddSignalInstance(frame, instance, "SIGNAL-REF", "BIT-POSITION", Text(instance, "IS-HIGH-LOW-BYTE-ORDER") == "true");
                }
                substitutedFramesPath = "UNCONDITIONAL-FRAME-REFS/UNCONDITIONAL-FRAME-REF";
            }
            else
            {
                frame.ByteLength = (int?)Number(element, "FRAME-LENGTH");
                frame.FrameType = element.Name.LocalName switch
                {
                    "LIN-EVENT-TRIGGERED-FRAME" => EFrameType.EventTriggered,
                    "LIN-SPORADIC-FRAME" => EFrameType.Sporadic,
                    _ => EFrameType.Unconditional,
                };
                foreach (XElement pdu in References(element, "PDU-TO-FRAME-MAPPINGS/PDU-TO-FRAME-MAPPING/PDU-REF"))
                {
                    foreach (XElement mapping in Path(pdu, "I-SIGNAL-TO-PDU-MAPPINGS/I-SIGNAL-TO-I-PDU-MAPPING"))
                    {
                        AddSignalInstance(frame, mapping, "I-SIGNAL-REF", "START-POSITION", Text(mapping, "PACKING-BYTE-ORDER") == "MOST-SIGNIFICANT-BYTE-FIRST");
                    }
                }
                substitutedFramesPath = "LIN-UNCONDITIONAL-FRAME-REFS/LIN-UNCONDITIONAL-FRAME-REF";
            }
            foreach (XElement substitutedFrame in References(element, substitutedFramesPath))
            {
                frame.SubstitutedFrames.Add(ReadFrame(substitutedFrame));
            }
            return frame;
        }

        private void AddSignalInstance(Frame frame, XElement element, string signalPath, string bitPositionPath, bool isHighLowByteOrder)
        {
            // A signal instance without its signal is left out.
            if (Reference(element, signalPath) is XElement signalElement)
            {
                frame.SignalInstances.Add(new SignalInstance
                {
                    Signal = ReadSignal(signalElement),
                    BitPosition = (int?)Number(element, bitPositionPath),
                    IsHighLowByteOrder = isHighLowByteOrder,
                });
            }
        }

        private Signal ReadSignal(XElement element)
        {
            if (objects.GetValueOrDefault(element) is Signal read)
            {
                return read;
            }
            Signal signal = new() { ShortName = Text(element, "SHORT-NAME") };
            objects[element] = signal;
            IEnumerable<XElement> compuMethods;
            if (isFibex)
            {
                signal.DefaultValue = (long?)Number(element, "DEFAULT-VALUE");
                XElement coding = Reference(element, "CODING-REF");
                signal.BitLength = (int?)Number(coding, "CODED-TYPE/BIT-LENGTH");
                signal.BaseDataType = Path(coding, "CODED-TYPE").FirstOrDefault()?.Attributes().FirstOrDefault(a => a.Name.LocalName == "BASE-DATA-TYPE")?.Value;
                compuMethods = Path(coding, "COMPU-METHODS/COMPU-METHOD");
            }
            else
            {
                signal.DefaultValue = (long?)Number(element, "INIT-VALUE//VALUE");
                signal.BitLength = (int?)Number(element, "LENGTH");
                XElement baseType = Reference(element, "NETWORK-REPRESENTATION-PROPS//BASE-TYPE-REF");
                string encoding = Text(baseType, "BASE-TYPE-ENCODING");
                string prefix = encoding switch { "2C" => "A_INT", "NONE" => "A_UINT", "IEEE754" => "A_FLOAT", _ => null };
                signal.BaseDataType = prefix == null ? encoding : prefix + Text(baseType, "BASE-TYPE-SIZE");
                compuMethods = References(element, "NETWORK-REPRESENTATION-PROPS//COMPU-METHOD-REF");
            }
            foreach (XElement compuMethod in compuMethods)
            {
                signal.CompuMethods.Add(ReadCompuMethod(compuMethod));
            }
            return signal;
        }

        private CompuMethod ReadCompuMethod(XElement element)
        {
            if (objects.GetValueOrDefault(element) is CompuMethod read)
            {
                return read;
            }
            CompuMethod compuMethod = new() { ShortName = Text(element, "SHORT-NAME"), Category = Text(element, "CATEGORY") };
            objects[element] = compuMethod;
            foreach (XElement scale in Path(element, "COMPU-INTERNAL-TO-PHYS/COMPU-SCALES/COMPU-SCALE"))
            {
                compuMethod.CompuScales.Add(new CompuScale
                {
                    LowerLimit = Number(scale, "LOWER-LIMIT"),
                    UpperLimit = Number(scale, "UPPER-LIMIT"),
                    Numerators = Path(scale, "COMPU-RATIONAL-COEFFS/COMPU-NUMERATOR/V").Select(v => (double)v).ToList(),
                    Denominators = Path(scale, "COMPU-RATIONAL-COEFFS/COMPU-DENOMINATOR/V").Select(v => (double)v).ToList(),
                    ConstText = Text(scale, "COMPU-CONST/VT"),
                });
            }
            return compuMethod;
        }

        /// <summary>AUTOSAR: every element with a SHORT-NAME is the target of its path, such as /Pkg/Frame.</summary>
        private void AddPaths(XElement element, string path)
        {
            foreach (XElement child in element.Elements())
            {
                string childPath = path;
                if (Text(child, "SHORT-NAME") is string shortName)
                {
                    childPath = path + "/" + shortName;
                    targets[childPath] = child;
                }
                AddPaths(child, childPath);
            }
        }

        private string Key(XElement reference) => isFibex ? (string)reference.Attribute("ID-REF") : reference.Value.Trim();

        /// <summary>
        /// The elements that the references at the path point at. A reference that does not resolve is left out
        /// with a warning (with validation on, the constructor has failed for it already).
        /// </summary>
        private IEnumerable<XElement> References(XElement element, string path)
        {
            foreach (XElement reference in Path(element, path))
            {
                if (targets.TryGetValue(Key(reference), out XElement target))
                {
                    yield return target;
                }
                else
                {
                    Warnings.Add(Message(EMessageSeverity.Warning, 305, Key(reference)));
                }
            }
        }

        private XElement Reference(XElement element, string path) => References(element, path).FirstOrDefault();

        /// <summary>The frame triggerings read so far that the references at the path point at.</summary>
        private IEnumerable<FrameTriggering> Triggerings(XElement element, string path)
        {
            return References(element, path).Select(target => objects.GetValueOrDefault(target)).OfType<FrameTriggering>();
        }

        /// <summary>The elements at a path of local names; an empty step ("A//B") looks at all descendants.</summary>
        private static IEnumerable<XElement> Path(XElement element, string path)
        {
            IEnumerable<XElement> result = new[] { element }.Where(e => e != null);
            bool descendants = false;
            foreach (string name in path.Split('/'))
            {
                if (name.Length == 0)
                {
                    descendants = true;
                    continue;
                }
                bool allDescendants = descendants;
                result = result.SelectMany(e => allDescendants ? e.Descendants() : e.Elements()).Where(e => e.Name.LocalName == name);
                descendants = false;
            }
            return result;
        }

        private static string Text(XElement element, string path) => Path(element, path).FirstOrDefault()?.Value.Trim();

        private static double? Number(XElement element, string path)
        {
            return double.TryParse(Text(element, path), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : null;
        }
    }
}
