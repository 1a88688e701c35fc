/*
 * Turns the LIN part of a bus-data model into a BusData structure and writes it as an M file,
 * recording each problem as an error or warning instead of stopping. CreateMFile goes through
 * ChannelMetaInfoList in order. For each entry, CreateChannel looks up the channel with the same
 * cluster and channel short name and adds its nodes, messages, event-triggered frames, schedules
 * and encoding types. That order is needed because AddMessages records the message names that the
 * later steps use and collects the compu methods that AddEncodingTypes writes. The per-channel
 * fields are reset for each channel, while errorList grows over all channels and ends the file.
 */
using CbdiLinAdapter.MStructure;
using CbdiLinAdapter.Properties;
using dSPACE.Common.BusData.Model.Interfaces;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CbdiLinAdapter
{
    /// <summary>
    /// Writes the get file: the structure BusData with the LIN data of each channel in
    /// <see cref="ChannelMetaInfoList"/>. What the checks find goes into its Errors list.
    /// </summary>
    internal class MMDataGenerator
    {
        /// <summary>
        /// Written as Sender when a message has no sending ECU.
        /// </summary>
        private const string unknownNode = "UnknownNode";
        private readonly IModel model;
        private readonly string sourceFile;
        /// <summary>
        /// Kept for the generator's whole lifetime. Only the checks run by CreateMFile add to it,
        /// so ConfigurationIsInvalid reflects nothing until CreateMFile has run.
        /// </summary>
        private readonly List<ErrorObject> errorList = new();
        // The message name that each frame triggering got, unique names included.
        private readonly Dictionary<IFrameTriggering, string> messageNames = new();
        // The texttable compu methods in the order the signals use them: one EncodingType each.
        private readonly List<ICompuMethod> encodingTypes = new();
        /// <summary>
        /// The channel being written. The helpers' AddError calls put it into their texts, so it
        /// must be set before they run.
        /// </summary>
        private string channelName;

        public MMDataGenerator(IModel model, string sourceFile)
        {
            this.model = model;
            this.sourceFile = sourceFile;
        }

        /// <summary>
        /// Filled by the caller before CreateMFile, and each entry becomes one Channel structure in
        /// list order. An entry whose channel is not in the model still gets its name, cluster,
        /// speed and protocol version.
        /// </summary>
        public List<ChannelMetaInfo> ChannelMetaInfoList { get; } = new();

        /// <summary>
        /// True once a check recorded an error of severity Error.
        /// </summary>
        public bool ConfigurationIsInvalid
        {
            get { return errorList.Any(error => error.ErrorSeverity == ErrorSeverity.Error); }
        }

        public void CreateMFile(FileInfo file)
        {
            Structure root = new("BusData");
            root.AddElement(MFile.Text("SourceFile", sourceFile));
            foreach (ChannelMetaInfo channelMetaInfo in ChannelMetaInfoList)
            {
                root.AddListElement(CreateChannel(channelMetaInfo));
            }
            // Added after the loop because CreateChannel and its helpers record the errors while
            // the channels are built.
            FileInformationGenerator.AddErrors(root, errorList);
            MFile.Write(root, file);
        }

        private Structure CreateChannel(ChannelMetaInfo channelMetaInfo)
        {
            // Reset for each channel because message names and encoding types belong to one
            // channel. Kept over, they would let the next channel's event-triggered frames or
            // schedules pick up names from this one and repeat its EncodingType entries.
            channelName = channelMetaInfo.ChannelName;
            messageNames.Clear();
            encodingTypes.Clear();

            Structure channelStructure = new("Channel");
            channelStructure.AddElement(MFile.Text("Name", channelName));
            channelStructure.AddElement(MFile.Text("Cluster", channelMetaInfo.ClusterName));
            // A missing speed or protocol version is only a warning, and the attribute is still
            // added with the null value.
            if (channelMetaInfo.Speed == null)
            {
                AddError(ErrorSeverity.Warning, Resource.Cluster_Missing_Speed, channelMetaInfo.ClusterName, channelName);
            }
            channelStructure.AddElement(Int("Speed", channelMetaInfo.Speed));
            if (channelMetaInfo.ProtocolVersion == null)
            {
                AddError(ErrorSeverity.Warning, Resource.Cluster_Missing_ProtocolVersion, channelMetaInfo.ClusterName, channelName);
            }
            channelStructure.AddElement(MFile.Text("ProtocolVersion", channelMetaInfo.ProtocolVersion));

            // The cluster short name is matched first, then the channel short name. With
            // duplicates the first match wins; with no match the channel keeps only the attributes
            // above.
            IChannel channel = model.GetClusters()
                .Where(cluster => cluster.ShortName == channelMetaInfo.ClusterName)
                .SelectMany(cluster => cluster.Channels)
                .FirstOrDefault(candidate => candidate.ShortName == channelName);
            if (channel != null)
            {
                // AddMessages must come first: it fills messageNames and, through CreateSignal,
                // encodingTypes, which the three calls after it read.
                AddNodes(channelStructure, channel);
                AddMessages(channelStructure, channel);
                AddEventTriggeredFrames(channelStructure, channel);
                AddSchedules(channelStructure, channel);
                AddEncodingTypes(channelStructure);
            }
            return channelStructure;
        }

        private void AddNodes(Structure channelStructure, IChannel channel)
        {
            // Every ECU of the channel becomes a Node, master or slave, with its configurable
            // frames as list elements.
            foreach (IEcu ecu in channel.Ecus)
            {
                // A node without a name is dropped along with all its configurable frames.
                if (ecu.ShortName == null)
                {
                    AddError(ErrorSeverity.Error, Resource.Node_Missing_Name, ecu.ShortName, channelName);
                    continue;
                }
                Structure node = NewStructure("Node", StructureTypes.Node);
                node.AddElement(MFile.Text("Name", ecu.ShortName));
                node.AddElement(MFile.Text("Type", ecu.IsMaster ? "Master" : "Slave"));
                foreach (IConfigurableFrame configurableFrame in ecu.ConfigurableFrames)
                {
                    // Null when the configurable frame has no triggering or the triggering has no
                    // identifier. Either way the entry is dropped with an error, as is one without
                    // an index.
                    int? identifier = configurableFrame.FrameTriggering?.Identifier;
                    if (identifier == null)
                    {
                        AddError(ErrorSeverity.Error, Resource.ConfigurableFrames_Missing_MessageID);
                    }
                    else if (configurableFrame.Index == null)
                    {
                        AddError(ErrorSeverity.Error, Resource.ConfigurableFrames_Missing_Index, identifier);
                    }
                    else
                    {
                        Structure frame = NewStructure("ConfigurableFrame", StructureTypes.ConfigurableFrame);
                        frame.AddElement(Int("Index", configurableFrame.Index));
                        frame.AddElement(Int("Id", identifier));
                        node.AddListElement(frame);
                    }
                }
                channelStructure.AddListElement(node);
            }
        }

        private void AddMessages(Structure channelStructure, IChannel channel)
        {
            foreach (IFrameTriggering frameTriggering in channel.FrameTriggerings)
            {
                IFrame frame = frameTriggering.Frame;
                // Sporadic frames are rejected. Event-triggered frames are skipped because
                // AddEventTriggeredFrames writes them, so only unconditional frames become
                // messages.
                if (frame.FrameType == EFrameType.Sporadic)
                {
                    AddError(ErrorSeverity.Error, Resource.Frame_Unsupported_SporadicFrame, frame.ShortName);
                    continue;
                }
                if (frame.FrameType != EFrameType.Unconditional)
                {
                    continue;
                }
                // A null length counts as zero, so a frame without a length is dropped too.
                if ((frame.ByteLength ?? 0) == 0)
                {
                    AddError(ErrorSeverity.Error, Resource.Frame_PayloadIsZero, frame.ShortName, frameTriggering.Identifier);
                    continue;
                }
                // A missing identifier is only a warning; the message is still written, with an Id
                // attribute that has no value.
                if (frameTriggering.Identifier == null)
                {
                    AddError(ErrorSeverity.Warning, Resource.Frame_Missing_Identifier, frame.ShortName, channelName);
                }

                string name = frame.ShortName;
                // A duplicate name gets the identifier appended. A frame Status with identifier 18
                // becomes Status_18; without an identifier it becomes Status_.
                if (!frame.IsFrameNameUnique(channel))
                {
                    AddError(ErrorSeverity.Warning, Resource.Frame_Name_NotUnique, name);
                    name += "_" + frameTriggering.Identifier;
                }
                // Stored per triggering so that schedules and event-triggered frames use the same
                // name, suffix included.
                messageNames[frameTriggering] = name;

                Structure message = NewStructure("Message", StructureTypes.Message);
                message.AddElement(MFile.Text("Name", name));
                message.AddElement(Int("Id", frameTriggering.Identifier));
                message.AddElement(Int("Length", frame.ByteLength));

                List<string> receiverNames = frameTriggering.ReceivingEcus.Select(receiver => receiver.ShortName).ToList();
                CellArrayAttribute receivers = new("Receivers");
                foreach (string receiverName in receiverNames)
                {
                    receivers.AddValue(receiverName);
                }
                // Only the first sending ECU is written. With none, the message gets UnknownNode
                // and the warning lists the receivers, for example "Node1, Node2".
                string sender = frameTriggering.SendingEcus.FirstOrDefault()?.ShortName;
                if (sender == null)
                {
                    AddError(ErrorSeverity.Warning, Resource.Frame_Missing_Sender, name, string.Join(", ", receiverNames), channelName);
                }
                message.AddElement(MFile.Text("Sender", sender ?? unknownNode));
                message.AddElement(receivers);

                foreach (ISignalInstance signalInstance in frame.SignalInstances)
                {
                    // Each signal gets the frame's identifier for its texts, which may be null.
                    message.AddListElement(CreateSignal(signalInstance, frameTriggering.Identifier));
                }
                channelStructure.AddListElement(message);
            }
        }

        private Structure CreateSignal(ISignalInstance signalInstance, int? frameId)
        {
            ISignal signal = signalInstance.Signal;
            string name = signal.ShortName;
            Structure signalStructure = NewStructure("Signal", StructureTypes.Signal);
            signalStructure.AddElement(MFile.Text("Name", name));
            signalStructure.AddElement(Int("StartBit", signalInstance.BitPosition));
            signalStructure.AddElement(Int("Length", signal.BitLength));
            // High-low byte order only causes a warning; the start bit is written unchanged.
            if (signalInstance.IsHighLowByteOrder)
            {
                AddError(ErrorSeverity.Warning, Resource.Signal_NonSupported_Endianness, name, frameId, channelName);
            }
            if (signal.DefaultValue == null)
            {
                AddError(ErrorSeverity.Warning, Resource.Signal_Missing_DefaultValue, name, frameId, channelName);
            }

            // Without a usable compu method the signal is a raw value.
            double factor = 1;
            double offset = 0;
            double? min = null;
            double? max = null;
            string encodingType = string.Empty;
            // Only the first compu method is used; any further ones just cause a warning.
            ICompuMethod compuMethod = signal.CompuMethods.FirstOrDefault();
            if (compuMethod == null)
            {
                AddError(ErrorSeverity.Warning, Resource.Signal_Missing_CompuMethods, name, frameId, channelName);
            }
            else
            {
                if (signal.CompuMethods.Count > 1)
                {
                    AddError(ErrorSeverity.Warning, Resource.Signal_MultipleCompuMethods, name, frameId, channelName);
                }
                ICompuScale scale = compuMethod.CompuScales.FirstOrDefault();
                // A LINEAR method needs a first scale with at least two numerators. Without them
                // the signal keeps factor 1, offset 0 and no limits.
                if (compuMethod.Category == "LINEAR" && (scale == null || scale.Numerators.Count < 2))
                {
                    AddError(ErrorSeverity.Warning, Resource.Signal_Missing_ScaleOrOffset, frameId, channelName);
                }
                else if (compuMethod.Category == "LINEAR" || compuMethod.Category == "IDENTICAL")
                {
                    // IDENTICAL skips this block and keeps factor 1 and offset 0. Reaching it with
                    // LINEAR means the scale exists and has two numerators.
                    if (compuMethod.Category == "LINEAR")
                    {
                        // Offset and factor share the first denominator, or 1 when there is none.
                        // Numerators 10 and 0.5 with denominator 2 give offset 5 and factor 0.25.
                        double denominator = scale.Denominators.Count > 0 ? scale.Denominators[0] : 1;
                        offset = scale.Numerators[0] / denominator;
                        factor = scale.Numerators[1] / denominator;
                    }
                    // A method without scales leaves Min and Max without values, while a scale
                    // with a missing limit gives 0 for it (see Limit).
                    if (scale != null)
                    {
                        min = Limit(scale.LowerLimit, Resource.Signal_Missing_LowerLimit, name, frameId);
                        max = Limit(scale.UpperLimit, Resource.Signal_Missing_UpperLimit, name, frameId);
                    }
                }
                else if (compuMethod.Category == "TEXTTABLE")
                {
                    // Min and Max span all scales of the table. Scales without a limit are
                    // ignored, and if no scale has one the value stays null.
                    min = compuMethod.CompuScales.Min(textScale => textScale.LowerLimit);
                    max = compuMethod.CompuScales.Max(textScale => textScale.UpperLimit);
                    encodingType = compuMethod.ShortName;
                    // Each scale without a text adds its own error, so a table with three unnamed
                    // scales gives three errors for every signal that uses it.
                    foreach (ICompuScale textScale in compuMethod.CompuScales.Where(textScale => textScale.ConstText == null))
                    {
                        AddError(ErrorSeverity.Error, Resource.Signal_TextTable_Missing_CompuScaleName, name, frameId, channelName);
                    }
                    // A table shared by several signals is listed once, in the order in which
                    // signals first use it.
                    if (!encodingTypes.Contains(compuMethod))
                    {
                        encodingTypes.Add(compuMethod);
                    }
                }
                else
                {
                    // Any other category, including a missing one, leaves the signal raw.
                    AddError(ErrorSeverity.Warning, Resource.Signal_NonSupported_CompuMethod, compuMethod.Category, frameId, channelName);
                }
            }

            SignInformation signInformation = GetSignInformation(signal.BaseDataType);
            // A negative lower limit makes a signal of unknown base type signed. A null min
            // compares false, so signals without limits stay Unknown, and Unsupported is never
            // changed.
            if (signInformation == SignInformation.Unknown && min < 0)
            {
                AddError(ErrorSeverity.Warning, Resource.Signal_SignInformation_FromLowerLimit, name, frameId, channelName);
                signInformation = SignInformation.Signed;
            }
            signalStructure.AddElement(MFile.Text("SignInformation", signInformation.ToString()));
            // A missing default value is written as 0, after the warning above.
            signalStructure.AddElement(new IntAttribute("DefaultValue", signal.DefaultValue ?? 0));
            signalStructure.AddElement(new DoubleAttribute("Factor", factor));
            signalStructure.AddElement(new DoubleAttribute("Offset", offset));
            signalStructure.AddElement(Double("Min", min));
            signalStructure.AddElement(Double("Max", max));
            signalStructure.AddElement(MFile.Text("EncodingType", encodingType));
            return signalStructure;
        }

        private double Limit(double? limit, string missingText, string signalName, int? frameId)
        {
            // Returns 0 after a warning, so Min or Max then holds 0 rather than no value.
            if (limit == null)
            {
                AddError(ErrorSeverity.Warning, missingText, signalName, frameId, channelName);
            }
            return limit ?? 0;
        }

        private static SignInformation GetSignInformation(string baseDataType)
        {
            if (baseDataType == null)
            {
                return SignInformation.Unknown;
            }
            // Matched by prefix: A_INT8 gives Signed, A_UINT16 Unsigned and A_FLOAT32
            // Float_Double. A_UINT does not start with A_INT, so the order of the checks does not
            // matter. Any other non-null type is Unsupported.
            if (baseDataType.StartsWith("A_INT"))
            {
                return SignInformation.Signed;
            }
            if (baseDataType.StartsWith("A_UINT"))
            {
                return SignInformation.Unsigned;
            }
            return baseDataType.StartsWith("A_FLOAT") ? SignInformation.Float_Double : SignInformation.Unsupported;
        }

        private void AddEventTriggeredFrames(Structure channelStructure, IChannel channel)
        {
            // Reads messageNames, so AddMessages must already have run for this channel.
            foreach (IFrameTriggering frameTriggering in channel.FrameTriggerings.Where(triggering => triggering.Frame.FrameType == EFrameType.EventTriggered))
            {
                IFrame frame = frameTriggering.Frame;
                // A frame without substituted frames is dropped with an error.
                if (frame.SubstitutedFrames.Count == 0)
                {
                    AddError(ErrorSeverity.Error, Resource.EventTriggeredFrame_SubstitutedFrame_Missing_Name, frame.ShortName);
                    continue;
                }
                Structure eventTriggeredFrame = NewStructure("EventtriggeredFrame", StructureTypes.EventtriggeredFrame);
                eventTriggeredFrame.AddElement(MFile.Text("Name", frame.ShortName));
                eventTriggeredFrame.AddElement(Int("Id", frameTriggering.Identifier));
                CellArrayAttribute messages = new("Messages");
                foreach (IFrame substitutedFrame in frame.SubstitutedFrames)
                {
                    // Each substituted frame is written under the name its message got, suffix
                    // included. If none of its triggerings became a message, FirstOrDefault gives
                    // a default pair with a null Value, and the frame's short name is used.
                    messages.AddValue(messageNames.FirstOrDefault(pair => pair.Key.Frame == substitutedFrame).Value ?? substitutedFrame.ShortName);
                }
                eventTriggeredFrame.AddElement(messages);
                channelStructure.AddListElement(eventTriggeredFrame);
            }
        }

        private void AddSchedules(Structure channelStructure, IChannel channel)
        {
            foreach (IScheduleTable table in channel.ScheduleTables)
            {
                IList<IScheduleTableEntry> entries = table.Entries;
                // One position larger than the entry count marks the whole table invalid, for
                // example position 4 in a table of three entries. Entries without a position
                // compare false here.
                if (entries.Any(entry => entry.Position > entries.Count))
                {
                    AddError(ErrorSeverity.Error, Resource.ScheduleTable_NotValid, table.ShortName);
                    continue;
                }
                // A table without a name is still written, under UnknownMessage.
                if (table.ShortName == null)
                {
                    AddError(ErrorSeverity.Warning, Resource.ScheduleTable_Missing_ScheduleName);
                }
                Structure schedule = NewStructure("Schedule", StructureTypes.Schedule);
                schedule.AddElement(MFile.Text("Name", table.ShortName ?? "UnknownMessage"));

                // An entry without position takes every other entry of its frame with it.
                List<IFrameTriggering> leftOut = new();
                foreach (IScheduleTableEntry entry in entries.Where(entry => entry.Position == null))
                {
                    AddError(ErrorSeverity.Error, Resource.ScheduleEntry_Missing_TablePosition, MessageName(entry.FrameTriggering));
                    leftOut.Add(entry.FrameTriggering);
                }
                // Left-out triggerings are removed before sorting by position. Entries A@1, B@none
                // and B@2 give a schedule of A alone, with one error for B.
                foreach (IScheduleTableEntry entry in entries.Where(entry => !leftOut.Contains(entry.FrameTriggering)).OrderBy(entry => entry.Position))
                {
                    string message = MessageName(entry.FrameTriggering);
                    if (entry.DelayTime == null)
                    {
                        AddError(ErrorSeverity.Warning, Resource.ScheduleEntry_Missing_DelayTime, message);
                    }
                    Structure scheduleEntry = NewStructure("ScheduleEntry", StructureTypes.ScheduleEntry);
                    scheduleEntry.AddElement(MFile.Text("Message", message));
                    // A missing delay is written as 0.
                    scheduleEntry.AddElement(new DoubleAttribute("Delay", entry.DelayTime ?? 0));
                    schedule.AddListElement(scheduleEntry);
                }
                channelStructure.AddListElement(schedule);
            }
        }

        private void AddEncodingTypes(Structure channelStructure)
        {
            // Only the texttable compu methods of this channel, in first-use order.
            foreach (ICompuMethod compuMethod in encodingTypes)
            {
                Structure encodingType = NewStructure("EncodingType", StructureTypes.EncodingType);
                encodingType.AddElement(MFile.Text("Name", compuMethod.ShortName));
                // Scales without a text were already reported by CreateSignal and are skipped
                // here.
                foreach (ICompuScale scale in compuMethod.CompuScales.Where(scale => scale.ConstText != null))
                {
                    Structure valueNamePair = NewStructure("ValueNamePair", StructureTypes.ValueNamePair);
                    // The lower limit is cast to long, so fractions are cut toward zero (2.7 gives
                    // 2). A missing limit gives an Int attribute without a value.
                    valueNamePair.AddElement(Int("Value", (long?)scale.LowerLimit));
                    valueNamePair.AddElement(MFile.Text("Name", scale.ConstText));
                    encodingType.AddListElement(valueNamePair);
                }
                channelStructure.AddListElement(encodingType);
            }
        }

        private string MessageName(IFrameTriggering frameTriggering)
        {
            // Triggerings that were not written as messages, such as event-triggered or dropped
            // ones, fall back to the frame's short name.
            return messageNames.GetValueOrDefault(frameTriggering, frameTriggering.Frame.ShortName);
        }

        /// <summary>
        /// Records a check: the Resource text with its placeholders filled, quotes doubled for MATLAB.
        /// </summary>
        private void AddError(ErrorSeverity severity, string text, params object[] parameters)
        {
            // The texts are composite format strings. A frame name Door'L becomes Door''L, so the
            // quote survives inside the single-quoted Description.
            errorList.Add(new ErrorObject { ErrorSeverity = severity, Description = string.Format(text, parameters).Replace("'", "''") });
        }

        private static Structure NewStructure(string name, StructureTypes structureType)
        {
            return new Structure(name) { StructureType = structureType };
        }

        private static IntAttribute Int(string name, long? value)
        {
            // Null uses the one-argument constructor, so the attribute has a name but no value;
            // Double below works the same way.
            return value == null ? new IntAttribute(name) : new IntAttribute(name, value.Value);
        }

        private static DoubleAttribute Double(string name, double? value)
        {
            return value == null ? new DoubleAttribute(name) : new DoubleAttribute(name, value.Value);
        }
    }
}
