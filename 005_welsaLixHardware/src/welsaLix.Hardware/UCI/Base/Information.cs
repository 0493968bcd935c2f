/*
 * Exposes live ADC readings as properties and raises PropertyChanged for listeners. Each getter
 * reads the current element of ADC.VoltageArray at a fixed channel index, so nothing is cached
 * here. The constructor subscribes to the static ADC.GlobalPropertyChanged event, and each ADC
 * notification becomes one PropertyChanged notification per reading property.
 */
using welsaLix.Hardware.UCI.InputOutput;
using System.ComponentModel;

namespace welsaLix.Hardware.UCI.Base
{
    public class Information
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copies the delegate to a local first, so a handler removed on another thread between the
        /// null check and the call cannot cause a NullReferenceException.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        // Information data
        private uint serialNumber;
        /// <summary>
        /// Only this class can set it.
        /// </summary>
        public uint SerialNumber { get => serialNumber; private set => serialNumber = value; }
        /// <summary>
        /// Each reading is indexed by an ADC.ChannelGroup value, so the array needs an element at
        /// every index used here.
        /// </summary>
        public double UsbVoltage => ADC.VoltageArray[(int)ADC.ChannelGroup.CIRCUIT_ADC1_VOLTAGE__USBPWR];// V
        public double CoreUsbVoltage => ADC.VoltageArray[(int)ADC.ChannelGroup.CIRCUIT_ADC1_VOLTAGE__INT_CORE];// V
        public double VddHvVoltage => ADC.VoltageArray[(int)ADC.ChannelGroup.CIRCUIT_ADC1_VOLTAGE__VDD_HV];// V
        public double VddLvVoltage => ADC.VoltageArray[(int)ADC.ChannelGroup.CIRCUIT_ADC1_VOLTAGE__VDD_LV];// V
        public double VccTrVoltage => ADC.VoltageArray[(int)ADC.ChannelGroup.CIRCUIT_ADC1_VOLTAGE__VCC_TR];// V
        public double ControlUnitVoltage => ADC.VoltageArray[(int)ADC.ChannelGroup.CIRCUIT_ADC1_VOLTAGE__VCU];// V
        public double JackVoltage => ADC.VoltageArray[(int)ADC.ChannelGroup.CIRCUIT_ADC1_VOLTAGE__VJACK];// V
        public double InternalVoltage => ADC.VoltageArray[(int)ADC.ChannelGroup.CIRCUIT_ADC1_VOLTAGE__12V_CONVERTER];// V
        public double ControlUnitCurrent => ADC.VoltageArray[(int)ADC.ChannelGroup.CIRCUIT_ADC1_VOLTAGE__CURRENT_SENSE];//a
        public double JackDetect => ADC.VoltageArray[(int)ADC.ChannelGroup.IO_ADC1_VOLTAGE__DIAG_JACK_TIP_CON];// V
        public double BootPin => ADC.VoltageArray[(int)ADC.ChannelGroup.IO_ADC1_VOLTAGE__JCP];// V
        public double CnfPin => ADC.VoltageArray[(int)ADC.ChannelGroup.IO_ADC1_VOLTAGE__CNF];// V
        public double RstPin => ADC.VoltageArray[(int)ADC.ChannelGroup.IO_ADC1_VOLTAGE__RST];// V
        public double JcpPin => ADC.VoltageArray[(int)ADC.ChannelGroup.IO_ADC1_VOLTAGE__ADC_UART_MUX1_CS];// V
        public double S1Pin => ADC.VoltageArray[(int)ADC.ChannelGroup.IO_ADC1_VOLTAGE__SCI_S1];// V
        public double S2Pin => ADC.VoltageArray[(int)ADC.ChannelGroup.IO_ADC1_VOLTAGE__JCP];// V

        /// <summary>
        /// Raises one notification for each of the 16 reading properties, whichever ADC property
        /// changed; each string must match its property name exactly for listeners to react.
        /// </summary>
        private void Information_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("UsbVoltage");
            OnPropertyChanged("CoreUsbVoltage");
            OnPropertyChanged("VddHvVoltage");
            OnPropertyChanged("VddLvVoltage");
            OnPropertyChanged("VccTrVoltage");
            OnPropertyChanged("ControlUnitVoltage");
            OnPropertyChanged("JackVoltage");
            OnPropertyChanged("InternalVoltage");
            OnPropertyChanged("ControlUnitCurrent");
            OnPropertyChanged("JackDetect");
            OnPropertyChanged("BootPin");
            OnPropertyChanged("CnfPin");
            OnPropertyChanged("RstPin");
            OnPropertyChanged("JcpPin");
            OnPropertyChanged("S1Pin");
            OnPropertyChanged("S2Pin");
        }

        private void Information_GUI_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("ErrorsStatus");
        }

        /// <summary>
        /// The static event keeps a reference to this instance's handler, so the instance stays
        /// alive as long as the subscription does.
        /// </summary>
        public Information()
        {
            ADC.GlobalPropertyChanged += Information_PropertyChanged;
        }
    }
}
