/*
 * Tracks the hardware interface's connection, serial number, supply readings and firmware-flash
 * progress, and exposes them as display strings for data binding. A caller polls Update
 * repeatedly; each call advances one step of a sequence: open the device, flash firmware if
 * required, connect, then refresh ADC readings. Property setters raise PropertyChanged and the
 * matching plain event, so listeners see each change as it happens. FlashFirmware drives the
 * bootloader through its init, erase, program and verify steps, and reports every stage through
 * the progress properties. A failed flash latches a flag that stops all later Update work.
 */
using System;
using System.ComponentModel;
using System.Threading;
using welsaLix.Hardware.UCI.InputOutput;

namespace welsaLix.Hardware.UCI.Base
{
        public class InterfaceStatus : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts null, unlike the three plain events, so every raise must copy the field and
        /// null-check it, as OnPropertyChanged does.
        /// </summary>
        private PropertyChangedEventHandler propertyChanged;
        /// <summary>
        /// Seeded with an empty delegate so setters can invoke these events directly. No subscriber
        /// can remove the seed, so the field never becomes null.
        /// </summary>
        private EventHandler serialUpdated = delegate { };
        private EventHandler firmwareStatusUpdated = delegate { };
        private EventHandler firmwareFlashProgressionUpdated = delegate { };
        /// <summary>
        /// Once set, Update returns at once on every later call. Nothing in this class clears it.
        /// </summary>
        private bool firmwareUpdateFailed;
        private bool firmwareUpdateInProgress;
        private int firmwareUpdateProgressPercentage;
        /// <summary>
        /// Volatile, so a write on one thread is seen by reads on other threads without locking.
        /// </summary>
        public volatile bool InterfaceInReset;
        private uint serialNumber;
        private string firmwareUpdateProgressString = string.Empty;

        /// <summary>
        /// Add and remove use a compare-and-swap loop. If another thread changed the delegate
        /// between the read and the swap, the loop retries with the fresh value, so no concurrent
        /// subscription is lost.
        /// </summary>
        public event EventHandler SerialUpdated { add { EventHandler e = serialUpdated; EventHandler f; do { f = e; e = Interlocked.CompareExchange(ref serialUpdated, f + value, f); } while (e != f); } remove { EventHandler e = serialUpdated; EventHandler f; do { f = e; e = Interlocked.CompareExchange(ref serialUpdated, f - value, f); } while (e != f); } }
        public event EventHandler FirmwareStatusUpdated { add { EventHandler e = firmwareStatusUpdated; EventHandler f; do { f = e; e = Interlocked.CompareExchange(ref firmwareStatusUpdated, f + value, f); } while (e != f); } remove { EventHandler e = firmwareStatusUpdated; EventHandler f; do { f = e; e = Interlocked.CompareExchange(ref firmwareStatusUpdated, f - value, f); } while (e != f); } }
        public event EventHandler FirmwareFlashProgressionUpdated { add { EventHandler e = firmwareFlashProgressionUpdated; EventHandler f; do { f = e; e = Interlocked.CompareExchange(ref firmwareFlashProgressionUpdated, f + value, f); } while (e != f); } remove { EventHandler e = firmwareFlashProgressionUpdated; EventHandler f; do { f = e; e = Interlocked.CompareExchange(ref firmwareFlashProgressionUpdated, f - value, f); } while (e != f); } }
        public event PropertyChangedEventHandler PropertyChanged { add { PropertyChangedEventHandler e = propertyChanged; PropertyChangedEventHandler f; do { f = e; e = Interlocked.CompareExchange<PropertyChangedEventHandler>(ref propertyChanged, f + value, f); } while (e != f); } remove { PropertyChangedEventHandler e = propertyChanged; PropertyChangedEventHandler f; do { f = e; e = Interlocked.CompareExchange<PropertyChangedEventHandler>(ref propertyChanged, f - value, f); } while (e != f); } }

        protected void OnPropertyChanged(string name)
        {
            // Copying to a local first means a handler removed on another thread after the check
            // cannot make the invoke hit null.
            var changed = propertyChanged;
            changed?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public bool FirmwareUpdateInProgres { get { return firmwareUpdateInProgress; } private set { firmwareUpdateInProgress = value; OnPropertyChanged(StringTable.alb(19447)); firmwareStatusUpdated(null, EventArgs.Empty); } }

        public int FirmwareUpdateProgressPercentage { get { return firmwareUpdateProgressPercentage; } private set { firmwareUpdateProgressPercentage = value; OnPropertyChanged(StringTable.alb(19231)); firmwareFlashProgressionUpdated(null, EventArgs.Empty); } }

        public string FirmwareUpdateProgressString { get { return firmwareUpdateProgressString; } private set { firmwareUpdateProgressString = value; OnPropertyChanged(StringTable.alb(19260)); firmwareFlashProgressionUpdated(null, EventArgs.Empty); } }

        /// <summary>
        /// Raises two change notifications before SerialUpdated, because the formatted serial text
        /// is derived from this value.
        /// </summary>
        public uint SerialNumber { get { return serialNumber; } private set { serialNumber = value; OnPropertyChanged(StringTable.alb(19289)); OnPropertyChanged(StringTable.alb(19306)); serialUpdated(null, EventArgs.Empty); } }

        /// <summary>
        /// Empty until General.InterfaceReady is set. Otherwise it is a table prefix followed by
        /// the number in the table's format.
        /// </summary>
        public string SerialNumberStr { get { return General.InterfaceReady ? StringTable.alb(19322) + SerialNumber.ToString(StringTable.alb(19320)) : string.Empty; } }

        public string StatusColorCode
        {
            get
            {
                // Checks run in priority order: a pending close wins over not-ready, which wins
                // over a required firmware update. Reordering them changes which status shows when
                // several hold at once.
                if (General.CloseRequested)
                    return StringTable.alb(19327);
                if (!General.InterfaceReady)
                    return StringTable.alb(19319);
                if (General.FirmwareUpdateRequired)
                    return StringTable.alb(19087);
                return General.ApplicationStarted ? StringTable.alb(19079) : StringTable.alb(19327);
            }
        }

        public string VoltageColorCode
        {
            get
            {
                // Thresholds are tested in this fixed order and the first match wins, so each
                // check only sees voltages that passed every earlier one. The last line also
                // compares against ali(7) with greater-than.
                if (ControlUnitVoltage < ConstantTable.ali(0))
                    return StringTable.alb(19103);
                if (ControlUnitVoltage < ConstantTable.ali(2))
                    return StringTable.alb(19095);
                if (ControlUnitVoltage < ConstantTable.ali(1))
                    return StringTable.alb(19119);
                if (ControlUnitVoltage < ConstantTable.ali(3))
                    return StringTable.alb(19111);
                if (ControlUnitVoltage < ConstantTable.ali(4))
                    return StringTable.alb(19135);
                if (ControlUnitVoltage < ConstantTable.ali(5))
                    return StringTable.alb(19127);
                if (ControlUnitVoltage < ConstantTable.ali(6))
                    return StringTable.alb(19127);
                return ControlUnitVoltage > ConstantTable.ali(7) ? StringTable.alb(19095) : StringTable.alb(19151);
            }
        }

        /// <summary>
        /// Formats with a table format string, then swaps one character for another in the result.
        /// </summary>
        public string ControlUnitVoltageStr { get { return ControlUnitVoltage.ToString(StringTable.alb(19143)).Replace((char)ConstantTable.alf(233), (char)ConstantTable.alf(234)); } }

        /// <summary>
        /// Inside the inclusive range from ali(8) to ali(9) the current is formatted. Outside it,
        /// the property returns the same table string that serves as the format.
        /// </summary>
        public string ControlUnitCurrentStr { get { return ControlUnitCurrent >= ConstantTable.ali(8) && ControlUnitCurrent <= ConstantTable.ali(9) ? ControlUnitCurrent.ToString(StringTable.alb(19160)).Replace((char)ConstantTable.alf(233), (char)ConstantTable.alf(234)) : StringTable.alb(19160); } }

        public double ControlUnitVoltage
        {
            get
            {
                // Prefers the channel at index alf(14) when it reads above alf(29), falls back to
                // channel alf(12) under the same test, and returns ali(11) when neither qualifies.
                // Both readings are divided by ali(10).
                if (ADC.VoltageArray[ConstantTable.alf(14)] > ConstantTable.alf(29))
                    return ADC.VoltageArray[ConstantTable.alf(14)] / ConstantTable.ali(10);
                return ADC.VoltageArray[ConstantTable.alf(12)] > ConstantTable.alf(29) ? ADC.VoltageArray[ConstantTable.alf(12)] / ConstantTable.ali(10) : ConstantTable.ali(11);
            }
        }

        public double ControlUnitCurrent { get { return ADC.VoltageArray[ConstantTable.alf(5)] / ConstantTable.ali(10); } }

        /// <summary>
        /// Raises one notification per derived voltage or current property, so bound views re-read
        /// them after ADC values change.
        /// </summary>
        public void UpdateVoltage()
        {
            OnPropertyChanged(StringTable.alb(19165));
            OnPropertyChanged(StringTable.alb(19168));
            OnPropertyChanged(StringTable.alb(18954));
            OnPropertyChanged(StringTable.alb(18972));
        }

        public void UpdateConnectionStatus() { OnPropertyChanged(StringTable.alb(18989)); }

        public void Update(bool prohibitFirmwareUpdate = false)
        {
            // A latched flash failure freezes the state machine. No further close, open or connect
            // is attempted.
            if (firmwareUpdateFailed)
                return;
            UpdateConnectionStatus();
            // A close request is served before anything else. The next call, seeing InterfaceReady
            // cleared by the close, goes on to reopen.
            if (General.CloseRequested)
            {
                General.CloseDevice();
                return;
            }
            if (!General.InterfaceReady)
            {
                bool state;
                // A zero return from OpenDevice is treated as success. The serial is copied from
                // the bootloader only if no firmware update is pending.
                if (General.OpenDevice(out state) == 0U && !General.FirmwareUpdateRequired)
                    SerialNumber = Bootloader.SerialNumber;
                return;
            }
            if (General.FirmwareUpdateRequired && !prohibitFirmwareUpdate)
            {
                // The close is requested whether or not flashing succeeded, so the next call
                // closes the device and a later one reopens it with the new firmware.
                if (!FlashFirmware())
                    firmwareUpdateFailed = ConstantTable.alf(4) != 0;
                General.CloseRequested = ConstantTable.alf(4) != 0;
                return;
            }
            if (!General.ApplicationStarted)
            {
                General.Connect();
                return;
            }
            // A nonzero ADC result is handled like a lost device: it requests a close, which the
            // next call serves.
            if (ADC.UpdateAllVoltage() == 0U)
            {
                UpdateVoltage();
                return;
            }
            General.CloseRequested = ConstantTable.alf(4) != 0;
        }

        private bool FlashFirmware()
        {
            // Each progress setter raises its own notifications, so the UI sees every intermediate
            // stage.
            FirmwareUpdateProgressString = StringTable.alb(19005);
            FirmwareUpdateProgressPercentage = ConstantTable.alf(0);
            FirmwareUpdateInProgres = ConstantTable.alf(4) != 0;
            // The image is decoded from a Base64 table string. Its last alf(86) bytes are split
            // off as the trailer passed to VerifySector, and the rest is the data to program.
            var numArray1 = Convert.FromBase64String(StringTable.alb(19025));
            Bootloader.PacketBuffer flashMemoryImage = default(Bootloader.PacketBuffer);
            flashMemoryImage.Code = (byte)ConstantTable.alf(12);
            flashMemoryImage.Payload = numArray1;
            flashMemoryImage.Trailer = new byte[ConstantTable.alf(86)];
            // If the image is shorter than the trailer length, Array.Copy throws and the method
            // returns before touching the device.
            try
            {
                Array.Copy(flashMemoryImage.Payload, flashMemoryImage.Payload.Length - ConstantTable.alf(86), flashMemoryImage.Trailer, ConstantTable.alf(0), ConstantTable.alf(86));
                Array.Resize(ref flashMemoryImage.Payload, flashMemoryImage.Payload.Length - ConstantTable.alf(86));
            }
            catch (Exception)
            {
                return ConstantTable.alf(0) != 0;
            }
            // Every bootloader step below follows one pattern: on a nonzero result, set a failure
            // message, reset the percentage and return early. FirmwareUpdateInProgres keeps its
            // earlier value on these paths.
            if (Bootloader.InitializeSector(flashMemoryImage.Code) != 0U)
            {
                FirmwareUpdateProgressString = StringTable.alb(696252);
                FirmwareUpdateProgressPercentage = ConstantTable.alf(0);
                return ConstantTable.alf(0) != 0;
            }
            // Pauses after init and after erase give the device time before the next command.
            Thread.Sleep(ConstantTable.alf(235));
            FirmwareUpdateProgressString = StringTable.alb(696300);
            FirmwareUpdateProgressPercentage = ConstantTable.alf(236);
            if (Bootloader.EraseSector() != 0U)
            {
                FirmwareUpdateProgressString = StringTable.alb(696309);
                FirmwareUpdateProgressPercentage = ConstantTable.alf(0);
                return ConstantTable.alf(0) != 0;
            }
            Thread.Sleep(ConstantTable.alf(237));
            FirmwareUpdateProgressString = StringTable.alb(696099);
            FirmwareUpdateProgressPercentage = ConstantTable.alf(0);
            var sourceIndex = ConstantTable.alf(0);
            // Sends the payload in fixed chunks of alf(80) bytes, advancing by one chunk after
            // each successful ProgramSector.
            while (sourceIndex < flashMemoryImage.Payload.Length)
            {
                var numArray2 = new byte[ConstantTable.alf(80)];
                Array.Copy(flashMemoryImage.Payload, sourceIndex, numArray2, ConstantTable.alf(0), ConstantTable.alf(80));
                if (Bootloader.ProgramSector(numArray2) != 0U)
                {
                    FirmwareUpdateProgressString = StringTable.alb(696140);
                    FirmwareUpdateProgressPercentage = ConstantTable.alf(0);
                    return ConstantTable.alf(0) != 0;
                }
                sourceIndex += ConstantTable.alf(80);
                // Multiplying before dividing keeps integer division from truncating small
                // fractions to zero. For a multiplier M, after 256 of 1024 bytes the result is
                // M*256/1024 = M/4.
                FirmwareUpdateProgressPercentage = ConstantTable.alf(48) * sourceIndex / flashMemoryImage.Payload.Length;
                // The string is set after the percentage so it includes the value just computed.
                FirmwareUpdateProgressString = StringTable.alb(696184) + FirmwareUpdateProgressPercentage + StringTable.alb(695962);
            }
            FirmwareUpdateProgressString = StringTable.alb(695960);
            FirmwareUpdateProgressPercentage = ConstantTable.alf(236);
            if (Bootloader.VerifySector(flashMemoryImage.Trailer) != 0U)
            {
                FirmwareUpdateProgressString = StringTable.alb(695975);
                FirmwareUpdateProgressPercentage = ConstantTable.alf(0);
                return ConstantTable.alf(0) != 0;
            }
            FirmwareUpdateProgressString = StringTable.alb(696021);
            FirmwareUpdateProgressPercentage = ConstantTable.alf(0);
            Thread.Sleep(ConstantTable.alf(235));
            // The in-progress flag is cleared only here, on the success path, after a final pause.
            FirmwareUpdateInProgres = ConstantTable.alf(0) != 0;
            return ConstantTable.alf(4) != 0;
        }
    }
}
