// Stand-in for Unity's math types (UnityEngine.dll): only the members the plugins and the
// stand-in game call.
using System;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.x * s, a.y * s, a.z * s);
        public static Vector3 operator *(float s, Vector3 a) => a * s;
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            double half = degrees * Math.PI / 360;
            var a = axis * (float)(Math.Sin(half) / axis.magnitude);
            return new Quaternion(a.x, a.y, a.z, (float)Math.Cos(half));
        }
    }

    // Row-major; only affine matrices (last row 0 0 0 1) are built here.
    public struct Matrix4x4
    {
        /// <summary>
        /// A default Matrix4x4 holds no array here, so reading any member of it throws. In Unity
        /// the default is the zero matrix.
        /// </summary>
        private readonly float[] m;

        private Matrix4x4(float[] values) { m = values; }

        public float this[int row, int column] => m[row * 4 + column];

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            Vector3 x = rotation * new Vector3(scale.x, 0, 0), y = rotation * new Vector3(0, scale.y, 0),
                z = rotation * new Vector3(0, 0, scale.z);
            return new Matrix4x4(new[] { x.x, y.x, z.x, position.x, x.y, y.y, z.y, position.y,
                x.z, y.z, z.z, position.z, 0, 0, 0, 1 });
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new float[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += a[i, k] * b[k, j];
            return new Matrix4x4(r);
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m[0] * p.x + m[1] * p.y + m[2] * p.z + m[3],
            m[4] * p.x + m[5] * p.y + m[6] * p.z + m[7],
            m[8] * p.x + m[9] * p.y + m[10] * p.z + m[11]);

        private Vector3 Column(int c) => new Vector3(m[c], m[4 + c], m[8 + c]);

        public Vector3 lossyScale => new Vector3(Column(0).magnitude, Column(1).magnitude, Column(2).magnitude);

        /// <summary>
        /// Only the upper 3x3 block is used, where Unity takes the determinant of the full 4x4
        /// matrix. The two agree only when the last row is 0 0 0 1.
        /// </summary>
        public float determinant =>
            m[0] * (m[5] * m[10] - m[6] * m[9]) - m[1] * (m[4] * m[10] - m[6] * m[8]) + m[2] * (m[4] * m[9] - m[5] * m[8]);

        // The rotation of the columns with their scale taken out.
        public Quaternion rotation
        {
            get
            {
                Vector3 s = lossyScale;
                float m00 = m[0] / s.x, m01 = m[1] / s.y, m02 = m[2] / s.z, m10 = m[4] / s.x, m11 = m[5] / s.y,
                    m12 = m[6] / s.z, m20 = m[8] / s.x, m21 = m[9] / s.y, m22 = m[10] / s.z;
                float trace = m00 + m11 + m22, d;
                if (trace > 0)
                {
                    d = (float)Math.Sqrt(trace + 1) * 2;
                    return new Quaternion((m21 - m12) / d, (m02 - m20) / d, (m10 - m01) / d, d / 4);
                }
                if (m00 > m11 && m00 > m22)
                {
                    d = (float)Math.Sqrt(1 + m00 - m11 - m22) * 2;
                    return new Quaternion(d / 4, (m01 + m10) / d, (m02 + m20) / d, (m21 - m12) / d);
                }
                if (m11 > m22)
                {
                    d = (float)Math.Sqrt(1 + m11 - m00 - m22) * 2;
                    return new Quaternion((m01 + m10) / d, d / 4, (m12 + m21) / d, (m02 - m20) / d);
                }
                d = (float)Math.Sqrt(1 + m22 - m00 - m11) * 2;
                return new Quaternion((m02 + m20) / d, (m12 + m21) / d, d / 4, (m10 - m01) / d);
            }
        }

        /// <summary>
        /// Only the 3x3 block and the translation column are inverted, and the last row is always
        /// set to 0 0 0 1. Unity inverts the full matrix, so the results differ for a matrix that
        /// is not affine.
        /// </summary>
        public Matrix4x4 inverse
        {
            get
            {
                float det = determinant;
                var r = new float[16];
                r[0] = (m[5] * m[10] - m[6] * m[9]) / det; r[1] = (m[2] * m[9] - m[1] * m[10]) / det;
                r[2] = (m[1] * m[6] - m[2] * m[5]) / det; r[4] = (m[6] * m[8] - m[4] * m[10]) / det;
                r[5] = (m[0] * m[10] - m[2] * m[8]) / det; r[6] = (m[2] * m[4] - m[0] * m[6]) / det;
                r[8] = (m[4] * m[9] - m[5] * m[8]) / det; r[9] = (m[1] * m[8] - m[0] * m[9]) / det;
                r[10] = (m[0] * m[5] - m[1] * m[4]) / det;
                for (int i = 0; i < 3; i++)
                    r[i * 4 + 3] = -(r[i * 4] * m[3] + r[i * 4 + 1] * m[7] + r[i * 4 + 2] * m[11]);
                r[15] = 1;
                return new Matrix4x4(r);
            }
        }
    }

    public static class Mathf
    {
        public static float Abs(float value) => Math.Abs(value);
    }
}
