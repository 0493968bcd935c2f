// 3-D helpers of the emulator's surface view (ChartCtrl, part 011): a point, a 4x4 matrix as OpenGL keeps it
// (column by column) and a sphere drawn at the selected cells.
using System;
using SharpGL;
using SharpGL.Enumerations;

namespace welsaLix.Emulator
{
    internal struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>The point transformed by the matrix (w = 1); after a projection Z of the result holds w, which the caller divides by.</summary>
        public static Vector3 Transform(ref Vector3 v, ref Matrix4x4 m)
        {
            var a = m.M;
            float x = a[0] * v.X + a[4] * v.Y + a[8] * v.Z + a[12];
            float y = a[1] * v.X + a[5] * v.Y + a[9] * v.Z + a[13];
            float z = a[2] * v.X + a[6] * v.Y + a[10] * v.Z + a[14];
            float w = a[3] * v.X + a[7] * v.Y + a[11] * v.Z + a[15];
            bool affine = a[3] == 0f && a[7] == 0f && a[11] == 0f && a[15] == 1f;
            return affine ? new Vector3(x, y, z) : new Vector3(x, y, w);
        }
    }

    internal struct Matrix4x4
    {
        /// <summary>The 16 elements, column by column (OpenGL order).</summary>
        internal readonly float[] M;

        public Matrix4x4(float m0, float m1, float m2, float m3, float m4, float m5, float m6, float m7,
            float m8, float m9, float m10, float m11, float m12, float m13, float m14, float m15)
        {
            M = new[] { m0, m1, m2, m3, m4, m5, m6, m7, m8, m9, m10, m11, m12, m13, m14, m15 };
        }

        /// <summary>Perspective projection (as gluPerspective; fovy in radians).</summary>
        public static void Perspective(float fovy, float aspect, float near, float far, out Matrix4x4 result)
        {
            float f = 1f / (float)Math.Tan(fovy / 2f);
            result = new Matrix4x4(f / aspect, 0, 0, 0, 0, f, 0, 0, 0, 0, (far + near) / (near - far), -1, 0, 0, 2f * far * near / (near - far), 0);
        }

        public static explicit operator double[](Matrix4x4 m)
        {
            var r = new double[16];
            for (int i = 0; i < 16; i++)
                r[i] = m.M == null ? (i % 5 == 0 ? 1 : 0) : m.M[i];
            return r;
        }
    }

    /// <summary>A unit sphere (radius 1) as quad strips, drawn with Draw().</summary>
    internal sealed class SphereList : IDisposable
    {
        private OpenGL gl;
        private readonly double[][] rings;

        public SphereList(OpenGL gl, int precision)
        {
            this.gl = gl;
            int n = Math.Max(3, precision);
            rings = new double[n + 1][];
            for (int i = 0; i <= n; i++)
            {
                double lat = Math.PI * i / n - Math.PI / 2;
                rings[i] = new double[(2 * n + 1) * 3];
                for (int j = 0; j <= 2 * n; j++)
                {
                    double lon = Math.PI * j / n;
                    rings[i][j * 3] = Math.Cos(lat) * Math.Cos(lon);
                    rings[i][j * 3 + 1] = Math.Cos(lat) * Math.Sin(lon);
                    rings[i][j * 3 + 2] = Math.Sin(lat);
                }
            }
        }

        /// <summary>Draws the sphere at the current matrix.</summary>
        public void Draw()
        {
            if (gl == null)
                return;
            for (int i = 0; i + 1 < rings.Length; i++)
            {
                gl.Begin(BeginMode.QuadStrip);
                for (int j = 0; j < rings[i].Length; j += 3)
                {
                    gl.Vertex(rings[i][j], rings[i][j + 1], rings[i][j + 2]);
                    gl.Vertex(rings[i + 1][j], rings[i + 1][j + 1], rings[i + 1][j + 2]);
                }
                gl.End();
            }
        }

        public void Dispose() => gl = null;
    }
}
