/*
 * Opens, runs and closes a CAN channel on a hardware interface, following the CANProvider
 * contract. open() makes the interface reconnect and reset, checks the supply voltage, and can
 * power the target in bench mode. It then either sets up ISO-TP flow control for a
 * WELSALIX_BASE_CONFIG tag or starts a plain CAN channel. StartChannel sets the classic or CAN FD
 * bit rate, opens all receive filters and calls base.start(). send and onReceive work only while
 * the volatile open flag is set, and they close the channel on hardware errors.
 */
namespace welsaLix.Common.Comm
{
    using welsaLix.Hardware.Global;
    using welsaLix.Hardware.UCI.Base;
    using welsaLix.Hardware.UCI.Communication;
    using welsaLix.Hardware.UCI.InputOutput;
    using bravelia.ASAP2;
    using bravelia.ASAP2.WELSALIX;
    using bravelia.ASAP2.CCP;
    using bravelia.ASAP2.XCP;
    using bravelia.Comm.CAN;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows.Controls;

    public sealed class welsaLixCAN : CANProvider
    {
        private string channelName;
        private bool useCanFd;
        /// <summary>
        /// Volatile so that a close() made on one thread is seen by send and onReceive on another
        /// without taking a lock.
        /// </summary>
        private volatile bool isOpen;
        /// <summary>
        /// Object on which GetResourceStr is called to build the localized text of every exception
        /// thrown here.
        /// </summary>
        private readonly object control;
        private bool useBenchMode;
        private DebugLog log;
        private readonly IList<DAQMeasurement> failedMeasurements = new List<DAQMeasurement>();
        private double currentRate = ResourceRegistry.rp(0);

        public welsaLixCAN(object ctrl)
        {
            this.control = ctrl;
        }

        public bool UseBenchMode
        {
            get { return this.useBenchMode; }
            set { this.useBenchMode = value; }
        }

        public IList<DAQMeasurement> FailedMeasurements
        {
            get { return this.failedMeasurements; }
        }

        public DebugLog Log
        {
            get { return this.log; }
            set { this.log = value; }
        }

        public double CurrentRate
        {
            get { return this.currentRate; }
            internal set { this.currentRate = value; }
        }

        public override bool isAvailable()
        {
            return this.isOpen;
        }

        /// <summary>
        /// Throws on the first of three threshold tests the voltage fails and returns quietly when
        /// it lies in the accepted band.
        /// </summary>
        private void CheckSupplyVoltage(uint voltage)
        {
            // The two lower tests run in order, so a voltage below both thresholds gets the first
            // message, not the second.
            if (voltage < (uint)ResourceRegistry.rm(51))
            {
                // The raw reading is divided by a registry factor before it goes into the message,
                // so the text shows a scaled value rather than the ADC units.
                throw new Exception(this.control.GetResourceStr(EmbeddedResourceLoader.ri(5705), voltage / ResourceRegistry.rp(5), null, null, null));
            }
            else if (voltage < (uint)ResourceRegistry.rm(52))
            {
                throw new Exception(this.control.GetResourceStr(EmbeddedResourceLoader.ri(5714), voltage / ResourceRegistry.rp(5), null, null, null));
            }
            else if (voltage > (uint)ResourceRegistry.rm(53))
            {
                throw new Exception(this.control.GetResourceStr(EmbeddedResourceLoader.ri(5688), voltage / ResourceRegistry.rp(5), null, null, null));
            }
        }

        /// <summary>
        /// Builds a CanBaudrate.CAN_BAUDRATE_FD member name from the configured nominal rate and
        /// the A2L data-phase rate, then parses it.
        /// </summary>
        private bool TryGetFdBaudrate(A2LXCP_CAN_FD canFd, out CanBaudrate.CAN_BAUDRATE_FD baudrate)
        {
            int kbaud = (int)mConfig.Baudrate / ResourceRegistry.rm(30);
            // scaled decides which unit text and which divisor the nominal part of the name uses.
            bool scaled = (kbaud < ResourceRegistry.rm(30) ? 1 : 0) == ResourceRegistry.rm(1);
            string nominalPart = string.Format(EmbeddedResourceLoader.ri(5633), scaled ? kbaud / ResourceRegistry.rm(30) : kbaud, scaled ? EmbeddedResourceLoader.ri(5656) : EmbeddedResourceLoader.ri(5662));
            string dataPart = string.Format(EmbeddedResourceLoader.ri(5653), canFd.DataTransferBaudrate / (uint)ResourceRegistry.rm(54));
            // Enum.TryParse is called with ignoreCase false, so the built name must match a member
            // name exactly. If it does not, the method returns false and StartChannel throws.
            return Enum.TryParse(EmbeddedResourceLoader.ri(5651) + nominalPart + EmbeddedResourceLoader.ri(5870) + dataPart, false, out baudrate);
        }

        /// <summary>
        /// configure false skips bit-rate setup and only applies filters and starts the base
        /// provider.
        /// </summary>
        private void StartChannel(bool configure = true)
        {
            byte channel = (byte)this.mConfig.Channel;
            // channelName is assigned only here, and send and onReceive pass it by reference into
            // every CANFrame.
            this.channelName = string.Format(EmbeddedResourceLoader.ri(5860), channel);
            if (configure)
            {
                // useCanFd is cleared first and only replaced after SetBaudrate_FD succeeds, so
                // send builds classic frames unless FD setup worked.
                this.useCanFd = ResourceRegistry.rm(1) != 0;
                A2LXCP_CAN_FD canFd = (this.mConfig.Tag as A2LNODE).getNode<A2LXCP_CAN_FD>(ResourceRegistry.rm(1) != 0);
                // An A2LXCP_CAN_FD node under the configuration tag selects the FD path. Without
                // one, the classic baud rate is set from mConfig.Baudrate.
                if (canFd != null)
                {
                    CanBaudrate.CAN_BAUDRATE_FD fdBaudrate;
                    if (TryGetFdBaudrate(canFd, out fdBaudrate) == false)
                    {
                        throw new Exception(this.control.GetResourceStr(EmbeddedResourceLoader.ri(5837), this.mConfig.Baudrate, canFd.DataTransferBaudrate, null, null));
                    }
                    uint result = CAN.SetBaudrate_FD(fdBaudrate, channel);
                    if (result != 0)
                    {
                        throw new Exception(this.control.GetResourceStr(EmbeddedResourceLoader.ri(5842), this.mConfig.Baudrate, canFd.DataTransferBaudrate, result, null));
                    }
                    else
                    {
                        this.useCanFd = ResourceRegistry.rm(4) != 0;
                    }
                }
                else
                {
                    uint result = CAN.SetConfiguration((CAN.Parameter)ResourceRegistry.rm(4), (uint)(int)this.mConfig.Baudrate, channel);
                    if (result != 0)
                    {
                        throw new Exception(this.control.GetResourceStr(EmbeddedResourceLoader.ri(5813), this.mConfig.Baudrate, result, null, null));
                    }
                }
            }
            // Filters are applied even when configure is false.
            uint filterResult = CAN.SetFiltersAcceptAll(channel);
            if (filterResult != 0)
            {
                throw new Exception(this.control.GetResourceStr(EmbeddedResourceLoader.ri(5762), filterResult, null, null, null));
            }
            // base.start() runs last, after bit rate and filters are in place.
            base.start();
        }

        /// <summary>
        /// Returns true when the channel is ready and throws with a localized message when any
        /// hardware step fails. isOpen then stays false.
        /// </summary>
        public override bool open(CANConfiguration config)
        {
            this.mConfig = config;
            // BusId is rebuilt on every call, even when the channel is already open and the method
            // returns early.
            this.mConfig.BusId = string.Format(EmbeddedResourceLoader.ri(5482), mType, mConfig.Channel + ResourceRegistry.rm(4));
            if (isAvailable())
            {
                return ResourceRegistry.rm(4) != 0;
            }
            // The interface must reconnect within the timeout and then reset before any voltage is
            // read.
            uint result = General.WaitForReconnection((uint)ResourceRegistry.rm(55));
            if (result != 0)
            {
                throw new Exception(this.control.GetResourceStr(EmbeddedResourceLoader.ri(5496), result, null, null, null));
            }
            result = General.SoftwareReset();
            if (result != 0)
            {
                throw new Exception(this.control.GetResourceStr(EmbeddedResourceLoader.ri(5496), result, null, null, null));
            }
            uint voltage;
            result = ADC.GetAdcVoltage((ADC.Position)ResourceRegistry.rm(17), out voltage);
            if (result != 0)
            {
                throw new Exception(this.control.GetResourceStr(EmbeddedResourceLoader.ri(5440), result, null, null, null));
            }
            WELSALIX_BASE_CONFIG baseConfig = this.mConfig.Tag as WELSALIX_BASE_CONFIG;
            // In bench mode the first reading is checked, and the target is powered with a PWM
            // ramp. The ramp length comes from the config, or a registry default when the tag is
            // not a WELSALIX_BASE_CONFIG. The method then sleeps before the next reading.
            if (this.UseBenchMode)
            {
                this.CheckSupplyVoltage(voltage);
                result = GPIO.PowerTargetPwm((uint)(baseConfig != null ? (int)baseConfig.PWMRampLength : ResourceRegistry.rm(56)));
                if (result != 0)
                {
                    throw new Exception(this.control.GetResourceStr(EmbeddedResourceLoader.ri(5415), result, null, null, null));
                }
                Thread.Sleep(ResourceRegistry.rm(30));
            }
            // A second ADC position is read and checked in every mode, after any bench-mode
            // power-up.
            result = ADC.GetAdcVoltage((ADC.Position)ResourceRegistry.rm(8), out voltage);
            if (result != 0)
            {
                throw new Exception(this.control.GetResourceStr(EmbeddedResourceLoader.ri(5440), result, null, null, null));
            }
            this.CheckSupplyVoltage(voltage);
            if (baseConfig != null)
            {
                // ISO-TP path: the bit rate comes from the base config, not from mConfig.
                result = IsoTp.SetConfiguration((IsoTp.Parameter)ResourceRegistry.rm(4), baseConfig.Baudrate);
                if (result != 0)
                {
                    throw new Exception(this.control.GetResourceStr(EmbeddedResourceLoader.ri(5430), result, null, null, null));
                }
                uint txId = baseConfig.GetTxId();
                // The extended-address filter is used when either the TX or the RX side uses an
                // extension. The padding flag passed on is derived from NoPadding.
                result = baseConfig.IsTxExtUsed || baseConfig.IsRxExtUsed ? IsoTp.SetExtFlowControlFilter(txId, (byte)baseConfig.GetTxExt(), baseConfig.RxId, (byte)baseConfig.RxExt, (baseConfig.NoPadding ? 1 : 0) == ResourceRegistry.rm(1)) : IsoTp.SetFlowControlFilter(txId, baseConfig.RxId, (baseConfig.NoPadding ? 1 : 0) == ResourceRegistry.rm(1));
                if (result != 0)
                {
                    throw new Exception(this.control.GetResourceStr(EmbeddedResourceLoader.ri(5407), txId, baseConfig.RxId, result, null));
                }
                // Separator time is configured only for WELSALIX_LOG_BY_PATCH configurations.
                if (baseConfig is WELSALIX_LOG_BY_PATCH)
                {
                    result = IsoTp.SetConfiguration((IsoTp.Parameter)ResourceRegistry.rm(57), baseConfig.SeparatorTime);
                    if (result != 0)
                    {
                        throw new Exception(this.control.GetResourceStr(EmbeddedResourceLoader.ri(5601), result, null, null, null));
                    }
                }
                // The raw CAN channel is started on this path only when the periodic-rate test
                // passes. It compares the dynamic DID's PeriodicRate with a registry threshold,
                // and a registry flag stands in when no BF_DYNAMIC_DID node exists.
                BF_DYNAMIC_DID dynamicDid = (baseConfig as A2LNODE).getNode<BF_DYNAMIC_DID>(ResourceRegistry.rm(1) != 0);
                bool hasPeriodicRate = dynamicDid == null ? ResourceRegistry.rm(1) != 0 : (int)dynamicDid.PeriodicRate > ResourceRegistry.rm(1);
                if (hasPeriodicRate)
                {
                    StartChannel(ResourceRegistry.rm(1) != 0);
                }
            }
            else
            {
                // Non-ISO-TP path: starts the channel with bit-rate setup, switches the relay in
                // bench mode, then waits a fixed time.
                this.StartChannel(ResourceRegistry.rm(4) != 0);
                if (this.UseBenchMode)
                {
                    result = GPIO.SetRelay(ResourceRegistry.rm(4) != 0);
                    if (result != 0)
                    {
                        throw new Exception(this.control.GetResourceStr(EmbeddedResourceLoader.ri(5572), result, null, null, null));
                    }
                }
                Thread.Sleep(ResourceRegistry.rm(24));
            }
            // Set only after every step succeeded, so send and onReceive stay inactive until then.
            this.isOpen = ResourceRegistry.rm(4) != 0;
            return this.isOpen;
        }

        public override void close()
        {
            if (this.isOpen == false)
                return;
            // The flag is cleared first, so concurrent send or onReceive calls stop using the
            // channel at once.
            this.isOpen = ResourceRegistry.rm(1) != 0;
            uint result = (uint)ResourceRegistry.rm(1);
            // Only CCP and XCP configuration tags get the relay switch and the wait. Every tag
            // reaches AskForInterfaceClose.
            switch (this.mConfig.Tag)
            {
                case A2LCCP_TP_BLOB _:
                case A2LXCP_MEDIA _:
                    if (this.UseBenchMode)
                    {
                        result = GPIO.SetRelay(ResourceRegistry.rm(1) != 0);
                    }
                    Thread.Sleep(ResourceRegistry.rm(24));
                    break;
            }
            General.AskForInterfaceClose();
        }

        /// <summary>
        /// Returns the number of bytes queued. When the channel is closed or sending fails, it
        /// returns a registry value instead.
        /// </summary>
        public override int send(uint canID, byte[] data, bool sendAsCAN20 = false)
        {
            if (this.isOpen == false)
                return ResourceRegistry.rm(1);
            // The frame type follows useCanFd, as decided by StartChannel. sendAsCAN20 is not
            // consulted.
            uint result = CAN.SendMessage(new CanMessage(canID, data, useCanFd), (uint)ResourceRegistry.rm(30), (byte)this.mConfig.Channel);
            if (result != 0)
            {
                // Any non-zero send result closes the whole channel, so later sends return without
                // touching the hardware until open() is called again.
                this.close();
                return ResourceRegistry.rm(1);
            }
            // Each frame that was sent is reported to the base provider through hasSent, tagged
            // with the channel name.
            base.hasSent(new CANFrame(ref this.channelName, canID, data, ResourceRegistry.rm(4) != 0, ResourceRegistry.rm(1) != 0));
            return data.Length;
        }

        /// <summary>
        /// Polls once without blocking. On success it fills frame and returns a registry value.
        /// Otherwise frame stays null and it returns -1.
        /// </summary>
        public override int onReceive(out CANFrame frame)
        {
            frame = null;
            if (this.isOpen == false)
                return -1;
            CanMessage message;
            uint result = CAN.ReadMessageNoTimeout(out message, (uint)ResourceRegistry.rm(30), (byte)this.mConfig.Channel);
            if (result == 0)
            {
                frame = new CANFrame(ref this.channelName, message.Identifier, message.Payload, ResourceRegistry.rm(1) != 0, ResourceRegistry.rm(1) != 0);
                return ResourceRegistry.rm(1);
            }
            // This single result code returns -1 and keeps the channel open.
            if ((int)result == ResourceRegistry.rm(37))
            {
                return -1;
            }
            // Every other read error closes the channel before returning -1.
            this.close();
            return -1;
        }
    }
}
