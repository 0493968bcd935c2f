// Logging by patch (welsaLix.Common.Comm): the third b-Flash master Recording tests for; its code is not in the repo,
// so only its base (connection, session, recorder set-up of WelsaLixMaster) stands here, for a subclass to fill.
using System;
using bravelia.ASAP2.WELSALIX;

namespace welsaLix.Common.Comm
{
    public abstract class LogByPatchMaster : WelsaLixMaster<WELSALIX_LOG_BY_PATCH>
    {
        protected LogByPatchMaster(welsaLixCAN canProvider, WELSALIX_LOG_BY_PATCH bfConfig, EventHandler onConnectionStateChanged = null)
            : base(canProvider, bfConfig)
        {
            if (onConnectionStateChanged != null)
                ConnectionStateChanged += onConnectionStateChanged;
        }
    }
}
