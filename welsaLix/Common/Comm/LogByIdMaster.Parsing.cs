// The half of LogByIdMaster (welsaLix.Common.Comm) the first commit lacks: its command tables, the read of one
// static DID with its record layout, the key of a value, and the parsing of responses and periodic frames.
using System;
using System.Collections.Generic;
using System.Linq;
using bravelia.ASAP2;
using bravelia.ASAP2.WELSALIX;
using bravelia.Comm.CAN;
using bravelia.Helpers;

namespace welsaLix.Common.Comm
{
    public sealed partial class LogByIdMaster
    {
        static LogByIdMaster()
        {
            // 0x2C 03 [DID]: clear the dynamically defined DID (all of them without a DID)
            mOpenBlackListCmd = new byte[] { cINTERACTIVE_CONTROL, cSFID_DEFINE_DID_NRC };
            mClearBlackListCmd = new byte[] { cINTERACTIVE_CONTROL, cSFID_CLEAR_BLACKLIST };
            // identifiers whose record is the support bitmap of the next 32 (bit 31: +1 … bit 0: the next bitmap)
            mStackingDIDs = new byte[] { 0x00, 0x20, 0x40, 0x60, 0x80, 0xA0, 0xC0, 0xE0 };
        }

        /// <summary>
        /// Reads one static DID: keeps its record length and measurements (DidLayouts) and the values of the
        /// measurements in it. delay: adds the milliseconds the request took. False if the ECU does not give the DID.
        /// </summary>
        private bool RequestDataStacked(ushort did, List<DAQMeasurement> measurements, ref int delay)
        {
            int start = Environment.TickCount;
            byte[] data;
            bool passed = RequestData(did, out data, false);
            delay += Environment.TickCount - start;
            if (!passed)
                return false;

            int offset = mMeasureManager.BaseDataIndex;
            if (DIDOffset > 0 && (ushort)data.arrayToNum(ref offset, Config.DIDSize) != did)
                return false;
            DidLayouts[did] = new Tuple<int, IList<DAQMeasurement>>(data.Length - offset, measurements);
            var store = mMeasureManager.mMeasDataStore.MeasData;
            foreach (var meas in measurements)
            {
                byte[] value = LogByIdMeasManager.ExtractValue(data, offset + A2LMEASUREMENT.GetBitOffset(LogByIdMeasManager.GetDataKey(meas)) / 8, meas);
                if (value != null)
                    store[LogByIdMeasManager.GetDataKey(meas)] = value;
            }
            return true;
        }

        private sealed partial class LogByIdMeasManager
        {
            private readonly List<byte> mPeriodicBlockMem = new List<byte>();

            /// <summary>Key of an element's value: its DID (bit offset in the upper 16 bits), else its address.</summary>
            internal static uint GetDataKey(DAQMeasurement meas)
            {
                var m = meas.Measurement;
                var dids = m.DIDs;
                if (dids != null && meas.Index < dids.Length)
                    return dids[meas.Index].Value;
                return (uint)(m.Address + meas.Index * m.DataType.getSizeInByte());
            }

            /// <summary>The element's bytes at position of the data, null if the data is too short.</summary>
            internal static byte[] ExtractValue(byte[] data, int position, DAQMeasurement meas)
            {
                int size = meas.Measurement.DataType.getSizeInByte();
                if (position < 0 || position + size > data.Length)
                    return null;
                var value = new byte[size];
                Buffer.BlockCopy(data, position, value, 0, size);
                return value;
            }

            /// <summary>Record groups a request's values take (split as ConfigureRecorder splits them).</summary>
            private int CountRecordGroups(MeasurementRequest request)
            {
                int groups = 0, size = 0;
                foreach (var meas in request.Measurements)
                {
                    int unit = meas.Measurement.DataType.getSizeInByte();
                    if (size > 0 && size + unit > mMaxBlockSize)
                    {
                        ++groups;
                        size = 0;
                    }
                    size += unit;
                }
                return size > 0 ? groups + 1 : groups;
            }

            /// <summary>
            /// Takes the values of a request's response: stacked DIDs one after another (each with its echo if the
            /// configuration has DIDInResponse, then its record), a defined DID as the defined measurements one after
            /// another. Keeps them and raises them in the request's record groups. False (errors + 1) if the response
            /// does not fit the request.
            /// </summary>
            private bool ProcessResponse(List<byte> blockMem, ref int errors, MeasurementRequest request, byte[] data)
            {
                var master = (LogByIdMaster)mMaster;
                int didSize = master.Config.DIDSize;
                var values = new Dictionary<DAQMeasurement, byte[]>();
                int pos = BaseDataIndex;
                if (request.Type == RequestType.Stacked)
                {
                    foreach (ushort did in request.Dids)
                    {
                        if (master.DIDOffset > 0 && (pos + didSize > data.Length || (ushort)data.arrayToNum(ref pos, didSize) != did))
                        {
                            ++errors;
                            return false;
                        }
                        foreach (var meas in request.Measurements)
                        {
                            uint key = GetDataKey(meas);
                            if ((ushort)key == did)
                                values[meas] = ExtractValue(data, pos + A2LMEASUREMENT.GetBitOffset(key) / 8, meas);
                        }
                        pos += master.DidLayouts[did].Item1;
                    }
                }
                else
                {
                    if (request.Type == RequestType.Defined)
                        pos += master.DIDOffset;
                    foreach (var meas in request.Measurements)
                    {
                        values[meas] = ExtractValue(data, pos, meas);
                        pos += meas.Measurement.DataType.getSizeInByte();
                    }
                }
                if (values.Values.Any(v => v == null))
                {
                    ++errors;
                    return false;
                }

                var time = TimeBase.ElapsedDAQSeconds - mRecordStart;
                var requests = ((LogByIdDataStore)mMeasDataStore).PendingRequests;
                int recGroup = requests.TakeWhile(r => r != request).Sum(CountRecordGroups);
                blockMem.Clear();
                foreach (var meas in request.Measurements)
                {
                    var value = values[meas];
                    mMeasDataStore.MeasData[GetDataKey(meas)] = value;
                    if (blockMem.Count > 0 && blockMem.Count + value.Length > mMaxBlockSize)
                    {
                        mMaster.RaiseOnValuesReceived(recGroup++, time, blockMem.ToArray());
                        blockMem.Clear();
                    }
                    blockMem.AddRange(value);
                }
                if (blockMem.Count > 0)
                {
                    mMaster.RaiseOnValuesReceived(recGroup, time, blockMem.ToArray());
                    blockMem.Clear();
                }
                return true;
            }

            /// <summary>A periodic frame: its first byte names the DID (low byte), the rest is the DID's record.</summary>
            private void OnPeriodicFrame(object sender, CANEventArgs e)
            {
                var frame = e.Frame?.Data;
                if (frame == null || frame.Length < 2 || !mIsMeasuring)
                    return;
                lock (mMeasDataStore)
                {
                    var request = ((LogByIdDataStore)mMeasDataStore).PendingRequests.FirstOrDefault(r =>
                        (r.Type == RequestType.Periodic || r.Type == RequestType.DefinedByGM) && (byte)r.Dids[0] == frame[0]);
                    if (request == null)
                        return;
                    int errors = 0;
                    ProcessResponse(mPeriodicBlockMem, ref errors, request, frame.Skip(1).ToArray());
                }
            }
        }
    }
}
