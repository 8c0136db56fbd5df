/*
 * Double-precision value types for 3D vectors, 3x3 matrices stored as three columns, and
 * quaternions, plus a pose struct and three settings classes for stages, support and swing. Each
 * settings class has a Clone method so a copy can be changed without touching the original.
 */
namespace LocalValheimFixes
{
    // Double-precision D3/M3/Q4 vector math.
    public struct D3
        {
            public double X, Y, Z;

            public D3(double x, double y, double z) { X = x; Y = y; Z = z; }

            /// <summary>
            /// Index 0 maps to X and 1 maps to Y. Any other index, including negatives and 3 or
            /// more, maps to Z, so this[5] = 1 writes Z.
            /// </summary>
            public double this[int k]
            {
                get { return k == 0 ? X : (k == 1 ? Y : Z); }
                set { if (k == 0) X = value; else if (k == 1) Y = value; else Z = value; }
            }

            public static D3 operator +(D3 a, D3 b) { return new D3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
            public static D3 operator -(D3 a, D3 b) { return new D3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
            public static D3 operator *(D3 a, double s) { return new D3(a.X * s, a.Y * s, a.Z * s); }
        }

        public struct M3
        {
            public D3 C0, C1, C2;

            public M3(D3 c0, D3 c1, D3 c2) { C0 = c0; C1 = c1; C2 = c2; }

            /// <summary>
            /// Uses the same fallback as the D3 indexer: any k other than 0 or 1 returns C2.
            /// </summary>
            public D3 Col(int k) { return k == 0 ? C0 : (k == 1 ? C1 : C2); }
        }

        public struct Q4
        {
            public double X, Y, Z, W;

            public Q4(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }
        }

        // A bone's local pose as BreastJiggle.Pose returns it: position, rotation and relative scale.
        public struct JigglePose
        {
            public D3 Position, Scale;
            public Q4 Quaternion;
        }
    public sealed class JiggleStage
    {
        // Wave
        public double[] Freq, Zeta, LimPos, LimNeg;

        public JiggleStage Clone()
        {
            // Each array is cloned so the copy's values are independent. All four arrays have no
            // default and must be assigned before calling this.
            return new JiggleStage { On = On, Freq = (double[])Freq.Clone(), Zeta = (double[])Zeta.Clone(), LimPos = (double[])LimPos.Clone(), LimNeg = (double[])LimNeg.Clone() };
        }

        public bool On = true;
    }

    public sealed class JiggleSupport
    {
        public JiggleSupport Clone()
        {
            // A memberwise copy is a full copy here because every field is a bool or a double.
            return (JiggleSupport)MemberwiseClone();
        }

        // Support
        public bool On = true;
        public double FreqMul = 1.25, ZetaMul = 1.35, LimMul = 0.6, SideLimMul = 0.48, InertiaMul = 0.6, SwingMul = 0.5;
    }

    public sealed class JiggleSwing
    {
        public JiggleSwing Clone()
        {
            // The copy is independent for the same reason: every field is a bool or a double.
            return (JiggleSwing)MemberwiseClone();
        }

        // Swing
        public bool On = true;
        public double Amount = 1;
        public double RateLo = 300, RateHi = 800;
        public double Attack = 0.06, Release = 0.45;
        public double FreqMul = 0.6, ZetaMul = 1.2, LimMul = 1.7;
    }
}
