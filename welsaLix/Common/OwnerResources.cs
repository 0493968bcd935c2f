// Message texts for an owner that may be a WPF control or none (welsaLixCAN runs without a window too): with a control the
// text is its resource (ExtensionMethods.GetResourceStr), without one the key itself is the text's format.
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace welsaLix.Common
{
    internal static class OwnerResources
    {
        internal static string GetResourceStr(this object owner, string resource, object arg0 = null, object arg1 = null, object arg2 = null, object arg3 = null)
        {
            if (owner != null)
                return FromControl(owner, resource, arg0, arg1, arg2, arg3);
            return string.Format(resource, arg0, arg1, arg2, arg3);
        }

        // apart, so that WPF is loaded only when there is a control
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string FromControl(object owner, string resource, object arg0, object arg1, object arg2, object arg3) =>
            ((Control)owner).GetResourceStr(resource, arg0, arg1, arg2, arg3);
    }
}
