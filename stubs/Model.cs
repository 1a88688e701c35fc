// Stand-in for the bus-data library's model: the interfaces and members that the adapter reads, and plain
// classes behind them. A value the file leaves out is null, or an empty list.
using System.Collections.Generic;
using dSPACE.Common.BusData.Model.Interfaces;

namespace dSPACE.Common.BusData.Model.Interfaces
{
    public enum EFrameType { Unconditional, EventTriggered, Sporadic }

    public interface IModel
    {
        IList<ICluster> GetClusters();
    }

    public interface ICluster
    {
        string ShortName { get; }
        int? Speed { get; }
        string ProtocolVersion { get; }
        IList<IChannel> Channels { get; }
    }

    public interface IChannel
    {
        string ShortName { get; }
        IList<IFrameTriggering> FrameTriggerings { get; }
        IList<IEcu> Ecus { get; }
        IList<IScheduleTable> ScheduleTables { get; }
    }

    public interface IEcu
    {
        string ShortName { get; }
        bool IsMaster { get; }
        IList<IConfigurableFrame> ConfigurableFrames { get; }
    }

    public interface IConfigurableFrame
    {
        int? Index { get; }
        IFrameTriggering FrameTriggering { get; }
    }

    public interface IFrameTriggering
    {
        int? Identifier { get; }
        IFrame Frame { get; }
        IList<IEcu> SendingEcus { get; }
        IList<IEcu> ReceivingEcus { get; }
    }

    public interface IFrame
    {
        string ShortName { get; }
        int? ByteLength { get; }
        EFrameType FrameType { get; }
        IList<IFrameTriggering> FrameTriggerings { get; }
        IList<ISignalInstance> SignalInstances { get; }
        IList<IFrame> SubstitutedFrames { get; }
    }

    public interface ISignalInstance
    {
        ISignal Signal { get; }
        int? BitPosition { get; }
        bool IsHighLowByteOrder { get; }
    }

    public interface ISignal
    {
        string ShortName { get; }
        int? BitLength { get; }
        long? DefaultValue { get; }
        /// <summary>A_INT8, A_UINT16, A_FLOAT32 and so on.</summary>
        string BaseDataType { get; }
        IList<ICompuMethod> CompuMethods { get; }
    }

    public interface ICompuMethod
    {
        string ShortName { get; }
        /// <summary>LINEAR, IDENTICAL, TEXTTABLE and so on.</summary>
        string Category { get; }
        IList<ICompuScale> CompuScales { get; }
    }

    public interface ICompuScale
    {
        double? LowerLimit { get; }
        double? UpperLimit { get; }
        IList<double> Numerators { get; }
        IList<double> Denominators { get; }
        string ConstText { get; }
    }

    public interface IScheduleTable
    {
        string ShortName { get; }
        IList<IScheduleTableEntry> Entries { get; }
    }

    public interface IScheduleTableEntry
    {
        int? Position { get; }
        /// <summary>In seconds.</summary>
        double? DelayTime { get; }
        IFrameTriggering FrameTriggering { get; }
    }
}

namespace dSPACE.Common.BusData.Model
{
    internal class Model : IModel
    {
        public List<ICluster> Clusters { get; } = new();

        public IList<ICluster> GetClusters() => Clusters;
    }

    internal class Cluster : ICluster
    {
        public string ShortName { get; set; }
        public int? Speed { get; set; }
        public string ProtocolVersion { get; set; }
        public IList<IChannel> Channels { get; } = new List<IChannel>();
    }

    internal class Channel : IChannel
    {
        public string ShortName { get; set; }
        public IList<IFrameTriggering> FrameTriggerings { get; } = new List<IFrameTriggering>();
        public IList<IEcu> Ecus { get; } = new List<IEcu>();
        public IList<IScheduleTable> ScheduleTables { get; } = new List<IScheduleTable>();
    }

    internal class Ecu : IEcu
    {
        public string ShortName { get; set; }
        public bool IsMaster { get; set; }
        public IList<IConfigurableFrame> ConfigurableFrames { get; } = new List<IConfigurableFrame>();
    }

    internal class ConfigurableFrame : IConfigurableFrame
    {
        public int? Index { get; set; }
        public IFrameTriggering FrameTriggering { get; set; }
    }

    internal class FrameTriggering : IFrameTriggering
    {
        public int? Identifier { get; set; }
        public IFrame Frame { get; set; }
        public IList<IEcu> SendingEcus { get; } = new List<IEcu>();
        public IList<IEcu> ReceivingEcus { get; } = new List<IEcu>();
    }

    internal class Frame : IFrame
    {
        public string ShortName { get; set; }
        public int? ByteLength { get; set; }
        public EFrameType FrameType { get; set; }
        public IList<IFrameTriggering> FrameTriggerings { get; } = new List<IFrameTriggering>();
        public IList<ISignalInstance> SignalInstances { get; } = new List<ISignalInstance>();
        public IList<IFrame> SubstitutedFrames { get; } = new List<IFrame>();
    }

    internal class SignalInstance : ISignalInstance
    {
        public ISignal Signal { get; set; }
        public int? BitPosition { get; set; }
        public bool IsHighLowByteOrder { get; set; }
    }

    internal class Signal : ISignal
    {
        public string ShortName { get; set; }
        public int? BitLength { get; set; }
        public long? DefaultValue { get; set; }
        public string BaseDataType { get; set; }
        public IList<ICompuMethod> CompuMethods { get; } = new List<ICompuMethod>();
    }

    internal class CompuMethod : ICompuMethod
    {
        public string ShortName { get; set; }
        public string Category { get; set; }
        public IList<ICompuScale> CompuScales { get; } = new List<ICompuScale>();
    }

    internal class CompuScale : ICompuScale
    {
        public double? LowerLimit { get; set; }
        public double? UpperLimit { get; set; }
        public IList<double> Numerators { get; set; }
        public IList<double> Denominators { get; set; }
        public string ConstText { get; set; }
    }

    internal class ScheduleTable : IScheduleTable
    {
        public string ShortName { get; set; }
        public IList<IScheduleTableEntry> Entries { get; } = new List<IScheduleTableEntry>();
    }

    internal class ScheduleTableEntry : IScheduleTableEntry
    {
        public int? Position { get; set; }
        public double? DelayTime { get; set; }
        public IFrameTriggering FrameTriggering { get; set; }
    }
}
