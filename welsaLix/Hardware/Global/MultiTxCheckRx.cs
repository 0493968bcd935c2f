// Hardware-accelerated CAN request/response exchange (welsaLix.Hardware.Global), declared nowhere in the first commit; runs on CAN.WaitAndCheckRx_*.
using System;
using welsaLix.Hardware.UCI.Communication;

namespace welsaLix.Hardware.Global
{
    public class MultiTxCheckRx
    {
        private readonly byte[] rxPattern;
        private readonly byte[] rxMask;
        private readonly CAN.WaitAndCheckRxJudgement judgement;
        private readonly byte bus;
        private string lastError = "";

        /// <param name="rxPattern">expected first bytes of each response</param>
        /// <param name="rxMask">bits of rxPattern that are checked</param>
        public MultiTxCheckRx(byte[] rxPattern, byte[] rxMask, CAN.WaitAndCheckRxJudgement judgement, byte bus)
        {
            this.rxPattern = rxPattern;
            this.rxMask = rxMask;
            this.judgement = judgement;
            this.bus = bus;
        }

        /// <summary>Loads the response check into the device.</summary>
        public uint Prepare()
        {
            uint ret = CAN.WaitAndCheckRx_Set(rxPattern, rxMask, judgement, bus);
            if (ret != 0)
            {
                lastError = CAN.ErrorDescription;
            }
            return ret;
        }

        /// <summary>Sends all frames, one response each; 26 when a response breaks the pattern (negative response).</summary>
        public uint DoExchange(CanMessage[] tx, out CanMessage[] rx)
        {
            uint ret = CAN.WaitAndCheckRx_SendAndReceive(tx, out rx, out uint txCount, bus);
            if (ret != 0)
            {
                lastError = CAN.ErrorDescription;
                return ret;
            }
            if (rx.Length != tx.Length)
            {
                lastError = "MultiTxCheckRx: " + rx.Length + " responses for " + tx.Length + " requests";
                if (rx.Length == 0 || Matches(rx[rx.Length - 1]))
                {
                    return (uint)ErrorType.J2534_Status.ERR_BUFFER_EMPTY;
                }
                return 26;
            }
            foreach (CanMessage message in rx)
            {
                if (!Matches(message))
                {
                    lastError = "MultiTxCheckRx: unexpected response " + BitConverter.ToString(message.Payload);
                    return 26;
                }
            }
            return 0;
        }

        private bool Matches(CanMessage message)
        {
            for (int i = 0; i < rxPattern.Length && i < rxMask.Length; i++)
            {
                if (message.Payload == null || i >= message.Payload.Length || ((message.Payload[i] ^ rxPattern[i]) & rxMask[i]) != 0)
                {
                    return false;
                }
            }
            return true;
        }

        public string GetLastError()
        {
            return lastError;
        }
    }
}
