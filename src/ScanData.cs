using System;
using System.Collections.Generic;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.Cmos
{
    /// <summary>
    /// Everything one scan found: the machine, the clock settings and what the System and
    /// Windows Time logs recorded. Collector.Scan fills it for this PC and DemoData for the sample.
    /// </summary>
    internal sealed class ScanResult
    {
        public bool Demo { get; set; }
        public DateTime NowUtc { get; set; }
        public MachineInfo Machine { get; set; }
        public SystemFacts Facts { get; } = new SystemFacts();
        public ClockState Clock { get; } = new ClockState();
        public bool LogReadable { get; set; }
        public string LogError { get; set; }
        public bool OperationalRead { get; set; }
        public long Records { get; set; }
        public TimeSpan ScanTime { get; set; }
        public DateTime? LogToUtc { get; set; }
        /// <summary>The coin cell's voltage from a sensor, in volts, and the program that read it.</summary>
        public double? VBat { get; set; }
        public string VBatSource { get; set; }
        public List<PowerOn> PowerOns { get; } = new List<PowerOn>();
        public List<Correction> Corrections { get; } = new List<Correction>();
        public List<TimeServiceEvent> TimeService { get; } = new List<TimeServiceEvent>();
        public List<Unexpected> Unexpected { get; } = new List<Unexpected>();
        public List<BackStep> BackSteps { get; } = new List<BackStep>();
    }

    internal sealed class SystemFacts
    {
        public string BiosVendor { get; set; }
        public string BiosVersion { get; set; }
        public DateTime? BiosDate { get; set; }
        public string BoardMaker { get; set; }
        public string BoardProduct { get; set; }
        public string BoardVersion { get; set; }
        public long[] Chassis { get; set; }
        public string ChassisName { get; set; }
        public bool Laptop { get; set; }
        public bool Vm { get; set; }
        /// <summary>Local time, like OldestLog.</summary>
        public DateTime? InstallDate { get; set; }
        public bool InstallFromUpgrade { get; set; }
        public DateTime? OldestLog { get; set; }
    }

    internal sealed class ClockState
    {
        public DateTime Now { get; set; }
        public string TimeZone { get; set; }
        public TimeSpan UtcOffset { get; set; }
        public bool Dst { get; set; }
        public string SyncType { get; set; }
        public bool? AutoTime { get; set; }
        public bool? AutoZone { get; set; }
        public bool? RtcUniversal { get; set; }
        public string Server { get; set; }
        public DateTime? LastKnownGoodUtc { get; set; }
        public DateTime? LastSyncUtc { get; set; }
        public double? LastSyncDelta { get; set; }
        public string LastSyncSource { get; set; }
    }

    internal enum PowerOnKind { ColdBoot, FastStartup, Hibernate, Sleep, LossWithEcho }

    /// <summary>
    /// One start of the PC: what the clock read (RtcUtc), the latest time seen before it
    /// (BeforeUtc) and the corrections and Windows Time events that followed it.
    /// </summary>
    internal sealed class PowerOn
    {
        public long Record { get; set; }
        public PowerOnKind Kind { get; set; }
        public int? BootType { get; set; }
        public DateTime RtcUtc { get; set; }
        public DateTime? BeforeUtc { get; set; }
        public DateTime? LastAliveUtc { get; set; }
        public bool UnexpectedBefore { get; set; }
        public BackStep Back { get; set; }
        public List<Correction> Corrections { get; } = new List<Correction>();
        public List<TimeServiceEvent> TimeService { get; } = new List<TimeServiceEvent>();

        /// <summary>Seconds the clock was behind at this start: actual = rtc + Error.</summary>
        public double Error { get { return Corrections.Sum(c => c.Delta); } }

        /// <summary>A sleeping PC keeps its power, so a wake from sleep does not test the coin cell.</summary>
        public bool Tests { get { return Kind != PowerOnKind.Sleep; } }
    }

    internal sealed class Correction
    {
        /// <summary>The System log's record number; -1 marks the Operational log.</summary>
        public long Record { get; set; }
        public DateTime OldUtc { get; set; }
        public DateTime NewUtc { get; set; }
        public int? Reason { get; set; }
        public string Process { get; set; }
        public string Source { get; set; }
        public long? TickMs { get; set; }
        public double Delta { get { return (NewUtc - OldUtc).TotalSeconds; } }
    }

    internal sealed class TimeServiceEvent
    {
        public long Record { get; set; }
        public DateTime TimeUtc { get; set; }
        public int Id { get; set; }
        public double? Seconds { get; set; }
        public double? MaxSeconds { get; set; }
        public string Source { get; set; }
    }

    internal sealed class Unexpected
    {
        public long Record { get; set; }
        public DateTime LoggedUtc { get; set; }
        public DateTime? LastAliveUtc { get; set; }
        public bool Kp41 { get; set; }
        public bool El6008 { get; set; }
    }

    /// <summary>A boot stamped well before the latest time of the session before it.</summary>
    internal sealed class BackStep
    {
        public long Record { get; set; }
        public DateTime FromUtc { get; set; }
        public DateTime ToUtc { get; set; }
        public string What { get; set; }
    }

    /// <summary>Written by the scan thread, read by the window's timer.</summary>
    internal sealed class ScanProgress
    {
        private volatile int stage, done, total;
        public int Stage { get { return stage; } set { stage = value; } }
        public int Done { get { return done; } set { done = value; } }
        public int Total { get { return total; } set { total = value; } }
    }
}
