using System;
using System.Collections.Generic;

namespace bravelia.Comm
{
    /// <summary>
    /// Passed to GetAvailableHardware to choose which bus kind to list.
    /// </summary>
    public enum MediaType
    {
        CAN,
        LIN
    }

    /// <summary>
    /// T is the event argument type delivered to subscribed handlers.
    /// </summary>
    public interface IFrameProvider<T> : IDisposable where T : EventArgs
    {
        // <summary> Subscribe to received messages</summary>
        void registerClient(EventHandler<T> handler);

        // <summary> Subscribe to received messages of a single ID</summary>
        void registerClient(uint Id, EventHandler<T> handler);

        // <summary> Subscribe to received messages of the given IDs</summary>
        void registerClient(IEnumerable<uint> Ids, EventHandler<T> handler);

        // <summary> Unsubscribe to received messages</summary>
        void unregisterClient(EventHandler<T> handler);

        int ClientCount { get; }

        void close();

        /// <summary>
        /// List all available hardware
        /// </summary>
        /// <returns></returns>
        IEnumerable<object> GetAvailableHardware(MediaType type);
    }
}
