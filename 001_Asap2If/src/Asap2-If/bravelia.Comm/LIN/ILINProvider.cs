using System;

namespace bravelia.Comm.LIN
{
    /// <summary>
    /// LIN counterpart of ICANProvider; send takes a byte frame ID instead of a uint.
    /// </summary>
    public interface ILINProvider : IFrameProvider<LINEventArgs>, IDisposable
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
        /// Open a LIN BUS
        /// </summary>
        /// <param name="config">LIN configuration</param>
        /// <returns></returns>
        bool open(LINConfiguration config);               

        /// <summary>
        /// Send a LIN message
        /// </summary>
        /// <param name="id"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        int send(byte id, byte[] data);
    }
}
