// Stand-in for SharpGL's frame-buffer render context: no DIB section, so the controls show no bitmap.
using System;

namespace SharpGL.RenderContextProviders
{
    public class FBORenderContextProvider
    {
        public DIBSection InternalDIBSection { get; } = new DIBSection();
    }

    public class DIBSection
    {
        public IntPtr HBitmap { get; } = IntPtr.Zero;
    }
}
