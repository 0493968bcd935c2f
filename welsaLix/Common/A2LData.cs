// The logger's measurement description (welsaLix.Common), declared nowhere in the first commit: an A2L project read by
// A2LParser, the measurements it logs, the interface its WELSALIX configuration names and the online connection
// (OnlineCtrl) the measurement selection checks identifiers with and the logger measures through.
using System;
using System.Collections.Generic;
using System.Linq;
using bravelia.ASAP2;
using bravelia.ASAP2.WELSALIX;
using bravelia.Comm;
using bravelia.Comm.CAN;
using welsaLix.Common.Comm;

namespace welsaLix.Common
{
    public class A2LData
    {
        /// <summary>The interface of the description's WELSALIX configuration.</summary>
        public sealed class Interface
        {
            public ComInterface Type { get; }
            public WELSALIX_BASE_CONFIG Config { get; }

            public Interface(ComInterface type, WELSALIX_BASE_CONFIG config)
            {
                Type = type;
                Config = config;
            }
        }

        public A2LData(A2LPROJECT project, string fileName = null)
        {
            Project = project;
            FileName = fileName;
            WELSALIX_BASE_CONFIG config;
            if ((config = project.getNode<WELSALIX_LOG_BY_IDENTIFIER>(true)) != null)
                ActiveIf = new Interface(ComInterface.CanUDS, config);
            else if ((config = project.getNode<WELSALIX_LOG_BY_ADDRESS>(true)) != null)
                ActiveIf = new Interface(ComInterface.CanWELSALIX, config);
            else if ((config = project.getNode<WELSALIX_LOG_BY_PATCH>(true)) != null)
                ActiveIf = new Interface(ComInterface.CanBFLASI, config);
        }

        /// <summary>Reads the A2L file.</summary>
        public static A2LData Load(string path) => new A2LData(A2LParser.Load(path), path);

        public string FileName { get; }
        public A2LPROJECT Project { get; }

        /// <summary>The interface the description logs through, null if it has no WELSALIX configuration.</summary>
        public Interface ActiveIf { get; set; }

        /// <summary>The online connection used to check identifiers, null when offline.</summary>
        public OnlineControl OnlineCtrl { get; set; }

        /// <summary>The measurement elements shown in gauges, i.e. to log.</summary>
        public HashSet<DAQMeasurement> MeasureDict { get; } = new HashSet<DAQMeasurement>();

        /// <summary>Whether the selection marks the elements the A2L preselects (once, then reset).</summary>
        public bool DisplayPreselected { get; set; }

        /// <summary>Whether REF_MEASUREMENTs are listed under their function rather than their reference.</summary>
        public bool DontUseRefMeasurement { get; set; }

        /// <summary>Whether the element can be logged through the active interface: by identifier it needs a DID in
        /// range (or, if the configuration allows, an address); by address an address.</summary>
        public bool IsBasicRegister(A2LMEASUREMENT measurement, int index)
        {
            switch (ActiveIf?.Config)
            {
                case WELSALIX_LOG_BY_IDENTIFIER byId:
                    var dids = measurement.DIDs;
                    if (dids != null && index < dids.Length && (ushort)dids[index].Value < 1 << (byId.DIDSize * 8))
                        return true;
                    return byId.IsAddressAllowed() && measurement.Address != uint.MaxValue;
                case WELSALIX_LOG_BY_ADDRESS _:
                    return measurement.Address != uint.MaxValue;
                default:
                    return true;
            }
        }

        /// <summary>
        /// The elements the selection offers: every element of every measurement that can be logged, except the
        /// measurements in use elsewhere (exclude). With a connected master reading stacked identifiers, only the
        /// identifiers the ECU supports; progress reports 0..100 and NaN when done. max: most elements to select, 0 = any.
        /// </summary>
        public IList<DAQMeasurement> GetMeasurements4Logging(HashSet<A2LMEASUREMENT> exclude, LogByIdMaster master, out int max,
            EventHandler<LoggingProgressEventArgs> progress)
        {
            max = 0;
            var list = new List<DAQMeasurement>();
            var measurements = Project.MeasDict.Values.Where(m => exclude == null || !exclude.Contains(m)).OrderBy(m => m.Name).ToList();
            bool online = master != null && master.Connected;
            try
            {
                for (int i = 0; i < measurements.Count; i++)
                {
                    var m = measurements[i];
                    if (online)
                        progress?.Invoke(this, new LoggingProgressEventArgs(i * 100.0 / measurements.Count));
                    for (int index = 0; index < m.getArraySize(); index++)
                    {
                        if (!IsBasicRegister(m, index))
                            continue;
                        if (online && m.DIDs != null && index < m.DIDs.Length && !master.IsDIDSupported((ushort)m.DIDs[index].Value))
                            continue;
                        list.Add(new DAQMeasurement(m, index));
                    }
                }
            }
            finally
            {
                progress?.Invoke(this, new LoggingProgressEventArgs(double.NaN));
            }
            return list;
        }

        /// <summary>
        /// The online connection of a description that logs by identifier or by address: opens the interface on the
        /// configuration's bit rate and connects a LogByIdMaster (session, tester present or identifier scan) or a LogByAdrMaster.
        /// </summary>
        public sealed class OnlineControl
        {
            private readonly welsaLixCAN provider;
            private readonly WELSALIX_BASE_CONFIG config;

            public OnlineControl(A2LData data, welsaLixCAN provider)
            {
                this.provider = provider;
                config = data.ActiveIf?.Config is WELSALIX_LOG_BY_IDENTIFIER or WELSALIX_LOG_BY_ADDRESS ? data.ActiveIf.Config : null;
            }

            /// <summary>Whether identifiers must be checked online before selecting measurements.</summary>
            public bool RequiresConnection => config is WELSALIX_LOG_BY_IDENTIFIER;

            /// <summary>The master of the configuration: a LogByIdMaster, or by address a LogByAdrMaster.</summary>
            public CommMaster Master { get; private set; }

            /// <summary>Why the last connection failed.</summary>
            public string LastError { get; private set; }

            /// <summary>The connected master of a description that logs by identifier, else null (LastError if the interface or the ECU does not answer).</summary>
            public LogByIdMaster EnsureConnected() => RequiresConnection ? Connect() as LogByIdMaster : null;

            /// <summary>The connected master, null (LastError) if the interface or the ECU does not answer.</summary>
            public CommMaster Connect()
            {
                if (config == null)
                    return null;
                if (Master != null && Master.Connected)
                    return Master;
                LastError = null;
                try
                {
                    var canConfig = new CANConfiguration(0, (CANBaudrate)config.Baudrate) { Tag = config };
                    if (!provider.isAvailable() && !provider.open(canConfig))
                    {
                        LastError = "The interface cannot be opened";
                        return null;
                    }
                    if (Master == null)
                        Master = config is WELSALIX_LOG_BY_ADDRESS byAddress ? new LogByAdrMaster(provider, byAddress) : new LogByIdMaster(provider, (WELSALIX_LOG_BY_IDENTIFIER)config);
                    if (Master.Connect())
                        return Master;
                    LastError = (Master as LogByIdMaster)?.LastUDSError ?? (Master as LogByAdrMaster)?.LastUDSError ?? "The ECU does not answer";
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                }
                return null;
            }

            public void Disconnect()
            {
                Master?.Disconnect();
                provider.close();
            }
        }
    }
}
