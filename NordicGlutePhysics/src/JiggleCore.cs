using System;
using LocalValheimFixes; // small D3/M3/Q4 structs, math only

// PURE JIGGLE MODEL. No Unity, no game, no I/O: takes plain numbers, returns plain
// numbers. Frames: world position and orientation (parent's real world R) plus the
// scale the chain inherits.

namespace NordicGlutePhysics
{

/// <summary>
/// World position P, world rotation R whose columns are the frame's axes, and the inherited uniform
/// scale S.
/// </summary>
public struct GluteFrame { public D3 P; public M3 R; public double S; public GluteFrame(D3 p, M3 r, double s){P=p;R=r;S=s;} }

public sealed class GluteParams
{
    public double[] Freq;             // Hz natural frequency, x out / y up / z back
    public double[] Zeta;             // damping ratio per axis
    public double[] LimPos;           // travel at scale 1, x/y/z metres
    public double[] LimNeg;
    public double Inertia = 1.0;      // drive response gain
    public double Twist = 2.0;        // weight of the rotational part (angular acceleration x lever)
    public double HpHz = 0.8;         // gradual-movement filter cutoff; directed motion slower than it counts as steady run
    public double Steady = 0.2;
    public double EnvK = 1.5;         // steady ride level
    public double EnvAttack = 0.25; public double EnvRelease = 1.5; // s, per axis
    public double DriveHz = 3;        // second-order lowpass on the drive: natural in-out rhythm,
                                      // not heel-strike jolt copied point by point
    public double Gravity = 0.1;      // share of gravity the motion reacts to
    public double Amount = 1;         // strength of the shown motion
    public double ThighDrive = 0.3;   // how much the drive uses the thigh as the moving origin: 0 = the
                                      // hip alone, 1 = the thigh
    public double PivotUp = 0.06;     // how far under the glute (in hip scale) the swing pivot sits
    public double PivotIn = 0.08;     // ... and how far in from the glute
    public double RotShare = 1.0;     // how much of the displacement is also shown as rotation
    public double MaxTurnDeg = 25;    // limit on how far the glute turns off its rest pose (smooth bending)
    public double FilterHz = 12;      // lowpass on the per-frame velocity readings
    public double MaxAccel = 60;      // m/s^2 soft ceiling on the measured acceleration
    public double MaxSpeed = 1.2;     // m/s at scale 1
    public double Substep = 1.0 / 240; // explicit integration; the soft limit runs inside this same loop
    // Travel limits are not hard walls the spring bounces off. The model ramps in an extra pull
    // that grows with how far past SoftStart the point is, plus damping along the limit normal;
    // nothing beyond HardAt survives. One ellipsoid is used for every axis.
    public double SoftStart = 0.70;       // depth where the ramp begins
    public double SoftFreq = 5.0;         // Hz at the depth of the limit; the pull grows with the square of the depth past SoftStart
    public double LimZeta = 0.9;          // damping along the limit, same for every axis
    public double HardAt = 1.3;           // limit + 30 %

    public GluteParams Clone()
    {
        // MemberwiseClone shares the four arrays; copying them keeps edits to the clone out of the
        // source.
        var q = (GluteParams)MemberwiseClone();
        q.Freq = (double[])Freq.Clone(); q.Zeta = (double[])Zeta.Clone();
        q.LimPos = (double[])LimPos.Clone(); q.LimNeg = (double[])LimNeg.Clone();
        return q;
    }
}

public static class GlutePresets
{
    public static readonly string[] Names = { "light", "visible", "strong" }; // softest at the front
    /// <summary>
    /// Matching ignores case; null or any unlisted name falls through to the "visible" values.
    /// </summary>
    public static GluteParams For(string name)
    {
        // per-axis natural frequencies x out / y up / z back, damping ratios,
        // travel limits at scale 1 (x+, y+, z+, x-, y-, z-)
        switch ((name ?? "").ToLowerInvariant())
        {
            case "light":   return Make(new[]{2.4,1.8,2.5},new[]{0.9,0.9,0.9},new[]{.018,.020,.020,.014,.024,.014}, 0.65, 0.30);
            case "strong":  return Make(new[]{2.0,1.5,2.1},new[]{0.8,0.8,0.8},new[]{.026,.030,.030,.022,.036,.022}, 1.10, 0.30);
            default:        return Make(new[]{2.2,1.6,2.3},new[]{0.85,0.85,0.85},new[]{.022,.026,.026,.018,.030,.018}, 0.9, 0.30);
        }
    }
    /// <summary>
    /// lim holds x+, y+, z+ then x-, y-, z-. Steady here overrides the 0.2 default; every other
    /// field keeps its default.
    /// </summary>
    private static GluteParams Make(double[] f,double[] z,double[] lim,double inertia,double steady)
        => new GluteParams{Freq=f,Zeta=z,LimPos=new[]{lim[0],lim[1],lim[2]},LimNeg=new[]{lim[3],lim[4],lim[5]},Inertia=inertia,Steady=steady};
}

// One side's jiggle: a damped spring per axis in a local driving frame, driven by the
// measured acceleration of the anchor. The math is relative and measured from each
// avatar's own frames, so nothing here depends on where the body is or which way it faces.
public sealed class GluteSide
{
    public const double Gravity = 9.81;

    // Built once from the rest pose: the glute's head position in the hip's and in the
    // thigh's frame, and the local driving frame (x = outward, y = up, z = away from the body).
    public readonly D3 HeadHip, HeadThigh;
    public readonly M3 Basis;
    public readonly double Hand; // +1 when the driving frame is right-handed

    public GluteParams Params;

    // State (local frame coordinates).
    public D3 X, V, Lp, Env, Drive, F1, F2;

    // Previous frame, for the discrete measurement.
    private struct Prev { public D3 A, P, V, W; public M3 M; public int N; public double Dt; }
    private Prev prev; private bool hasPrev;

    public GluteSide(D3 headHip, D3 headThigh, M3 hipRot, D3 headWorld, D3 midWorld, GluteParams p)
    {
        HeadHip = headHip; HeadThigh = headThigh;
        // Driving frame (local): x outward, y up, z away from the body. Seed from the hip's own up
        // axis, with the away axis made perpendicular to it, and the outward axis flipped if needed
        // so it points from the middle toward this side.
        D3 up = MulMtV(hipRot, new D3(0, 1, 0));
        // up and a0 are world up and world -z read in the hip's rest frame. Basis is therefore
        // hip-local, hip.R * Basis gives its world axes, and at rest its y is world up.
        D3 a0 = MulMtV(hipRot, new D3(0, 0, -1));
        // Removes any part of a0 along up, so the basis stays orthonormal even when hipRot is not
        // exactly orthonormal.
        a0 = Norm(a0 - up * Dot(a0, up));
        D3 out0 = Cross(up, a0);
        // Points x from midWorld toward this side, compared in world space, so the two sides get
        // mirrored frames.
        if (Dot(MulMV(hipRot, out0), headWorld - midWorld) < 0) out0 = out0 * -1;
        Basis = new M3(out0, up, a0);
        // out0 x up equals a0 unless out0 was flipped, so Hand is -1 exactly on a flipped frame.
        Hand = Dot(Cross(out0, up), a0) < 0 ? -1 : 1;
        Params = p;
        Reset();
    }

    public void Reset() { X = new D3(0,0,0); V = new D3(0,0,0); Lp = new D3(0,0,0); Env = new D3(0,0,0); Drive = new D3(0,0,0); F1 = new D3(0,0,0); F2 = new D3(0,0,0); hasPrev = false; }

    // The moving origin of the drive: the hip's head on its own, optionally blended with the
    // thigh's head.
    private D3 Anchor(GluteFrame hip, GluteFrame thigh)
    {
        D3 anchor = hip.P + MulMV(hip.R, HeadHip) * hip.S;
        double tw = Params.ThighDrive;
        if (tw != 0)
        {
            D3 thighAnchor = thigh.P + MulMV(thigh.R, HeadThigh) * thigh.S;
            // With ThighDrive 0.3 the anchor sits 30 % of the way from the hip-derived head to the
            // thigh-derived head.
            anchor = anchor + (thighAnchor - anchor) * tw;
        }
        return anchor;
    }

    // Advance one frame: read the frames, integrate the jiggle, and store results for Motion/Pose.
    public void Step(double dt, GluteFrame hip, GluteFrame thigh)
    {
        GluteParams p = Params;
        double hipScale = hip.S;
        D3 anchor = Anchor(hip, thigh);
        M3 cur = MulMM(hip.R, Basis);
        // Zero, negative or NaN dt leaves all state untouched.
        if (!(dt > 0)) return;

        // DISCRETE measurement from frame to frame: the anchor's velocity and the driving
        // frame's angular velocity are read from the change since the last frame, smoothed,
        // and differentiated into the linear acceleration plus the rotational part
        // (angular acceleration x lever, weighted by Twist - 1).
        double ang = 0;
        // mt is the trace of prev.M^T * cur, so ang holds the turn angle in radians. The clamp
        // keeps Acos defined under rounding.
        if (hasPrev) { double mt = 0; for (int i = 0; i < 3; i++) mt += Dot(prev.M.Col(i), cur.Col(i)); ang = Math.Acos(Math.Max(-1, Math.Min(1, (mt - 1) / 2))); }
        // Re-seeds when dt is above 0.1 s, the anchor jumps more than 1 unit, or the frame turns
        // past 90 degrees.
        if (!hasPrev || dt > 0.1 || Len(anchor - prev.A) > 1 || ang > Math.PI/2) // no valid previous frame, or a jump
        {
            prev = new Prev { A = anchor, M = cur, P = hip.P, V = new D3(0,0,0), W = new D3(0,0,0), N = 0, Dt = dt };
            hasPrev = true;
            // X and V are kept. The next frame only stores velocities, so real acceleration
            // reaches the spring two frames after a re-seed.
            return; // re-seeded: the point rests this frame
        }
        D3 omega = new D3(0,0,0);
        // The summed cross products lie along the rotation axis with length 2 sin(angle). The
        // 90-degree re-seed keeps this away from 180 degrees, where the sum vanishes.
        for (int i = 0; i < 3; i++) omega = omega + Cross(prev.M.Col(i), cur.Col(i));
        double rangl = Len(omega);
        // Rescaled to angle/dt: 0.05 rad over dt 0.02 gives 2.5 rad/s.
        omega = rangl > 1e-12 ? omega * (ang / (dt * rangl)) : new D3(0,0,0);
        D3 transV = (anchor - prev.A) * (1.0 / dt);
        // One-pole factor: FilterHz 12 at dt 1/60 gives about 0.72. FilterHz 0 turns smoothing
        // off.
        double aF = p.FilterHz > 0 ? 1 - Math.Exp(-2 * Math.PI * p.FilterHz * dt) : 1;
        bool first = prev.N == 0;
        D3 smV = first ? transV : Lerp(prev.V, transV, aF);
        D3 smW = first ? omega : Lerp(prev.W, omega, aF);
        // Each smoothed velocity belongs to the middle of its interval, so their difference spans
        // the mean of the two dt values.
        double dts = (prev.Dt + dt) / 2;
        D3 accel = first ? new D3(0,0,0) : (smV - prev.V) * (1.0 / dts);
        D3 angAcc = first ? new D3(0,0,0) : (smW - prev.W) * (1.0 / dts);
        // prev.A - prev.P is the lever from the hip origin to the anchor. Twist 1 drops this term;
        // the default 2 adds it once.
        accel = accel + Cross(angAcc, prev.A - prev.P) * (p.Twist - 1);
        // soft ceiling on the measured acceleration
        accel = accel * (1.0 / Math.Sqrt(1 + Dot(accel, accel) / (p.MaxAccel * p.MaxAccel)));
        D3 localAccel = MulMtV(prev.M, accel);
        // 1st-order HP removes the steady offset; the rest of the signal is split by amplitude
        double bHp = p.HpHz > 0 ? 1 - Math.Exp(-2 * Math.PI * p.HpHz * dt) : 0;
        // HpHz 0.8 at dt 1/60 gives a factor of about 0.08. HpHz 0 freezes Lp, so after a Reset hp
        // is the whole signal.
        Lp = Lerp(Lp, localAccel, bHp);
        D3 hp = localAccel - Lp;
        D3 split = new D3(0,0,0);
        // An EnvAttack or EnvRelease of 0 gives a factor of 1, so the envelope jumps straight to
        // the input.
        double aE = 1 - Math.Exp(-dt / p.EnvAttack), rE = 1 - Math.Exp(-dt / p.EnvRelease);
        for (int i = 0; i < 3; i++)
        {
            double m = Math.Abs(hp[i]);
            double th = p.EnvK * Env[i];
            // The threshold uses the envelope from before this frame's update. Env 2, EnvK 1.5 and
            // |hp| 5 give over 2 and under 3, so the output is 2 + 0.3 x 3 = 2.9 at the preset
            // Steady.
            double over = Math.Max(0, m - th), under = Math.Min(m, th);
            split[i] = Math.Sign(hp[i]) * (over + p.Steady * under);
            Env[i] = Env[i] + (m - Env[i]) * (m > Env[i] ? aE : rE);
        }
        // drive rhythm: two cascaded first-order lowpasses on the drive, so heel vibration cannot
        // reach the jiggle
        D3 prevDrive = F2;
        if (p.DriveHz > 0)
        {
            // Both stages use the same factor. DriveHz 0 passes the split signal straight through.
            double bd = 1 - Math.Exp(-2 * Math.PI * p.DriveHz * dt);
            F1 = Lerp(F1, split, bd);
            F2 = Lerp(F2, F1, bd);
        }
        else { F1 = split; F2 = split; }
        D3 drive = F2;
        Drive = drive;

        // gravity in the driving frame at the start and at the end of the step
        D3 gPrev = MulMtV(prev.M, new D3(0, -Gravity, 0)), gCur = MulMtV(cur, new D3(0, -Gravity, 0));
        // substeps split the step's own rotation: the gravity reaction and the drive
        // move during the step instead of being read only at its end
        int nsub = Math.Max(1, (int)Math.Ceiling(dt / p.Substep - 1e-9));
        double hs = dt / nsub;
        for (int si = 1; si <= nsub; si++)
        {
        // si runs from 1 to nsub, so the last substep uses exactly gCur and this frame's drive.
        D3 gSub = Lerp(gPrev, gCur, (double)si / nsub);
        D3 drSub = Lerp(prevDrive, drive, (double)si / nsub);
        D3 acc = new D3(0,0,0);
        for (int i = 0; i < 3; i++)
        {
            // Subtracting the rest value (0, -9.81, 0) makes the gravity term zero while the
            // frame's y matches world up, so only tilt drives it.
            double u = -p.Inertia * drSub[i] + p.Gravity * (gSub[i] - (i == 1 ? -Gravity : 0));
            double w = 2 * Math.PI * p.Freq[i];
            // w = 2*pi*Freq: Freq 2.2 gives w of about 13.8 and w^2 of about 191.
            acc[i] = u - w * w * X[i] - 2 * p.Zeta[i] * w * V[i];
        }
        SoftLimit(ref acc, X, V, p, hipScale);
        // Semi-implicit Euler: velocity first, then position with the new velocity.
        for (int i = 0; i < 3; i++) V[i] = V[i] + acc[i] * hs;
        // The speed cap scales with the hip: 1.2 m/s at scale 1, 2.4 at scale 2. Direction is
        // kept.
        double vn = Len(V), vmax = p.MaxSpeed * hipScale;
        if (vn > vmax) V = V * (vmax / vn);
        for (int i = 0; i < 3; i++) X[i] = X[i] + V[i] * hs;
        HardLimit(ref X, ref V, p, hipScale);
        }

        prev = new Prev { A = anchor, M = cur, P = hip.P, V = smV, W = smW, N = prev.N + 1, Dt = dt };
    }

    // The current displacement and rotation from the rest pose.
    public void Motion(double hipScale, out Q4 Q, out D3 d)
    {
        GluteParams p = Params;
        M3 b = Basis;
        // X is in world units along the driving axes. Basis turns it hip-local, and dividing by
        // the hip scale gives hip-local units.
        d = MulMV(b, X) * (p.Amount / hipScale); // hip-local, relative to the avatar's own hip (works at any hip scale)
        // Swing (rotation) = the displacement read against a pivot below and in from the glute.
        D3 rod = b.C1 * -p.PivotUp + b.C2 * p.PivotIn;
        double rodLen = Len(rod); D3 rodDir = rod * (1.0 / rodLen);
        // Displacement along the rod does not tilt it; dropping that part keeps it out of the
        // angle cap.
        D3 dRot = d * p.RotShare; dRot = dRot - rodDir * Dot(dRot, rodDir); // twist is not produced
        // smooth limit on the swing angle: linear for small turns, settling near MaxTurnDeg
        double cap = rodLen * Math.Tan(p.MaxTurnDeg * Math.PI / 180);
        double n = Len(dRot);
        if (n > 1e-12) dRot = dRot * (cap * Math.Tanh(n / cap) / n);
        Q = QFromTo(rodDir, Norm(rod + dRot));
    }

    // Local pose for the glute bone and the thigh bone. The thigh bone rotates so its
    // lower end follows the glute's motion.
    public void Pose(GluteFrame hip, GluteFrame thigh, out D3 hipPos, out Q4 hipRot, out D3 thighPos, out Q4 thighRot)
    {
        Q4 q; D3 d;
        Motion(hip.S, out q, out d);
        hipPos = HeadHip + d; hipRot = q;
        // thigh bone: same swinging, lower end of the thigh follows the glute's motion
        D3 headAt = thigh.P + MulMV(thigh.R, HeadThigh) * thigh.S;
        // The thigh head, expressed in the hip's unscaled local frame.
        D3 lower = MulMtV(hip.R, headAt - hip.P) * (1.0 / hip.S);
        // Moved as if rigidly attached to the glute: rotated about HeadHip by q, then shifted by
        // d.
        D3 newLower = QRotate(q, lower - HeadHip) + HeadHip + d;
        D3 newHeadAt = hip.P + MulMV(hip.R, newLower) * hip.S;
        thighPos = MulMtV(thigh.R, newHeadAt - thigh.P) * (1.0 / thigh.S);
        Q4 qh = QuatFromMat(hip.R), qt = QuatFromMat(thigh.R);
        // qh q qh* is the glute's swing in world axes; conjugating by qt expresses that same turn
        // in the thigh's frame.
        thighRot = QMul(QMul(QConj(qt), QMul(QMul(qh, q), QConj(qh))), qt);
    }

    // ---------------- ellipsoid stops ----------------
    static void Ellipsoid(D3 x, GluteParams p, double s, out double r, out D3 L)
    {
        L = new D3(0,0,0);
        double t = 0;
        // Semi-axes are picked per sign, so each octant has its own limits scaled by s. r is 1 on
        // the limit surface, so x 0.011 against LimPos .022 gives 0.5. A zero limit divides by
        // zero.
        for (int i = 0; i < 3; i++) { L[i] = (x[i] >= 0 ? p.LimPos[i] : p.LimNeg[i]) * s; t += x[i]/L[i] * (x[i]/L[i]); }
        r = Math.Sqrt(t);
    }
    // Past SoftStart: accelerate toward the centre with an extra pull that
    // grows with how far past the point is, and damp the outward speed
    static void SoftLimit(ref D3 a, D3 x, D3 v, GluteParams p, double s)
    {
        double r; D3 L;
        Ellipsoid(x, p, s, out r, out L);
        if (r <= p.SoftStart) return;
        // depth 0 at SoftStart, 1 at the limit
        double depth = (r - p.SoftStart) / (1 - p.SoftStart);
        double wn = 2 * Math.PI * p.SoftFreq;
        // At depth 1 and SoftFreq 5 this is about 987 s^-2, and a quarter of that at depth 0.5.
        double kLim = wn * wn * depth * depth;
        // Gradient of the ellipsoid function, which is the outward normal at x.
        D3 g = Norm(new D3(x.X / (L.X * L.X), x.Y / (L.Y * L.Y), x.Z / (L.Z * L.Z)));
        double pen = Dot(x, g); // outward extent along the normal
        double dL = 2 * p.LimZeta * wn * depth;
        double vOut = Dot(v, g);
        // Damping uses the signed normal speed, so it slows inward as well as outward motion along
        // the normal.
        for (int i = 0; i < 3; i++) a[i] = a[i] - (kLim * pen + dL * vOut) * g[i];
    }
    static void HardLimit(ref D3 x, ref D3 v, GluteParams p, double s)
    {
        // the ellipsoid's semi-axes do not change under the uniform position scaling,
        // so one query serves both steps
        double r; D3 L;
        Ellipsoid(x, p, s, out r, out L);
        if (r <= p.HardAt) return;
        // r is linear under uniform scaling and the signs stay the same, so this lands exactly on
        // r = HardAt.
        for (int i = 0; i < 3; i++) x[i] = x[i] * (p.HardAt / r);
        D3 g = Norm(new D3(x.X / (L.X * L.X), x.Y / (L.Y * L.Y), x.Z / (L.Z * L.Z)));
        double vOut = Dot(v, g);
        // Only outward normal speed is removed.
        if (vOut > 0) for (int i = 0; i < 3; i++) v[i] = v[i] - vOut * g[i];
    }

    // small vector/matrix/quaternion helpers (closed-form)
    static double Dot(D3 a, D3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    static D3 Cross(D3 a, D3 b) => new D3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    static double Len(D3 a) => Math.Sqrt(Dot(a, a));
    static D3 Norm(D3 a) { double n = Len(a); return n > 1e-12 ? a * (1 / n) : new D3(0, 0, 0); }
    static D3 Lerp(D3 a, D3 b, double t) => new D3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
    static D3 MulMV(M3 m, D3 v) => new D3(m.C0.X * v.X + m.C1.X * v.Y + m.C2.X * v.Z, m.C0.Y * v.X + m.C1.Y * v.Y + m.C2.Y * v.Z, m.C0.Z * v.X + m.C1.Z * v.Y + m.C2.Z * v.Z);
    static D3 MulMtV(M3 m, D3 v) => new D3(m.C0.X * v.X + m.C0.Y * v.Y + m.C0.Z * v.Z, m.C1.X * v.X + m.C1.Y * v.Y + m.C1.Z * v.Z, m.C2.X * v.X + m.C2.Y * v.Y + m.C2.Z * v.Z);
    static M3 MulMM(M3 a, M3 b) => new M3(MulMV(a, b.C0), MulMV(a, b.C1), MulMV(a, b.C2));
    static Q4 QMul(Q4 q, Q4 r) => new Q4(q.W*r.X + q.X*r.W + q.Y*r.Z - q.Z*r.Y, q.W*r.Y - q.X*r.Z + q.Y*r.W + q.Z*r.X, q.W*r.Z + q.X*r.Y - q.Y*r.X + q.Z*r.W, q.W*r.W - q.X*r.X - q.Y*r.Y - q.Z*r.Z);
    static Q4 QConj(Q4 q) => new Q4(-q.X, -q.Y, -q.Z, q.W);
    static D3 QRotate(Q4 q, D3 v) { D3 u = new D3(q.X, q.Y, q.Z); D3 t = Cross(u, v) * 2; return v + t * q.W + Cross(u, t); }
    static Q4 QFromTo(D3 a, D3 b)
    {
        var c = Cross(a, b);
        double d = 1 + Dot(a, b);
        // Opposite vectors have no unique axis, so the identity is returned.
        if (d < 1e-8) return new Q4(0, 0, 0, 1);
        // (a x b, 1 + a.b) normalized is the half-angle quaternion for unit a and b.
        double ln = Math.Sqrt(c.X * c.X + c.Y * c.Y + c.Z * c.Z + d * d);
        return new Q4(c.X / ln, c.Y / ln, c.Z / ln, d / ln);
    }
    public static Q4 QuatFromMat(M3 m)
    {
        double m00 = m.C0.X, m01 = m.C0.Y, m02 = m.C0.Z, m10 = m.C1.X, m11 = m.C1.Y, m12 = m.C1.Z,
               m20 = m.C2.X, m21 = m.C2.Y, m22 = m.C2.Z;
        double tr = m00 + m11 + m22;
        Q4 r;
        // Branching on the trace or the largest diagonal keeps the divisor s away from zero.
        if (tr > 0) { double s = Math.Sqrt(tr + 1) * 2; r = new Q4((m12 - m21) / s, (m20 - m02) / s, (m01 - m10) / s, 0.25 * s); }
        else if (m00 > m11 && m00 > m22) { double s = Math.Sqrt(1 + m00 - m11 - m22) * 2; r = new Q4(0.25 * s, (m10 + m01) / s, (m20 + m02) / s, (m12 - m21) / s); }
        else if (m11 > m22) { double s = Math.Sqrt(1 + m11 - m00 - m22) * 2; r = new Q4((m10 + m01) / s, 0.25 * s, (m21 + m12) / s, (m20 - m02) / s); }
        else { double s = Math.Sqrt(1 + m22 - m00 - m11) * 2; r = new Q4((m20 + m02) / s, (m21 + m12) / s, 0.25 * s, (m01 - m10) / s); }
        // Renormalized so a slightly non-orthonormal matrix still yields a unit quaternion.
        double ln = Math.Sqrt(r.X * r.X + r.Y * r.Y + r.Z * r.Z + r.W * r.W);
        return new Q4(r.X / ln, r.Y / ln, r.Z / ln, r.W / ln);
    }
}
}
