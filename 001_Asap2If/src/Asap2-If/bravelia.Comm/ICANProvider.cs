using System;

namespace bravelia.Comm.CAN
{
    /// <summary>
    /// Implementations must be disposed; IDisposable comes both directly and through
    /// IFrameProvider.
    /// </summary>
    public interface ICANProvider : IFrameProvider<CANEventArgs>, IDisposable
    {
        /// <summary>
        /// Unique identifier of BUS
        /// </summary>
        int UniqueBusID { get; }

        /// <summary>
        /// does the driver supports the given hardware
        /// </summary>
        /// <returns></returns>
        bool isAvailable();

        /// <summary>
        /// Open a CAN BUS
        /// </summary>
        /// <param name="config">CAN configuration</param>
        /// <returns></returns>
        bool open(CANConfiguration config);

        /// <summary>
        /// Send a CAN message
        /// </summary>
        /// <param name="canID"></param>
        /// <param name="data"></param>
        /// <param name="sendAsCAN20"></param>
        /// <returns></returns>
        int send(uint canID, byte[] data, bool sendAsCAN20 = false);

        /// <summary>
        /// Callers that leave out the optional arguments get maxDLC 0 and fillbyte 0x00.
        /// </summary>
        int sendMsg(uint canID, byte[] data, bool sendAsCAN20 = false, int maxDLC = 0, byte fillbyte = 0x00);

        /// <summary>
        /// Reports load through two out values, bits per second and messages per second.
        /// </summary>
        void getBusload(out double bitsPerSec, out int msgPerSec);
    }
}
