// Missing half of DAP (the first commit's DAP.cs is the other half).
namespace welsaLix.Hardware.UCI.Communication
{
    public partial class DAP
    {
        /// <summary>Largest data block of one DAP_BLOCK_WR_REQ command (8 header bytes + data within the 254-byte command payload, whole words).</summary>
        private const int MaxBlockSize = 244;
    }
}
