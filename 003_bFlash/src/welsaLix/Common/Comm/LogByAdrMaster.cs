/*
 * Sets up a log-by-address bootloader master: connecting unlocks the diagnostic firewall and then
 * sends a tester-present, and the constructor installs a nested response manager. The manager sets
 * where measurement data starts in each response and can reverse payload bytes in place. Its data
 * store groups measurements into memory ranges capped by the largest allowed response, keys each
 * measured element by its address, and builds one request per range. The debug log reads values
 * back through that same address key.
 */
using bravelia.ASAP2;
using bravelia.ASAP2.WELSALIX;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welsaLix.Common.Comm
{
    /// <summary>
    /// Protocol provider for a b-flash bootloader with logging by address
    /// </summary>
    public sealed class LogByAdrMaster : WelsaLixMaster<WELSALIX_LOG_BY_ADDRESS>
    {
        /// <summary>
        /// Default ctor
        /// </summary>
        /// <param name="canProvider">The desired dal</param>
        /// <param name="bfConfig">The welsalix configuration</param>
        /// <param name="onConnectionStateChanged">Delegate to handle state changes</param>
        public LogByAdrMaster(welsaLixCAN canProvider, WELSALIX_LOG_BY_ADDRESS bfConfig, EventHandler onConnectionStateChanged = null)
            : base(canProvider, bfConfig)
        {
            // The response manager is built here, so it exists before any connection is made.
            mMeasureManager = new LogByAdrResponseManager(this);
            if (onConnectionStateChanged != null)
                ConnectionStateChanged += onConnectionStateChanged;
        }

        #region implement/override

        public override bool Connect()
        {
            // The firewall unlock runs before the tester-present, and the tester-present result
            // alone decides whether Connect returns true or false.
            DiagnosticFirewallUnlock();
            return ExecuteTesterPresent(false);
        }

        #endregion implement/override

        #region private types

        private sealed class LogByAdrResponseManager : WelsaLixMaster<WELSALIX_LOG_BY_ADDRESS>.MeasConfigManager<WELSALIX_LOG_BY_ADDRESS>
        {
            private int nBaseDataIndex;

            public LogByAdrResponseManager(LogByAdrMaster master) : base(master, new LogByAdrDataStore())
            {
                // The index starts at 0 and moves past the echoed address field when responses
                // carry one; with a 4-byte address field, data begins at index 4.
                if (master.Config.AdrInResponse)
                    nBaseDataIndex += mMaster.Config.AddrFieldLen;
            }

            #region protected

            protected internal override int BaseDataIndex => nBaseDataIndex;

            /// <summary>
            /// When reversal is off, the response is left unchanged; otherwise the bytes from
            /// offset to the end are reversed in place.
            /// </summary>
            protected internal override void PrepareDataResponse(int offset, byte[] responseBytes)
            {
                // reverse the payload:
                if (!mMaster.Config.IsPayloadReversed)
                    return;

                // With a 6-byte response and offset 2, bytes 2 to 5 are reversed; Skip, Take and
                // ToArray build a separate copy, so the copy back does not read bytes it has
                // already overwritten.
                var length = responseBytes.Length - offset;
                Buffer.BlockCopy(
                    responseBytes.Skip(offset).Take(length).Reverse().ToArray(),
                    0,
                    responseBytes,
                    offset,
                    length
                    );
            }

            #endregion

            internal sealed class LogByAdrDataStore : WelsaLixMaster<WELSALIX_LOG_BY_ADDRESS>.MeasDataStoreBase<WELSALIX_LOG_BY_ADDRESS>
            {
                public override void Initialize(IList<DAQMeasurement> measurements, WelsaLixMaster<WELSALIX_LOG_BY_ADDRESS> master)
                {
                    MeasData.Clear();
                    Requests.Clear();

                    // SizeFieldLen bytes hold SizeFieldLen×8 bits, so a 1-byte size field allows
                    // at most 255; the smaller of that and MaxResSize applies.
                    var maxSize = (uint)Math.Min(master.Config.MaxResSize,
                        (1L << (master.Config.SizeFieldLen << 3)) - 1
                        );
                    // An echoed address takes room in the response, so it is subtracted from the
                    // space left for data.
                    if (master.Config.AdrInResponse)
                        maxSize -= master.Config.AddrFieldLen;

                    var mmrList = new MeasMemoryRangeList(maxSize);
                    foreach (var meas in measurements)
                        mmrList.Add(new MeasMemoryRange(meas));
                    mmrList.Reduce();

                    foreach (var mmr in mmrList)
                    {
                        foreach (var meas in mmr.Measurements)
                        {
                            var measSize = meas.Measurement.DataType.getSizeInByte();
                            // The key is element address: base 0x1000, index 3, 2-byte type gives
                            // 0x1006; the value stays null until data arrives.
                            MeasData[(uint)(meas.Measurement.Address + (meas.Index * measSize))] = null;
                        }
                        Requests.Add(new Tuple<IEnumerable<MeasMemoryRange>, byte[]>(
                            new List<MeasMemoryRange> { mmr },
                            nw(mmr, master.Config)
                        ));
                    }

                    // The caller's list is emptied once its entries are taken into ranges.
                    measurements.Clear();
                }

                public override void FillDebugLog(DebugLog log)
                {
                    foreach (var request in Requests)
                    {
                        foreach (var mmr in request.Item1)
                        {
                            foreach (var meas in mmr.Measurements)
                            {
                                var measurement = meas.Measurement;
                                byte[] value;
                                // A missing key leaves value null, and that null is what gets
                                // logged.
                                MeasData.TryGetValue(
                                    (uint)(measurement.Address + (meas.Index * measurement.DataType.getSizeInByte())),
                                    out value
                                    );
                                log.Add(meas, value);
                            }
                        }
                    }
                }
            }
        }

        #endregion
    }
}
