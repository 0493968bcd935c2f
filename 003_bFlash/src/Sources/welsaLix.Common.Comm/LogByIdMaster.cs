using welsaLix.Hardware;
using ProgressEventArgs = bravelia.Helpers.ProgressArgs;
using bravelia.ASAP2;
using bravelia.ASAP2.WELSALIX;
using bravelia.Comm.CAN;
using bravelia.Helpers;
using bravelia.MDF;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welsaLix.Common.Comm
{
    public sealed partial class LogByIdMaster : WelsaLixMaster<WELSALIX_LOG_BY_IDENTIFIER>
    {
        #region Constructors

        public LogByIdMaster(welsaLixCAN canProvider, WELSALIX_LOG_BY_IDENTIFIER bfConfig, EventHandler onConnectionStateChanged = null) : base(canProvider, bfConfig)
        {
            mMeasureManager = new LogByIdMeasManager(this);
            if (onConnectionStateChanged != null) this.ConnectionStateChanged += onConnectionStateChanged;
        }

        #endregion

        private const byte cRDBI = 0x2A;
        private const byte cINTERACTIVE_CONTROL = 0x2c;
        private const byte cSID_ASAM = 0xAA;
        private const byte cSFID_CLEAR_BLACKLIST = 1;
        private const byte cSFID_OPEN_BLACKLIST = 2;
        private const byte cSFID_DEFINE_DID = 3;
        private const byte cSFID_DEFINE_DID_NRC = 3;
        private const byte cSFID_DEFINE_DID_BY_GM = 4;
        private static readonly byte[] mOpenBlackListCmd;
        private static readonly byte[] mClearBlackListCmd;
        private static readonly byte[] mStackingDIDs;
        private Dictionary<byte, uint> mDIDSupportByDIDMap;
        internal Dictionary<ushort, Tuple<int, IList<DAQMeasurement>>> DidLayouts = new Dictionary<ushort, Tuple<int, IList<DAQMeasurement>>>();

        private enum RequestType { Stacked, Defined, DefinedByGM, Periodic }
        private sealed class MeasurementRequest
        {
            private RequestType mType;
            public readonly IList<ushort> Dids;
            public readonly List<DAQMeasurement> Measurements;
            public RequestType Type { get { return mType; } internal set { mType = value; } }

            public MeasurementRequest(RequestType type, IList<ushort> dids, List<DAQMeasurement> measurements)
            {
                this.Type = type;
                this.Dids = dids;
                this.Measurements = measurements;
            }
        }

        public bool IsDIDSupported(ushort pid)
        {
            if ((RequestMode)Config.Service == RequestMode.REQ_SERVICE_STACKED_DID)
            {
                byte supportId = (byte)(pid & 0xE0);
                uint support;
                if (!mDIDSupportByDIDMap.TryGetValue(supportId, out support)) return false;
                int offset = pid & 0x1F;
                if (offset == 0) return true;
                return ((support & (1 << (31 - (offset - 1)))) > 0);
            }
            else return true;
        }

        int DIDOffset { get { return Config.DIDInResponse ? Config.DIDSize : 0; } }

        public override bool Connect()
        {
            DiagnosticFirewallUnlock();
            RequestMode mode = (RequestMode)Config.Service;
            switch (mode)
            {
                case RequestMode.REQ_SERVICE_STACKED_DID:
                    {
                        int dataOffset = mMeasureManager.BaseDataIndex + DIDOffset;
                        int n = dataOffset + 4;
                        byte[] t;
                        if (!RequestData(mStackingDIDs[0], out t, true) || (t.Length < n)) return false;
                        bool isBlackListOpen = false;
                        mDIDSupportByDIDMap = new Dictionary<byte, uint>();

                        foreach (byte supportId in mStackingDIDs)
                        {
                            if (isBlackListOpen)
                            {
                                mDIDSupportByDIDMap[supportId] = 0;
                            }
                            else
                            {
                                if (RequestData(supportId, out t, false) && (t.Length >= n))
                                {
                                    int offset = dataOffset;
                                    uint mask = (uint)t.arrayToNum(ref offset, 4);
                                    mDIDSupportByDIDMap[supportId] = mask;
                                    if ((mask & 0x1) == 0) isBlackListOpen = true;
                                }
                            }
                        }
                        break;
                    }
                case RequestMode.REQ_SERVICE_DYN_DEFINE:
                case RequestMode.REQ_SERVICE_DEFINED_DID:
                    if (!ExecuteTesterPresent(false)) return false;
                    break;
                default:
                    throw new NotSupportedException(string.Format(EmbeddedResourceLoader.GetString(5197), mode));
            }
            return true;
        }

        internal void ReadMeasurements(IList<DAQMeasurement> measurements, out int delay, EventHandler<ProgressEventArgs> report)
        {
            try
            {
                delay = 0;
                lock (mMeasureManager.mMeasDataStore)
                {
                    bool isMeasuring = mMeasureManager.mIsMeasuring;
                    if (!isMeasuring) ExecuteSessionControl(Config.PrepSession);

                    report?.Invoke(this, new ProgressEventArgs(0));
                    var requestsByDIDMap = PrepareStaticRequests(measurements);

                    int progress = 0;
                    foreach (var kv in requestsByDIDMap)
                    {
                        report?.Invoke(this, new ProgressEventArgs(++progress * 100 / requestsByDIDMap.Count));
                        if (!mMeasureManager.mMaster.Connected) return;
                        RequestDataStacked(kv.Key, kv.Value, ref delay);
                    }
                    if (!isMeasuring && mMeasureManager.mMaster.Connected)
                        ExecuteSessionControl(Config.TermSession);
                }
            }
            finally { report?.Invoke(this, new ProgressEventArgs(100)); }
        }

        private static IDictionary<ushort, List<DAQMeasurement>> PrepareStaticRequests(IEnumerable<DAQMeasurement> measurements)
        {
            Dictionary<ushort, List<DAQMeasurement>> mRequestsByDIDMap = new Dictionary<ushort, List<DAQMeasurement>>();

            //optimization: simple cache for the last measurement
            A2LMEASUREMENT cacheSubject = null;
            IList<WELSALIX_BF_BLOB.DIDType> cacheDIDs = null;

            foreach (var meas in measurements)
            {
                var m = meas.Measurement;
                if (m != cacheSubject)
                {
                    cacheSubject = m;
                    cacheDIDs = m.DIDs;
                }
                if (cacheDIDs == null) continue;

                ushort did = (ushort)cacheDIDs[meas.Index].Value;
                List<DAQMeasurement> measOnDID;
                if (!mRequestsByDIDMap.TryGetValue(did, out measOnDID)) measOnDID = mRequestsByDIDMap[did] = new List<DAQMeasurement>();
                measOnDID.Add(meas);
            }
            return mRequestsByDIDMap;
        }

        private int CountRequests(int ndx, IList<ushort> dids)
        {
            int count = 0;

            int msgLengthReq = Config.IsTxExtUsed ? 1 : 2;
            int msgLengthRes = Config.IsRxExtUsed ? 1 : 2;

            while (ndx < dids.Count)
            {
                msgLengthReq += Config.DIDSize;
                msgLengthRes += DIDOffset + DidLayouts[dids[ndx++]].Item1;
                if (count > 0)
                {
                    if (msgLengthReq > Config.MaxReqSize || msgLengthRes > Config.MaxResSize)
                        return count;
                }
                ++count;
            }

            return count;
        }

        private void PruneRequests(IDictionary<ushort, List<DAQMeasurement>> requests)
        {
            int delay = 0;
            foreach (var kv in requests.ToList())
            {
                if (!Connected || !RequestDataStacked(kv.Key, kv.Value, ref delay))
                    requests.Remove(kv.Key);
            }
        }

        private IList<MeasurementRequest> CreateRequests(IDictionary<ushort, List<DAQMeasurement>> requests)
        {
            PruneRequests(requests);

            List<MeasurementRequest> requestsList = new List<MeasurementRequest>();
            if (!mMeasureManager.mMaster.Connected) return requestsList;

            var orderedRequests = requests.OrderBy(kv => DidLayouts[kv.Key].Item1).ToDictionary(kv => kv.Key, kv => kv.Value);
            int cycle = 0;

            int next = CountRequests(cycle, orderedRequests.Keys.ToArray());
            while (next > 0 && mMeasureManager.mMaster.Connected)
            {
                int numDIDs = 1;

                int msgLengthReq = Config.IsTxExtUsed ? 1 : 2;
                int msgLengthRes = Config.IsRxExtUsed ? 1 : 2;

                bool lengthExceeded = false, isValid = false;
                IEnumerable<ushort> dids;
                do
                {
                    dids = orderedRequests.Keys.Skip(cycle).Take(numDIDs);
                    msgLengthReq += Config.DIDSize;
                    msgLengthRes += DIDOffset + DidLayouts[dids.Last()].Item1;

                    // test for static message length overflows
                    if (numDIDs > 1)
                    {
                        if (msgLengthReq > Config.MaxReqSize || msgLengthRes > Config.MaxResSize)
                        {
                            lengthExceeded = true;
                            break;
                        }
                    }

                    if (!(isValid = RequestData(dids.ToList(), out _, true)))
                        break;
                }
                while (++numDIDs <= next);

                int length = dids.ToList().Count - (lengthExceeded || isValid ? 0 : 1);

                if (length > 0)
                {
                    MeasurementRequest ar = new MeasurementRequest(RequestType.Stacked, new List<ushort>(), new List<DAQMeasurement>());
                    foreach (var req in orderedRequests.Skip(cycle).Take(length))
                    {
                        ar.Dids.Add(req.Key);
                        ar.Measurements.AddRange(req.Value);
                    }
                    requestsList.Add(ar);
                    cycle += length;
                    next = CountRequests(cycle, orderedRequests.Keys.ToArray());
                }
            }

            return requestsList;
        }

        private bool RequestData(ushort did, out byte[] data, bool reportError = true)
        {
            List<byte> req = new List<byte>() { Config.Service };
            req.AddRange(((long)did).numToArray((int)Config.DIDSize));

            if (SendCmd(req.ToArray(), out data, reportError, false))
                return data.Length > mMeasureManager.BaseDataIndex + DIDOffset;
            return false;
        }

        private bool RequestData(IEnumerable<ushort> dids, out byte[] data, bool resetError = false)
        {
            int didOffset = DIDOffset;
            int msgLengthRes = 0;

            List<byte> req = new List<byte>() { Config.Service };

            foreach (var DID in dids)
            {
                req.AddRange(((long)DID).numToArray((int)Config.DIDSize));
                msgLengthRes += DidLayouts[DID].Item1 + didOffset;
            }

            bool result = SendCmd(req.ToArray(), out data, false, false);
            if (result && data.Length < mMeasureManager.BaseDataIndex + msgLengthRes)
            {
                result = false;
                if (resetError)
                    LastUDSError = null;
            }
            return result;
        }

        private bool ExecuteRequest(MeasurementRequest request, out byte[] data)
        {
            data = null;
            switch (request.Type)
            {
                case RequestType.Stacked:
                    return RequestData(request.Dids, out data, false);
                case RequestType.Defined:
                    return RequestData(request.Dids[0], out data, false);
                case RequestType.DefinedByGM:
                    List<byte> cmd = new List<byte>() { cSID_ASAM, 1 };
                    SendCmd(cmd.ToArray(), out data, false, false);
                    return false;
                case RequestType.Periodic:
                    return false;
                default:
                    throw new NotSupportedException(request.Type.ToString());
            }
        }

        private void CreateHeadlinePrefix(BF_DYNAMIC_DID config, ushort did = 0xFFFF)
        {
            List<byte> s = new List<byte>();
            switch (config.DefineDIDFmt)
            {
                case DefineDIDFmt.CLEAR_PATCH:
                    s.AddRange(mOpenBlackListCmd);
                    if (did != 0xFFFF)
                        s.AddRange(((long)did).numToArray(2));
                    break;
                case DefineDIDFmt.DIRECT_DIDs:
                    if (did == 0xFFFF)
                        throw new ArgumentException(EmbeddedResourceLoader.GetString(5205));
                    s.Add((byte)did);
                    break;
                default:
                    throw new NotSupportedException(config.DefineDIDFmt.ToString());
            }
            SendCmd(s.ToArray(), out _, false, false);
        }

        private bool DefineDAQLayout(BF_DYNAMIC_DID bfConfig, bool localAddrMeasurmenets, ushort newID, IEnumerable<DAQMeasurement> measurements)
        {
            List<byte> msg = new List<byte>() { cINTERACTIVE_CONTROL };

            switch (bfConfig.DefineDIDFmt)
            {
                case DefineDIDFmt.CLEAR_PATCH:
                    msg.Add((byte)(localAddrMeasurmenets ? 2 : 1));
                    msg.AddRange(((long)newID).numToArray(2));
                    if (localAddrMeasurmenets) msg.Add((byte)((int)bfConfig.SizeFieldLen << 4 | (int)bfConfig.AddrFieldLen));
                    break;
                case DefineDIDFmt.CASCADING_SETUP:
                    msg.Add((byte)newID);
                    break;
                case DefineDIDFmt.DIRECT_DIDs:
                    CreateHeadlinePrefix(bfConfig, newID);
                    msg.Add((byte)newID);
                    break;
                default:
                    throw new NotSupportedException(bfConfig.DefineDIDFmt.ToString());
            }

            foreach (var req in CreateDefinedDID(bfConfig, localAddrMeasurmenets, measurements, 1))
            {
                List<byte> cmd = new List<byte>(msg);
                cmd.AddRange(req);

                if (!SendCmd(cmd.ToArray(), out _, false, false)) return false;
            }
            return true;
        }

        private static IEnumerable<Tuple<ushort, bool, List<DAQMeasurement>>> GetGroupedOrderedReqests(BF_DYNAMIC_DID config, IDictionary<ushort, List<DAQMeasurement>> requests, IEnumerable<DAQMeasurement> failedRequests)
        {
            List<Tuple<ushort, bool, List<DAQMeasurement>>> groups = new List<Tuple<ushort, bool, List<DAQMeasurement>>>();
            List<DAQMeasurement> concDayOrder = new List<DAQMeasurement>();

            foreach (var group in requests.Values)
                concDayOrder.AddRange(group);
            concDayOrder.AddRange(failedRequests);
            if (concDayOrder.Count == 0) return groups;

            for (int magnatude = Math.Min(4, concDayOrder.Max(m => m.Measurement.DataType.getSizeInByte())); magnatude > 0; magnatude /= 2)
            {
                for (int i = concDayOrder.Count - 1; i >= 0; i -= 1)
                {
                    var meas = concDayOrder[i];
                    var mm = meas.Measurement;
                    bool localAddrMeas = config.DefineDIDFmt == DefineDIDFmt.CLEAR_PATCH ? mm.DIDs == null : false;
                    int t = mm.DataType.getSizeInByte();
                    if (t == magnatude)
                    {
                        bool assigned = false;
                        foreach (var grp in groups)
                        {
                            if (config.DefineDIDFmt != DefineDIDFmt.CLEAR_PATCH || localAddrMeas == grp.Item2)
                            {
                                var sum = grp.Item3.Sum(m => m.Measurement.DataType.getSizeInByte());
                                if (sum + t <= 8 * 0x10)
                                {
                                    grp.Item3.Add(meas);
                                    if (mm.DIDs != null) concDayOrder.RemoveAt(i);
                                    assigned = true;
                                    break;
                                }
                            }
                        }
                        if (!assigned && groups.Count < config.DIDCount)
                        {
                            ushort did = (ushort)(config.DIDBase + groups.Count);
                            groups.Add(new Tuple<ushort, bool, List<DAQMeasurement>>(did, localAddrMeas, new List<DAQMeasurement>() { meas }));

                            if (mm.DIDs != null) concDayOrder.RemoveAt(i);
                        }
                    }
                }
            }

            return groups;
        }

        private IList<MeasurementRequest> CreateDynamicDIDs(BF_DYNAMIC_DID config, IDictionary<ushort, List<DAQMeasurement>> requests, IEnumerable<DAQMeasurement> addressRequests)
        {
            PruneRequests(requests);

            List<MeasurementRequest> requestsList = new List<MeasurementRequest>();
            if (!mMeasureManager.mMaster.Connected) return requestsList;
            if (config.DefineDIDFmt == DefineDIDFmt.CLEAR_PATCH)
                CreateHeadlinePrefix(config, 0xFFFF);
            try
            {
                foreach (var tuple in GetGroupedOrderedReqests(config, requests, addressRequests))
                {
                    ushort newID = tuple.Item1;
                    bool localAddrMeas = tuple.Item2;
                    if (!mMeasureManager.mMaster.Connected || !DefineDAQLayout(config, localAddrMeas, newID, tuple.Item3)) return requestsList;
                    RequestType reqType = config.PeriodicRate > 0 && requestsList.Count <= 0x2b ? RequestType.Periodic
                                        : config.DefineDIDFmt == DefineDIDFmt.CASCADING_SETUP ? RequestType.DefinedByGM
                                        : RequestType.Defined;

                    requestsList.Add(new MeasurementRequest(reqType, new List<ushort>() { newID }, tuple.Item3));
                    if (!localAddrMeas)
                    {
                        foreach (var meas in tuple.Item3)
                        {
                            requests.Values.First(g => g.Contains(meas)).Remove(meas);
                        }
                    }
                }
                AssignPeriodicRateToGroup(requestsList, config);
            }
            finally
            {
                foreach (var kv in requests.ToList())
                {
                    if (kv.Value.Count == 0) requests.Remove(kv.Key);
                }
            }
            return requestsList;
        }

        private IEnumerable<IList<byte>> CreateDefinedDID(BF_DYNAMIC_DID config, bool localAddrMeas, IEnumerable<DAQMeasurement> measurements, int maxResSize = int.MaxValue)
        {
            List<byte> rdbi = new List<byte>();
            List<List<byte>> result = new List<List<byte>> { rdbi };
            int rdbiSize = 0;
            foreach (var meas in measurements)
            {
                if (++rdbiSize > maxResSize)
                {
                    rdbiSize = 1;
                    result.Add(rdbi = new List<byte>());
                }
                byte len = (byte)meas.Measurement.DataType.getSizeInByte();
                switch (config.DefineDIDFmt)
                {
                    case DefineDIDFmt.CLEAR_PATCH:
                        if (localAddrMeas)
                        {
                            rdbi.AddRange(((long)((A2LADDRESS)meas.Measurement).Address).numToArray((int)config.AddrFieldLen));
                            rdbi.AddRange(((long)len).numToArray((int)config.SizeFieldLen));
                        }
                        else
                        {
                            uint DID = meas.Measurement.DIDs[meas.Index].Value;
                            rdbi.AddRange(((long)DID).numToArray(2));
                            rdbi.Add((byte)((A2LMEASUREMENT.GetBitOffset(DID) / 8) + 1));
                            rdbi.Add(len);
                        }
                        break;
                    case DefineDIDFmt.DIRECT_DIDs:
                        if (meas.Measurement.DIDs == null)
                        {
                            rdbi.Add(3);
                            rdbi.Add(1);
                            rdbi.Add(len);
                            rdbi.AddRange(((long)((A2LADDRESS)meas.Measurement).Address).numToArray(3));
                        }
                        else
                        {
                            rdbi.Add(Config.DIDSize);
                            uint DID = meas.Measurement.DIDs[meas.Index].Value;
                            rdbi.Add((byte)((A2LMEASUREMENT.GetBitOffset(DID) / 8) + 1));
                            rdbi.Add(len);
                            rdbi.AddRange(((long)DID).numToArray((int)Config.DIDSize));
                        }
                        break;
                    case DefineDIDFmt.CASCADING_SETUP:
                        ushort subID = (ushort)meas.Measurement.DIDs[meas.Index].Value;
                        rdbi.AddRange(((long)subID).numToArray(2));
                        break;
                    default:
                        throw new NotSupportedException(config.DefineDIDFmt.ToString());
                }
            }
            return result;
        }

        private void AssignPeriodicRateToGroup(IList<MeasurementRequest> perDyns, BF_DYNAMIC_DID config)
        {
            var heads = perDyns.Where(pd => pd.Type == RequestType.Periodic);
            List<byte> head = heads.Select(pd => (byte)pd.Dids[0]).ToList();

            if (head.Count == 0) return;
            byte service = cRDBI;
            byte pRate = (byte)config.PeriodicRate;
            if (config.DefineDIDFmt == DefineDIDFmt.CASCADING_SETUP) { service = cSID_ASAM; pRate = (byte)(pRate + 1); }
            List<byte> periodicReq = new List<byte>() { service, pRate };
            periodicReq.AddRange(head);

            if (!SendCmd(periodicReq.ToArray(), out _, false, false))
            {
                heads.All(p =>
                {
                    p.Type = config.DefineDIDFmt == DefineDIDFmt.CASCADING_SETUP ? RequestType.DefinedByGM : RequestType.Defined;
                    return true;
                });
            }
        }

        private sealed partial class LogByIdMeasManager : MeasConfigManager<WELSALIX_LOG_BY_IDENTIFIER>
        {
            private int mLastTesterPresent;

            public LogByIdMeasManager(LogByIdMaster master) : base(master, new LogByIdDataStore())
            {
            }

            protected internal override int BaseDataIndex { get { return 0; } }

            public override bool StartMeasurements()
            {
                bool result = base.StartMeasurements();
                BF_DYNAMIC_DID config = mMaster.Config.getNode<BF_DYNAMIC_DID>(false);
                if (config != null)
                {
                    switch (config.DefineDIDFmt)
                    {
                        case DefineDIDFmt.CLEAR_PATCH:
                        case DefineDIDFmt.DIRECT_DIDs:
                            if (config.PeriodicRate > 0)
                                mMaster.CANProvider.registerClient(config.PeriodicID, new EventHandler<CANEventArgs>(OnPeriodicFrame));
                            break;
                        case DefineDIDFmt.CASCADING_SETUP:
                            mMaster.CANProvider.registerClient(config.PeriodicID, new EventHandler<CANEventArgs>(OnPeriodicFrame));
                            break;
                    }
                }
                return result;
            }

            public override bool StopMeasurements()
            {
                mMaster.CANProvider.unregisterClient(new EventHandler<CANEventArgs>(OnPeriodicFrame));
                return base.StopMeasurements();
            }

            public override bool GetRawValue(A2LMEASUREMENT measurement, int x, int y, out double rawValue)
            {
                rawValue = 0;
                if (!mIsMeasuring) return false;
                lock (mMeasDataStore)
                {
                    DATA_TYPE dataType = measurement.DataType;
                    int index = x > 0 || y > 0 ? y * measurement.MatrixDim[0] + x : 0;
                    WELSALIX_BF_BLOB.DIDType[] dids = measurement.DIDs;
                    if (dids == null || index >= dids.Length) return false;
                    byte[] data;
                    if (!mMeasDataStore.MeasData.TryGetValue(dids[index].Value, out data) || data == null) return false;
                    BYTEORDER_TYPE byteOrder = (RequestMode)mMaster.Config.Service == RequestMode.REQ_SERVICE_STACKED_DID ? BYTEORDER_TYPE.MSB_FIRST : measurement.ByteOrder;
                    rawValue = bravelia.Helpers.Extensions.getSingleRawValue(data, 0, dataType, byteOrder, measurement.BitMask, 1);
                }
                return true;
            }

            public override void ConfigureRecorder(MDFWriter recorder)
            {
                lock (mMeasDataStore)
                {
                    mMaxBlockSize = GetMaxRecBlockSize(recorder.Type);
                    long blockSize = 0;
                    int recordId = 0;
                    List<A2LMEASUREMENT> block = new List<A2LMEASUREMENT>();
                    foreach (var request in ((LogByIdDataStore)mMeasDataStore).PendingRequests)
                    {
                        foreach (var meas in request.Measurements)
                        {
                            A2LMEASUREMENT m = meas.Measurement;
                            int size = m.DataType.getSizeInByte();
                            if (blockSize + size > mMaxBlockSize)
                            {
                                recorder.addMeasurements(recordId++, block, 0, null);
                                block.Clear();
                                blockSize = 0;
                            }
                            blockSize += size;
                            block.Add(m);
                        }
                        if (block.Count > 0)
                        {
                            recorder.addMeasurements(recordId++, block, 0, null);
                            block.Clear();
                            blockSize = 0;
                        }
                    }
                    mRecordStart = TimeBase.ElapsedDAQSeconds;
                }
            }

            protected internal override int RequestData(List<byte> blockMem)
            {
                int errors = 0;
                int requestCount = 0;
                IList<MeasurementRequest> requests;
                lock (mMeasDataStore)
                {
                    requests = ((LogByIdDataStore)mMeasDataStore).PendingRequests.ToList();
                    if (mCancelEvent == null || mCancelEvent.WaitOne(0)) return 0;
                }
                LogByIdMaster master = (LogByIdMaster)mMaster;
                foreach (var request in requests)
                {
                    int tick = Environment.TickCount;
                    TimeSpan start = TimeBase.Elapsed;
                    requestCount += request.Type == RequestType.Periodic ? 0 : 1;
                    byte[] data;
                    if (!master.ExecuteRequest(request, out data))
                    {
                        if (request.Type == RequestType.Periodic)
                        {
                            if (errors == 0 && tick - mLastTesterPresent > mMaster.Config.TesterPresentCycle)
                            {
                                mLastTesterPresent = tick;
                                mMaster.ExecuteTesterPresent(false);
                            }
                            ++errors;
                        }
                        else
                        {
                            if (!mIsFirstCycleComplete)
                            {
                                foreach (var meas in request.Measurements)
                                    mMaster.CANProvider.FailedMeasurements.Add(meas);
                            }
                            ++errors;
                        }
                    }
                    else
                    {
                        RestrictBusLoad(start);
                        mLastTesterPresent = tick;
                        lock (mMeasDataStore)
                        {
                            if (mCancelEvent == null || mCancelEvent.WaitOne(0)) return 0;
                            if (!ProcessResponse(blockMem, ref errors, request, data)) return requestCount;
                        }
                    }
                }
                return requestCount;
            }

            internal sealed class LogByIdDataStore : MeasDataStoreBase<WELSALIX_LOG_BY_IDENTIFIER>
            {
                public List<MeasurementRequest> PendingRequests = new List<MeasurementRequest>();

                public override void Initialize(IList<DAQMeasurement> measurements, WelsaLixMaster<WELSALIX_LOG_BY_IDENTIFIER> master)
                {
                    MeasData.Clear();
                    PendingRequests.Clear();
                    bool isAddressAllowed = master.Config.IsAddressAllowed();
                    IList<DAQMeasurement> addressRequests = new List<DAQMeasurement>();
                    IList<DAQMeasurement> didRequests = new List<DAQMeasurement>();
                    int maxDID = 1 << (master.Config.DIDSize * 8);
                    for (int i = measurements.Count - 1; i >= 0; i -= 1)
                    {
                        DAQMeasurement meas = measurements[i];
                        A2LMEASUREMENT m = meas.Measurement;
                        int arraySize = m.getArraySize();
                        WELSALIX_BF_BLOB.DIDType[] dids = m.DIDs;
                        if (dids == null || dids.Length < arraySize || (ushort)dids[meas.Index].Value >= maxDID)
                        {
                            if (isAddressAllowed && ((A2LADDRESS)m).Address != uint.MaxValue)
                            {
                                addressRequests.Add(meas);
                                measurements.RemoveAt(i);
                            }
                        }
                        else
                        {
                            didRequests.Add(meas);
                            measurements.RemoveAt(i);
                        }
                    }
                    LogByIdMaster logByIdMaster = (LogByIdMaster)master;
                    var requests = PrepareStaticRequests(didRequests);
                    BF_DYNAMIC_DID config = master.Config.getNode<BF_DYNAMIC_DID>(false);
                    if (config != null)
                        PendingRequests.AddRange(logByIdMaster.CreateDynamicDIDs(config, requests, addressRequests));
                    PendingRequests.AddRange(logByIdMaster.CreateRequests(requests));
                    foreach (var request in PendingRequests)
                    {
                        foreach (var meas in request.Measurements)
                            MeasData[GetDataKey(meas)] = null;
                    }
                }

                public override void FillDebugLog(DebugLog log)
                {
                    foreach (var request in PendingRequests)
                    {
                        foreach (var meas in request.Measurements)
                        {
                            uint key = GetDataKey(meas);
                            byte[] data;
                            MeasData.TryGetValue(key, out data);
                            log.Add(meas, data);
                        }
                    }
                }
            }
        }
    }
}
