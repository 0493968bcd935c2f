/*
 * Holds the default protocol settings that SoftwareReset applies. buildInitConfig refills the
 * shared static initList with feature, parameter and value triples, and General reads it right
 * afterwards. Each entry's parameter is a boxed enum that consumers cast to the Parameter type of
 * its feature.
 */
using welsaLix.Hardware.UCI.Communication;
using System.Collections.Generic;

namespace welsaLix.Hardware.UCI.Base
{
    public class Initialization
    {
        public enum FeatureType : uint
        {
            GENERAL = 0x0,
            CAN = 0x1,
            ISOTP = 0x2,
            TP20 = 0x3,
            UART_KLINE = 0x4,
            UART_CAN = 0x5,
            GPIO = 0x6
        }

        /// <summary>
        /// m_parameter must be a value of the Parameter enum that matches m_feature, e.g.
        /// IsoTp.Parameter for ISOTP, since unboxing to another enum type throws
        /// InvalidCastException.
        /// </summary>
        public class InitObject
        {
            public FeatureType m_feature;
            public object m_parameter;
            public uint m_value;
            public InitObject(FeatureType new_feature, object new_parameter, uint new_value)
            {
                m_feature = new_feature;
                m_parameter = new_parameter;
                m_value = new_value;
            }
        }

        /// <summary>
        /// Static and shared by all callers; SoftwareReset takes a snapshot of it.
        /// </summary>
        public static List<InitObject> initList = new List<InitObject>();
        /// <summary>
        /// Clears first so repeated calls do not pile up duplicates; the result is 6 ISOTP and 5
        /// TP20 entries, applied in this order.
        /// </summary>
        public static void buildInitConfig()
        {
            initList.Clear();
            // ISO TP
            initList.Add(new InitObject(FeatureType.ISOTP, IsoTp.Parameter.RemainingBytesTimeout, 75)); // in ms
            initList.Add(new InitObject(FeatureType.ISOTP, IsoTp.Parameter.BcTimeout, 0));
            initList.Add(new InitObject(FeatureType.ISOTP, IsoTp.Parameter.STmin, 0));
            initList.Add(new InitObject(FeatureType.ISOTP, IsoTp.Parameter.BlockSize, 0));
            initList.Add(new InitObject(FeatureType.ISOTP, IsoTp.Parameter.BsTimeout, 0));
            initList.Add(new InitObject(FeatureType.ISOTP, IsoTp.Parameter.FlowControlSendMode, 1));

            // TP20
            initList.Add(new InitObject(FeatureType.TP20, TP20.Parameter.T1, 300)); // in ms
            initList.Add(new InitObject(FeatureType.TP20, TP20.Parameter.CalibratedNumberOfMiliseconds, 0));
            initList.Add(new InitObject(FeatureType.TP20, TP20.Parameter.T3, 75));
            initList.Add(new InitObject(FeatureType.TP20, TP20.Parameter.T4, 23));
            initList.Add(new InitObject(FeatureType.TP20, TP20.Parameter.Baudrate, 500000)); // in bps
        }
    }
}
