// Stand-in for SharpGL (OpenGL renderer, not served): a plain context that records state and draws nothing.
using System;
using SharpGL.Enumerations;
using SharpGL.RenderContextProviders;
using SharpGL.Version;

namespace SharpGL
{
    public class OpenGL
    {
        public const uint GL_FOG = 0x0B60, GL_LINE_SMOOTH = 0x0B20, GL_POLYGON_SMOOTH = 0x0B41, GL_CULL_FACE = 0x0B44,
            GL_LIGHTING = 0x0B50, GL_COLOR_MATERIAL = 0x0B57, GL_DEPTH_TEST = 0x0B71, GL_DITHER = 0x0BD0, GL_BLEND = 0x0BE2,
            GL_FRONT = 0x0404, GL_BACK = 0x0405, GL_MODELVIEW_MATRIX = 0x0BA6,
            GL_DEPTH_BUFFER_BIT = 0x0100, GL_COLOR_BUFFER_BIT = 0x4000;

        public object RenderContextProvider { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }

        public bool Create(OpenGLVersion version, RenderContextType type, int width, int height, int bitDepth, object parameter)
        {
            RenderContextProvider = type == RenderContextType.FBO ? new FBORenderContextProvider() : null;
            SetDimensions(width, height);
            return true;
        }

        public void Destroy() => RenderContextProvider = null;
        public void SetDimensions(int width, int height) { Width = width; Height = height; }
        public void Viewport(int x, int y, int width, int height) { }
        public void MatrixMode(MatrixMode mode) { }
        public void LoadIdentity() { }
        public void LoadMatrix(double[] m) { }
        public void Ortho(double left, double right, double bottom, double top, double zNear, double zFar) { }
        public void Ortho2D(double left, double right, double bottom, double top) { }
        public void Translate(double x, double y, double z) { }
        public void Translate(float x, float y, float z) { }
        public void Rotate(double angle, double x, double y, double z) { }
        public void Rotate(float angleX, float angleY, float angleZ) { }
        public void Scale(double x, double y, double z) { }
        public void PushMatrix() { }
        public void PopMatrix() { }
        public void Enable(uint cap) { }
        public void Disable(uint cap) { }
        public void Hint(HintTarget target, HintMode mode) { }
        public void BlendFunc(BlendingSourceFactor source, BlendingDestinationFactor destination) { }
        public void ClearColor(float red, float green, float blue, float alpha) { }
        public void Clear(uint mask) { }
        public void Color(byte red, byte green, byte blue) { }
        public void Color(byte red, byte green, byte blue, byte alpha) { }
        public void LineWidth(float width) { }
        public void Begin(BeginMode mode) { }
        public void End() { }
        public void Vertex(double x, double y) { }
        public void Vertex(double x, double y, double z) { }
        public void PolygonMode(FaceMode face, PolygonMode mode) { }
        public void CullFace(uint mode) { }
        public void GetFloat(uint name, float[] parameters) { }
        public void DrawText(int x, int y, float r, float g, float b, string faceName, float fontSize, string text) { }
        public void DrawText3D(string faceName, float fontSize, float deviation, float extrusion, string text) { }
        public void Flush() { }
        public void Blit(IntPtr hdc) { }
    }
}
