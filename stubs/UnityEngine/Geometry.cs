// Stand-in for UnityEngine's Matrix4x4, Bounds and Rect (the engine can't be had here).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Matrices, boxes and rectangles for transforms and bounds; Bounds.min and max are read-only
    /// here, while Unity lets them be set.
    /// </summary>
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        public float this[int row, int column]
        {
            get => System.Runtime.CompilerServices.Unsafe.Add(ref m00, row * 4 + column);
            set => System.Runtime.CompilerServices.Unsafe.Add(ref m00, row * 4 + column) = value;
        }
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };

        public static Matrix4x4 TRS(Vector3 t, Quaternion q, Vector3 s)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            return new Matrix4x4
            {
                m00 = (1 - 2 * (y * y + z * z)) * s.x, m01 = 2 * (x * y - z * w) * s.y, m02 = 2 * (x * z + y * w) * s.z, m03 = t.x,
                m10 = 2 * (x * y + z * w) * s.x, m11 = (1 - 2 * (x * x + z * z)) * s.y, m12 = 2 * (y * z - x * w) * s.z, m13 = t.y,
                m20 = 2 * (x * z - y * w) * s.x, m21 = 2 * (y * z + x * w) * s.y, m22 = (1 - 2 * (x * x + y * y)) * s.z, m23 = t.z,
                m33 = 1
            };
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }

        // Gauss-Jordan elimination; a singular matrix gives the zero matrix as Unity does.
        public Matrix4x4 inverse
        {
            get
            {
                Matrix4x4 a = this, r = identity;
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int i = c + 1; i < 4; i++) if (Math.Abs(a[i, c]) > Math.Abs(a[p, c])) p = i;
                    if (Math.Abs(a[p, c]) < 1e-12f) return new Matrix4x4();
                    for (int j = 0; j < 4; j++) { (a[c, j], a[p, j]) = (a[p, j], a[c, j]); (r[c, j], r[p, j]) = (r[p, j], r[c, j]); }
                    float d = a[c, c];
                    for (int j = 0; j < 4; j++) { a[c, j] /= d; r[c, j] /= d; }
                    for (int i = 0; i < 4; i++)
                    {
                        if (i == c) continue;
                        float f = a[i, c];
                        for (int j = 0; j < 4; j++) { a[i, j] -= f * a[c, j]; r[i, j] -= f * r[c, j]; }
                    }
                }
                return r;
            }
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * 0.5f; center = min + extents; }
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}
