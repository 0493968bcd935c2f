// ADC read-out of the UCI (welsaLix.Hardware.UCI.InputOutput), declared nowhere in the first commit; runs the GPIO_GET_ADC command.
using System;
using System.ComponentModel;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Base;

namespace welsaLix.Hardware.UCI.InputOutput
{
    public class ADC
    {
        /// <summary>The measured channels, in the order of the device's answer.</summary>
        public enum ChannelGroup
        {
            CIRCUIT_ADC1_VOLTAGE__USBPWR,
            CIRCUIT_ADC1_VOLTAGE__INT_CORE,
            CIRCUIT_ADC1_VOLTAGE__VDD_HV,
            CIRCUIT_ADC1_VOLTAGE__VDD_LV,
            CIRCUIT_ADC1_VOLTAGE__VCC_TR,
            CIRCUIT_ADC1_VOLTAGE__VCU,
            CIRCUIT_ADC1_VOLTAGE__VJACK,
            CIRCUIT_ADC1_VOLTAGE__12V_CONVERTER,
            CIRCUIT_ADC1_VOLTAGE__CURRENT_SENSE,
            IO_ADC1_VOLTAGE__DIAG_JACK_TIP_CON,
            IO_ADC1_VOLTAGE__JCP,
            IO_ADC1_VOLTAGE__CNF,
            IO_ADC1_VOLTAGE__RST,
            IO_ADC1_VOLTAGE__ADC_UART_MUX1_CS,
            IO_ADC1_VOLTAGE__SCI_S1,
        }

        /// <summary>Last measured value of each channel, in mV (mA for the current sense).</summary>
        public static double[] VoltageArray = new double[Enum.GetValues(typeof(ChannelGroup)).Length];

        public static event PropertyChangedEventHandler GlobalPropertyChanged;

        /// <summary>Reads all channels (2 bytes each, big-endian) into VoltageArray.</summary>
        public static uint UpdateAllVoltage()
        {
            uint ret = FtdiInterface.SendAndWaitResponse(1, FtdiInterface.CommandResponseByte.GPIO_GET_ADC, new byte[0], out byte[] data, 500);
            if (ret != 0)
            {
                return ret;
            }
            if (data == null || data.Length < 2 * VoltageArray.Length)
            {
                ErrorType.LastError = "ADC: answer too short";
                return (uint)ErrorType.J2534_Status.ERR_INVALID_MSG;
            }
            for (uint i = 0; i < VoltageArray.Length; i++)
            {
                VoltageArray[i] = Helper.GetUInt16(data, 2 * i);
            }
            GlobalPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(VoltageArray)));
            return 0;
        }

        /// <summary>A single measuring point (welsaLixCAN): the channel it is read from.</summary>
        public enum Position
        {
            /// <summary>Supply at the diagnostic jack (bench or vehicle battery).</summary>
            VJACK = ChannelGroup.CIRCUIT_ADC1_VOLTAGE__VJACK,
            /// <summary>Supply at the control unit.</summary>
            VCU = ChannelGroup.CIRCUIT_ADC1_VOLTAGE__VCU,
        }

        /// <summary>Reads all channels and gives the one at the position, in mV.</summary>
        public static uint GetAdcVoltage(Position position, out uint voltage)
        {
            voltage = 0;
            uint ret = UpdateAllVoltage();
            if (ret == 0)
            {
                voltage = (uint)VoltageArray[(int)position];
            }
            return ret;
        }
    }

    public class GPIO
    {
        /// <summary>The switchable pins of the diagnostic connector.</summary>
        public enum Position : byte
        {
            S1 = 0,
            S2 = 1,
        }

        public enum Voltage : byte
        {
            TRISTATE = 0,
        }

        /// <summary>Releases the S1/S2 lines (GPIO_RAW_RESET).</summary>
        public static uint ResetS1S2()
        {
            return FtdiInterface.SendAndWaitResponse(1, FtdiInterface.CommandResponseByte.GPIO_RAW_RESET, new byte[0], out _, 500);
        }

        /// <summary>Drives a pin to a level (GPIO_RAW_SET_LEVEL).</summary>
        public static uint SetVoltage(Position position, Voltage voltage)
        {
            return FtdiInterface.SendAndWaitResponse(1, FtdiInterface.CommandResponseByte.GPIO_RAW_SET_LEVEL, new byte[] { (byte)position, (byte)voltage }, out _, 500);
        }

        /// <summary>Powers the target up through the supply PWM, ramping over rampLength ms (POWER_SUPPLY_PWM).</summary>
        public static uint PowerTargetPwm(uint rampLength)
        {
            return FtdiInterface.SendAndWaitResponse(1, FtdiInterface.CommandResponseByte.POWER_SUPPLY_PWM, Helper.ValueToByte(rampLength, 4), out _, 500);
        }

        /// <summary>Switches the target supply relay (POWER_SUPPLY_SET).</summary>
        public static uint SetRelay(bool on)
        {
            return FtdiInterface.SendAndWaitResponse(1, FtdiInterface.CommandResponseByte.POWER_SUPPLY_SET, new byte[] { (byte)(on ? 1 : 0) }, out _, 500);
        }
    }
}
