// Stand-in for SharpGL's enumerations (SharpGL.Enumerations, SharpGL.Version) as 010 and 011 use them.
namespace SharpGL.Enumerations
{
    public enum HintTarget : uint { PerspectiveCorrection = 0x0C50, LineSmooth = 0x0C52, PolygonSmooth = 0x0C53 }
    public enum HintMode : uint { Fastest = 0x1101, Nicest = 0x1102 }
    public enum BlendingSourceFactor : uint { SourceAlpha = 0x0302 }
    public enum BlendingDestinationFactor : uint { OneMinusSourceAlpha = 0x0303 }
    public enum MatrixMode : uint { Modelview = 0x1700, Projection = 0x1701 }
    public enum FaceMode : uint { FrontAndBack = 0x0408 }
    public enum PolygonMode : uint { Lines = 0x1B01, Filled = 0x1B02 }
    public enum BeginMode : uint { Lines = 1, LineStrip = 3, Triangles = 4, Quads = 7, QuadStrip = 8, Polygon = 9 }
}

namespace SharpGL.Version
{
    public enum OpenGLVersion { OpenGL2_1, OpenGL3_1 }
}

namespace SharpGL
{
    public enum RenderContextType { DIBSection, FBO }
}
