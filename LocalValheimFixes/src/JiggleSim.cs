/*
 * Step turns the chest's world motion into bounded displacements, and Pose turns those
 * displacements into a bone pose. MakeRest builds a rest frame once, and BreastJiggle holds that
 * frame together with a parameter set that can be swapped at any time. Step is called once per
 * frame with the parent joint's world transform. It differences the marker's path into filtered
 * velocity and angular velocity, maps them into the chest basis, and integrates the spring in
 * substeps. Pose is then read for the resulting position, rotation and scale. History in the prev
 * fields links consecutive Steps, and Reset clears it.
 */
using System;

namespace LocalValheimFixes {

// Breast jiggle as a damped spring per axis in the chest frame, driven by the chest's
// linear acceleration, its rotation (Coriolis, Euler and centrifugal terms) and gravity,
// integrated in fixed substeps. A soft limit above SoftStart of the travel ellipsoid
// pushes back along its normal, and a hard limit holds the motion at HardAt.

public sealed class JiggleParams {
    /// <summary>
    /// Each array holds one value per chest-frame axis, and index 1 is the up axis that gravity
    /// acts on. Ellipsoid uses LimPos where the displacement is zero or positive on that axis and
    /// LimNeg where it is negative.
    /// </summary>
    public JiggleStage Base = new JiggleStage {
        Freq  = new double[] { 2.5,   3.2,   5.5 },
        Zeta  = new double[] { 0.24,  0.22,  0.40 },
        LimPos = new double[] { 0.025, 0.025, 0.012 },
        LimNeg = new double[] { 0.025, 0.030, 0.008 },
    };
    /// <summary>
    /// While On is false, Step zeroes Xt and Vt after every call. While it is on, this stage is a
    /// second spring driven by the reaction of the base stage.
    /// </summary>
    public JiggleStage Tip = new JiggleStage {
        On = false,
        Freq  = new double[] { 5.0, 4.5, 6.0 },
        Zeta  = new double[] { 0.20, 0.18, 0.30 },
        LimPos = new double[] { 0.008, 0.010, 0.005 },
        LimNeg = new double[] { 0.008, 0.010, 0.004 },
    };

    /// <summary>
    /// Inertia scales the accelerations caused by the frame's motion. Gravity scales only the
    /// change of gravity from its rest direction, so an upright chest adds no gravity term.
    /// </summary>
    public double Inertia   = 0.45;
    public double Gravity   = 0.70;
    /// <summary>
    /// Amount and Squash are read only by Pose, so changing them rescales the drawn motion without
    /// touching the simulated state.
    /// </summary>
    public double Amount    = 1.00;
    /// <summary>
    /// With a marker distance of 0.05, a MaxTurnDeg of 32 caps the sideways tip offset at 0.05·tan
    /// 32° ≈ 0.031.
    /// </summary>
    public double RotShare  = 0.750;
    public double MaxTurnDeg = 32;
    public double Radius    = 0.045;
    /// <summary>
    /// MarkerLocal never uses a MarkerFrac below 0.05.
    /// </summary>
    public double MarkerFrac = 0.66;
    public double SkinWeight = 0.85;
    /// <summary>
    /// A FilterHz of 0 or less turns the filter off. At 12 Hz and dt = 1/60, alpha = 1 − e^(−1.257)
    /// ≈ 0.715.
    /// </summary>
    public double FilterHz  = 12;
    public double MaxAccel  = 40;    // m/s2
    public double MaxSpeed  = 1.5;   // m/s, scaled by parent scale
    /// <summary>
    /// With dt = 1/60 there are 4 substeps of 1/240. With dt = 0.02, 4.8 is rounded up to 5
    /// substeps of 0.004.
    /// </summary>
    public double Substep   = 1.0/240;
    /// <summary>
    /// These thresholds apply to Ellipsoid's normalized coordinate, where 1 lies on the travel
    /// limits. SoftStart must stay below 1, because SoftLimit divides by 1 − SoftStart.
    /// </summary>
    public double SoftStart = 0.80;
    public double SoftFreq  = 8;
    public double HardAt    = 1.25;
    /// <summary>
    /// At their zero defaults there is no squash, and a hard-limit hit removes only the outward
    /// velocity.
    /// </summary>
    public double Squash;
    public double Bounce;
    public JiggleSupport Support = new JiggleSupport();
    public JiggleSwing Swing = new JiggleSwing();

    /// <summary>
    /// The stage, support and swing objects are replaced by their own Clone results, because a
    /// memberwise copy shares them with the original.
    /// </summary>
    public JiggleParams Clone() {
        var c = (JiggleParams)MemberwiseClone();
        c.Base = Base.Clone(); c.Tip = Tip.Clone(); c.Support = Support.Clone(); c.Swing = Swing.Clone();
        return c;
    }

    // Supported posture: the support multipliers applied to a clone, per axis.
    public JiggleParams Supported() {
        // This returns the same instance, not a copy, so writes to the result also change these
        // parameters.
        if (!Support.On) return this;
        var p = Clone();
        p.Inertia = Inertia * Support.InertiaMul;
        p.Swing.Amount = Swing.Amount * Support.SwingMul;
        // Both stages are scaled, even a Tip that is off. Axis 0 uses SideLimMul, and damping is
        // capped at 1: a ZetaMul of 3 would turn 0.40 into 1.2, which is held at 1. Gravity and
        // the other scalars keep their bare values.
        foreach (var st in new[] { p.Base, p.Tip }) for (int i = 0; i < 3; i++) {
            double lim = i == 0 ? Support.SideLimMul : Support.LimMul;
            st.Freq[i]   = st.Freq[i] * Support.FreqMul;
            st.Zeta[i]   = Math.Min(1, st.Zeta[i] * Support.ZetaMul);
            st.LimPos[i] = st.LimPos[i] * lim;
            st.LimNeg[i] = st.LimNeg[i] * lim;
        }
        return p;
    }

    // Eased tucked amounts, elementwise between the two with clamping outside [0, 1].
    public static void Blend(JiggleParams bare, JiggleParams clothed, double t, JiggleParams into) {
        // When t lies outside (0, 1), src copies that endpoint exactly. Otherwise values are
        // linear: bare Inertia 0.45 and clothed 0.3 at t = 0.5 give 0.375. Only Inertia,
        // Swing.Amount and the stage arrays are written.
        var src = t <= 0 ? bare : t >= 1 ? clothed : null;
        into.Inertia = src != null ? src.Inertia : bare.Inertia + (clothed.Inertia - bare.Inertia) * t;
        into.Swing.Amount = src != null ? src.Swing.Amount : bare.Swing.Amount + (clothed.Swing.Amount - bare.Swing.Amount) * t;
        BlendStage(bare.Base, clothed.Base, t, src != null ? src.Base : null, into.Base);
        BlendStage(bare.Tip, clothed.Tip, t, src != null ? src.Tip : null, into.Tip);
    }

    public const double SupportBlendSeconds = 0.3;

    private static void BlendStage(JiggleStage a, JiggleStage b, double t, JiggleStage src, JiggleStage into) {
        for (int i = 0; i < 3; i++) {
            into.Freq[i]   = src != null ? src.Freq[i]   : a.Freq[i]   + (b.Freq[i]   - a.Freq[i])   * t;
            into.Zeta[i]   = src != null ? src.Zeta[i]   : a.Zeta[i]   + (b.Zeta[i]   - a.Zeta[i])   * t;
            into.LimPos[i] = src != null ? src.LimPos[i] : a.LimPos[i] + (b.LimPos[i] - a.LimPos[i]) * t;
            into.LimNeg[i] = src != null ? src.LimNeg[i] : a.LimNeg[i] + (b.LimNeg[i] - a.LimNeg[i]) * t;
        }
    }
}

public sealed class JiggleRest {
    public D3 Head, Tail;
    public Q4 Q0;
    public M3 Basis;       // columns: forward, up, outward (from head to tail)
    /// <summary>
    /// Hand is −1 exactly when MakeRest flipped fwd, since before the flip (fwd × up)·outward is 1.
    /// Step multiplies the angular velocity and its rate by Hand.
    /// </summary>
    public double Hand = 1;
}

public sealed class BreastJiggle {
    public const double GRAVITY = 9.81;
    const double g = GRAVITY;

    public readonly JiggleRest Rest;
    /// <summary>
    /// Params is read on every Step and Pose, so swapping it, for instance for a blended set, takes
    /// effect on the next call.
    /// </summary>
    public JiggleParams Params;

    public D3 X, V;        // chest-frame displacement of the ellipsoid center
    public D3 Xt, Vt;      // the segment's own motion relative to the ellipsoid center
    /// <summary>
    /// Accel is the last saturated linear acceleration in the previous basis; the simulation never
    /// reads it back.
    /// </summary>
    public D3 Accel;
    public double Swing;             // smoothed weight of the twist swing stage
    public double TwistRate;         // the twist rate handed to the stage, rad/s about up

    bool hasPrev;
    D3 prevA, prevV, prevW;
    M3 prevM;
    /// <summary>
    /// prevN counts Steps since the last restart, and 0 means the velocity has no history yet.
    /// </summary>
    int prevN;
    double prevDt;
    /// <summary>
    /// Scratch stage refilled whenever the swing is active, so Step allocates nothing.
    /// </summary>
    readonly JiggleStage swingStage = new JiggleStage {
        Freq = new double[3], Zeta = new double[3], LimPos = new double[3], LimNeg = new double[3],
    };

    public BreastJiggle(JiggleRest rest, JiggleParams p) {
        Rest = rest; Params = p;
        Reset();
    }

    /// <summary>
    /// Clearing hasPrev makes the next Step rebuild its history, so the first velocity cannot
    /// spike.
    /// </summary>
    public void Reset() { X = Xt = default(D3); V = Vt = default(D3); hasPrev = false; Accel = default(D3); Swing = 0; TwistRate = 0; }

    // Capture the bind pose relative to the local skeleton frame.
    // headWorld/midWorld disambiguate the forward direction.
    public static JiggleRest MakeRest(D3 head, Q4 q0, D3 tailLocal, M3 parentRot, D3 headWorld, D3 midWorld) {
        var tail = head + QRotate(q0, tailLocal);
        // Up is the world up expressed in the parent frame, and outward is the head-to-tail
        // direction with its up component removed. A tail straight above the head makes outward
        // zero.
        var up = MulMtV(parentRot, new D3(0, 1, 0));
        var outward = tail - head;
        outward = Norm(outward - up * Dot(outward, up));
        var fwd = Cross(up, outward);
        // fwd is flipped so that, in world space, it points from midWorld toward headWorld.
        if (Dot(MulMV(parentRot, fwd), headWorld - midWorld) < 0) fwd = fwd * -1.0;
        var hand = Dot(Cross(fwd, up), outward) < 0 ? -1.0 : 1.0;
        return new JiggleRest { Head = head, Q0 = q0, Tail = tail,
            Basis = new M3(fwd, up, outward), Hand = hand };
    }

    /// <summary>
    /// With MarkerFrac 0.66 and a tail 0.1 from the head, the marker lies 0.066 along the segment.
    /// </summary>
    D3 MarkerLocal() { return Rest.Head + (Rest.Tail - Rest.Head) * Math.Max(0.05, Params.MarkerFrac); }

    // parentPos, parentRot and parentScale are the parent joint's world position, rotation
    // matrix (first column +x, second +y, third +z of the joint's frame) and world scale.
    // prevA/prevM hold the previous step's world marker position and basis; accelerations are
    // differences of filtered velocities in the parent frame and limits scale with parentScale.
    public void Step(double dt, D3 parentPos, M3 parentRot, double parentScale = 1) {
        var p = Params; var r = Rest;
        var marker = parentPos + MulMV(parentRot, MarkerLocal()) * parentScale;
        var m = MulMM(parentRot, r.Basis);

        // dt that is zero, negative or NaN leaves all state untouched.
        if (!(dt > 0)) return;                       // paused, no clock
        double ang = 0;
        // The turn angle comes from the trace of prevMᵀm: no turn gives tr = 3 and an angle of 0,
        // and a 90° turn gives tr = 1 and acos 0 = π/2.
        if (hasPrev) { double tr = 0; for (int i = 0; i < 3; i++) tr += Dot(prevM.Col(i), m.Col(i));
            ang = Math.Acos(Math.Max(-1, Math.Min(1, (tr - 1) / 2))); }
        // Start over after a long frame, a jump of the marker or a sudden turn.
        if (!hasPrev || dt > 0.1 || Len(marker - prevA) > 1.0 || ang > Math.PI / 2) {
            // X and V are kept: only the history restarts, and the spring does not advance this
            // frame.
            hasPrev = true; prevA = marker; prevM = m; prevV = prevW = default(D3); prevN = 0; prevDt = dt;
            return;                                  // no velocity yet
        }

        var wRaw = default(D3);
        // Summing the cross products of matching columns gives the rotation axis. Its length is
        // then replaced by ang/dt, and a vanishing sum gives zero.
        for (int i = 0; i < 3; i++) wRaw += Cross(prevM.Col(i), m.Col(i));
        double wMag = Len(wRaw);
        var w = wMag > 1e-12 ? wRaw * (ang / (dt * wMag)) : default(D3);

        var vRaw = (marker - prevA) * (1.0 / dt);
        double alpha = p.FilterHz > 0 ? 1 - Math.Exp(-2 * Math.PI * p.FilterHz * dt) : 1;
        // On the first Step after a restart, prevV and prevW are placeholders, so raw rates are
        // used and both accelerations are zero.
        bool steady = prevN == 0;
        var v = steady ? vRaw : Lerp(prevV, vRaw, alpha);
        var wf = steady ? w : Lerp(prevW, w, alpha);
        // Each velocity belongs to its own frame, so the two lengths are averaged: 1/30 and 1/60
        // give 0.025.
        double aDt = (prevDt + dt) / 2;
        var aRaw = !steady ? (v - prevV) * (1.0 / aDt) : default(D3);
        var af = !steady ? (wf - prevW) * (1.0 / aDt) : default(D3);
        // Smooth saturation of the acceleration at MaxAccel.
        aRaw = aRaw * (1.0 / Math.Sqrt(1 + Dot(aRaw, aRaw) / (p.MaxAccel * p.MaxAccel)));
        // The saturation above turns 40 m/s² into 28.3 and 400 into 39.8.
        var localAccel = MulMtV(prevM, aRaw);     // previous-frame basis
        var localOmega = MulMtV(m, wf) * r.Hand;   // current basis
        var localOmegaDot = MulMtV(m, af) * r.Hand; // angular acceleration, for the Euler term
        // The substep loop blends from gravPrev to gravCur, spreading a fast turn's gravity change
        // over the substeps.
        var gravPrev = MulMtV(prevM, new D3(0, -g, 0));
        var gravCur = MulMtV(m, new D3(0, -g, 0));
        Accel = localAccel;

        var stage = p.Base; var sw = p.Swing; TwistRate = localOmega.Y;
        if (sw != null && sw.On) {
            // The twist rate in deg/s is mapped from RateLo to RateHi, which must differ, then
            // smoothstepped: a level of 0.25 becomes 0.156.
            double rate = Math.Abs(localOmega.Y) * 180 / Math.PI;
            double target = Math.Min(1, Math.Max(0, (rate - sw.RateLo) / (sw.RateHi - sw.RateLo)));
            double lin = target * target * (3 - 2 * target);     // smoothstep across the level
            // Attack and Release act as time constants in seconds, for a rising and a falling
            // level respectively.
            Swing += (lin - Swing) * (1 - Math.Exp(-dt / (lin > Swing ? sw.Attack : sw.Release)));
            double amt = Swing * sw.Amount;
            if (amt > 0) {
                var b = p.Base; stage = swingStage;
                // Only axis 0 changes. A FreqMul of 2 at amt 0.5 multiplies the base frequency by
                // 1.5.
                double fm = 1 + (sw.FreqMul - 1) * amt, zm = 1 + (sw.ZetaMul - 1) * amt, lm = 1 + (sw.LimMul - 1) * amt;
                for (int i = 0; i < 3; i++) { stage.Freq[i] = b.Freq[i]; stage.Zeta[i] = b.Zeta[i]; stage.LimPos[i] = b.LimPos[i]; stage.LimNeg[i] = b.LimNeg[i]; }
                stage.Freq[0] = b.Freq[0] * fm;
                stage.Zeta[0] = Math.Min(1, b.Zeta[0] * zm);
                stage.LimPos[0] = b.LimPos[0] * lm;
                stage.LimNeg[0] = b.LimNeg[0] * lm;
            }
        }
        // Subtracting 1e-9 keeps an exact multiple of Substep from rounding up to an extra
        // substep.
        int n = Math.Max(1, (int)Math.Ceiling(dt / p.Substep - 1e-9));
        double h = dt / n;
        for (int s = 1; s <= n; s++) {
            var gEff = Lerp(gravPrev, gravCur, (double)s / n);
            D3 coriolis = Cross(localOmega, V), euler = Cross(localOmegaDot, X);
            var centrifugal = Cross(localOmega, Cross(localOmega, X));
            var rel = default(D3); var acc = default(D3);
            for (int i = 0; i < 3; i++) {
                // With k = 2π·freq, 2.5 Hz gives k² ≈ 247, so a 10 mm displacement pulls back at
                // 2.47 m/s².
                rel[i] = p.Inertia * (-localAccel[i] - 2 * coriolis[i] - euler[i] - centrifugal[i]) + p.Gravity * (gEff[i] - (i == 1 ? -g : 0));
                double k = 2 * Math.PI * stage.Freq[i];
                acc[i] = rel[i] - k * k * X[i] - 2 * stage.Zeta[i] * k * V[i];
            }
            SoftLimit(ref acc, X, stage, parentScale, p);
            // V is updated before X uses it, and the speed is capped between the two updates.
            for (int i = 0; i < 3; i++) V[i] += acc[i] * h;
            double vmag = Len(V), vlim = p.MaxSpeed * parentScale;
            if (vmag > vlim) V = V * (vlim / vmag);
            for (int i = 0; i < 3; i++) X[i] += V[i] * h;
            HardLimit(ref X, ref V, stage, parentScale, p.HardAt, p.Bounce);
            if (p.Tip.On) {
                for (int i = 0; i < 3; i++) {
                    double k = 2 * Math.PI * p.Tip.Freq[i];
                    // -(acc − rel) is the negative of the base's spring, damping and soft-limit
                    // pull, so the tip lags the base.
                    double rate = -(acc[i] - rel[i]) - k * k * Xt[i] - 2 * p.Tip.Zeta[i] * k * Vt[i];
                    Vt[i] += rate * h; Xt[i] += Vt[i] * h;
                }
                HardLimit(ref Xt, ref Vt, p.Tip, parentScale, p.HardAt, p.Bounce);
            }
        }
        if (!p.Tip.On) { Xt = default(D3); Vt = default(D3); }

        prevA = marker; prevM = m; prevV = v; prevW = wf; prevN++; prevDt = dt;
    }

    public D3 Displacement() { return X + Xt; }

    /// <summary>
    /// Displacements go from the chest frame to the parent-local frame, are divided by scale and
    /// SkinWeight, and are multiplied by Amount: 10 mm at SkinWeight 0.85 becomes 11.8 mm.
    /// </summary>
    public JigglePose Pose(double parentScale = 1) {
        var p = Params; var r = Rest;
        var mm = r.Basis;
        double den = p.Amount / (parentScale * p.SkinWeight);
        D3 pX = MulMV(mm, X) * den, pXt = MulMV(mm, Xt) * den;
        var disp = pX + pXt;
        var axis = MarkerLocal() - r.Head; double L = Len(axis);
        var aDir = axis * (1.0 / L);
        // The tip offset is made perpendicular to the axis and capped at maxDef before it becomes
        // a rotation.
        var tipPos = pX * p.RotShare + pXt;
        tipPos -= aDir * Dot(tipPos, aDir);
        double maxDef = L * Math.Tan(p.MaxTurnDeg * Math.PI / 180);
        double tlen = Len(tipPos);
        if (tlen > maxDef) tipPos *= maxDef / tlen;
        var segQ = QFromTo(aDir, Norm(axis + tipPos));
        // At the ±0.1 clamp the lateral scale is 0.9 and the other two are 1.054, so their product
        // stays 1.
        double sqAxis = Math.Max(-0.1, Math.Min(0.1, p.Amount * p.Squash * X.Y / (p.Radius * parentScale)));
        double sqLat = 1 - sqAxis, sqAlong = 1 / Math.Sqrt(sqLat);
        // The basis up axis is taken in bone-local terms to choose which local axis receives the
        // lateral scale.
        var mainAx = QRotate(QConj(r.Q0), mm.C1);
        var scale = Math.Abs(mainAx.X) >= Math.Abs(mainAx.Z) ? new D3(sqLat, sqAlong, sqAlong) : new D3(sqAlong, sqAlong, sqLat);
        var rot = QMul(segQ, r.Q0);
        var offL = QRotate(QConj(r.Q0), axis);
        var tOff = QRotate(rot, new D3(offL.X * scale.X, offL.Y * scale.Y, offL.Z * scale.Z));
        // Subtracting tOff − axis places the rotated, scaled marker at its rest point plus disp.
        var pos = r.Head + (disp - (tOff - axis));
        return new JigglePose { Position = pos, Quaternion = rot, Scale = scale };
    }

    // Normalized ellipsoid coordinate of x; L receives the radii on x's side, scaled by s.
    static double Ellipsoid(D3 x, JiggleStage lim, double s, out D3 L) {
        // With LimPos 0.025 on the up axis, an up displacement of 0.02 alone gives c = 0.8.
        double c = 0; L = default(D3);
        for (int i = 0; i < 3; i++) { L[i] = (x[i] >= 0 ? lim.LimPos[i] : lim.LimNeg[i]) * s;
            c += x[i] / L[i] * (x[i] / L[i]); }
        return Math.Sqrt(c);
    }

    static void SoftLimit(ref D3 a, D3 x, JiggleStage lim, double s, JiggleParams p) {
        double c = Ellipsoid(x, lim, s, out var L);
        if (c <= p.SoftStart) return;
        // t runs from 0 at SoftStart to 1 on the surface. At c = 0.9 and 8 Hz, t = 0.5, which
        // gives a stiffness of 2527·0.25 ≈ 632.
        double t = (c - p.SoftStart) / (1 - p.SoftStart);
        double om = 2 * Math.PI * p.SoftFreq;
        double inj = om * om * t * t;
        var nrm = Norm(new D3(x.X / (L.X * L.X), x.Y / (L.Y * L.Y), x.Z / (L.Z * L.Z)));
        double perp = Dot(x, nrm);             // displacement along the outward normal
        for (int i = 0; i < 3; i++) a[i] -= inj * perp * nrm[i];
    }

    static bool HardLimit(ref D3 x, ref D3 v, JiggleStage lim, double s, double hardAt, double bounce) {
        double c = Ellipsoid(x, lim, s, out var L);
        if (c <= hardAt) return false;
        // The displacement is scaled back onto the hardAt shell. Outward normal velocity is
        // removed, and Bounce times that velocity is also reflected.
        for (int i = 0; i < 3; i++) x[i] *= hardAt / c;
        var nrm = Norm(new D3(x.X / (L.X * L.X), x.Y / (L.Y * L.Y), x.Z / (L.Z * L.Z)));
        double vo = Dot(v, nrm);
        if (vo > 0) for (int i = 0; i < 3; i++) v[i] -= (1 + bounce) * vo * nrm[i];
        return true;
    }

    // Vector algebra
    static double Dot(D3 a, D3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
    static D3 Cross(D3 a, D3 b) { return new D3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
    static double Len(D3 a) { return Math.Sqrt(Dot(a, a)); }
    static D3 Lerp(D3 a, D3 b, double t) { return new D3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t); }
    /// <summary>
    /// Vectors shorter than 1e-12 normalize to zero rather than dividing.
    /// </summary>
    static D3 Norm(D3 a) { double l = Len(a); return l > 1e-12 ? a * (1 / l) : default(D3); }
    static D3 MulMV(M3 m, D3 v) { return new D3(m.C0.X * v.X + m.C1.X * v.Y + m.C2.X * v.Z,
        m.C0.Y * v.X + m.C1.Y * v.Y + m.C2.Y * v.Z, m.C0.Z * v.X + m.C1.Z * v.Y + m.C2.Z * v.Z); }
    /// <summary>
    /// Multiplies by the transpose, taking world vectors into the frame of m's columns.
    /// </summary>
    static D3 MulMtV(M3 m, D3 v) { return new D3(Dot(m.C0, v), Dot(m.C1, v), Dot(m.C2, v)); }
    static M3 MulMM(M3 a, M3 b) { return new M3(MulMV(a, b.C0), MulMV(a, b.C1), MulMV(a, b.C2)); }
    static Q4 QMul(Q4 q, Q4 r) { return new Q4(
        q.W * r.X + q.X * r.W + q.Y * r.Z - q.Z * r.Y, q.W * r.Y - q.X * r.Z + q.Y * r.W + q.Z * r.X,
        q.W * r.Z + q.X * r.Y - q.Y * r.X + q.Z * r.W, q.W * r.W - q.X * r.X - q.Y * r.Y - q.Z * r.Z); }
    static Q4 QConj(Q4 q) { return new Q4(-q.X, -q.Y, -q.Z, q.W); }
    static Q4 QFromTo(D3 a, D3 b) {
        var c = Cross(a, b); double d = 1 + Dot(a, b);
        // Opposite directions have no unique shortest turn, so identity is returned.
        if (d < 1e-8) return new Q4(0, 0, 0, 1);
        double len = Math.Sqrt(c.X * c.X + c.Y * c.Y + c.Z * c.Z + d * d);
        return new Q4(c.X / len, c.Y / len, c.Z / len, d / len);
    }
    public static D3 QRotate(Q4 q, D3 v) { var qv = new D3(q.X, q.Y, q.Z);
        var t = Cross(qv, v) * 2.0; return v + t * q.W + Cross(qv, t); }
}

} // namespace LocalValheimFixes
