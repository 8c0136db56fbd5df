using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using BepInEx;
using UnityEngine;

using UniGLTF;
using UniGLTF.Utils;

namespace LocalValheimFixes
{
// Drives the two breast bones with its own solver. It runs late in the frame, after the spring
// bones. The bare and clothed parameter sets are blended by whether a chest garment is shown.
[DefaultExecutionOrder(11020)]
sealed class BreastJiggleDriver : MonoBehaviour
{
	// The two breasts, left first.
	readonly List<Breast> breasts = new List<Breast>();

	JiggleParams bare, clothed, blended;
	int steppedFrame = -1;

	// How much of the clothed parameters applies, 0..1: bare at rest, clothed at full. It eases
	// over three tenths of a second rather than switching.
	double support;
	bool wearing, known, loggedStep;
	WardrobeView wardrobe;
	string who;
	StringBuilder record;
	float recordLeft, recordAsked;

	// Parameters first: the solvers inside are built from them.
	internal bool Setup(List<(Transform bone, Transform tail)> pairs, JiggleParams p, string label)
	{
		who=label;
		bare=p;
		clothed=p.Supported();

		// Allocated once and blended into in place.
		blended=p.Clone();

		breasts.Clear();
		// Null without a glTF instance; the current local poses then serve as rest.
		var initial=GetComponent<RuntimeGltfInstance>()?.InitialTransformStates;

		// The direction reference. Without that bone, the model root is used.
		var hip=FindDeep(transform, "CC_Base_Hip");

		// Left first: the same axis towards the body means mirrored tangents on the two sides,
		// which the shared parameters require.
		foreach(var (b, tail) in pairs.OrderBy(x => x.bone.name.Contains("_L_")?0:1))
		{
			var parent=b.parent;
			// A bone without a parent, or a pair without a tail, is skipped.
			if(tail==null||parent==null)continue;

			Vector3 headRest; Quaternion parentRest;
			RestTRS(parent, initial, out _, out parentRest);
			RestTRS(b, initial, out headRest, out _);
			RestTRS(hip!=null ? hip : transform, initial, out var hipRest, out _);
			Quaternion localRot=Local(b, initial, out var breastPos);
			Local(tail, initial, out var tailPos);

			var rest=BreastJiggle.MakeRest(D(breastPos), Q(localRot),
				D(tailPos), M(parentRest), D(headRest), D(hipRest));

			breasts.Add(new Breast {
				Bone=b, Parent=parent, RestPos=breastPos, RestRot=localRot, RestScale=b.localScale,
				Solver=new BreastJiggle(rest, bare),
			});
		}

		// Log the derived rest axes so they can be checked.
		foreach(var br in breasts)
		{
			var r=br.Solver.Rest;
			var inv=CultureInfo.InvariantCulture;

			string V(D3 v, string format)=> v.X.ToString(format, inv)+","+v.Y.ToString(format, inv)+","+v.Z.ToString(format, inv);

			BreastPhysics.Log.LogDebug(
				$"Breast physics {who}/{br.Bone.name}: hand {r.Hand}, out {V(r.Basis.C0, "0.###")}, up {V(r.Basis.C1, "0.###")}, "
				+"fwd "+V(r.Basis.C2, "0.###")+", head "+V(r.Head, "0.####")+", tail "+V(r.Tail, "0.####"));
		}

		// Setup only succeeds with exactly two breasts and finite rest axes; a skipped pair makes
		// it fail.
		return breasts.Count==2 && breasts.All(b => Finite(b.Solver.Rest.Basis.C0)
			&& Finite(b.Solver.Rest.Basis.C1) && Finite(b.Solver.Rest.Basis.C2));
	}

	// Start the solvers from rest and register with the physics service.
	void OnEnable()
	{
		foreach(var b in breasts)b.Solver.Reset();

		// Repeated enables must not register twice.
		if(!BreastPhysics.Drivers.Contains(this))BreastPhysics.Drivers.Add(this);
	}

	// Hand the bones back at their rest pose.
	void OnDisable()
	{
		BreastPhysics.Drivers.Remove(this);

		foreach(var b in breasts)
		{
			if(b.Bone==null)continue;

			b.Bone.localPosition=b.RestPos;
			b.Bone.localRotation=b.RestRot;
			b.Bone.localScale=b.RestScale;
		}
	}

	void LateUpdate()
	{
		// The physics service is ticking and calls Tick itself.
		if(BreastPhysics.ServiceFrame >= Time.frameCount-1)return;

		try { Tick(); }
		catch(Exception e)
		{
			BreastPhysics.Log.LogError("Breast physics step failed, driver stopped: "+e);
			// Disabling runs OnDisable, which takes the driver off the service list and puts the
			// bones back at rest.
			enabled=false;
		}
	}

	// The stepping itself, separated out so the physics service can drive it directly. The frame
	// guard keeps it from stepping twice in one frame.
	internal void Tick()
	{
		if(steppedFrame==Time.frameCount || !isActiveAndEnabled || bare==null || breasts.Count!=2)return;

		steppedFrame=Time.frameCount;
		float dt=Time.deltaTime;

		// Log once when, and from where, stepping starts.
		if(!loggedStep)
		{
			loggedStep=true;

			BreastPhysics.Log.LogInfo(
				$"Breast physics {who}: first step at frame {Time.frameCount}, dt {dt:0.0000}, "
				+( BreastPhysics.ServiceFrame==Time.frameCount
					? "right after the spring service."
					: "in its own LateUpdate (spring service not ticking)."));
		}

		UpdateSupport(dt);

		double amount=BreastPhysics.Amount?.Value ?? 1f;

		bare.Amount=amount;
		clothed.Amount=amount;
		blended.Amount=amount;

		// Capture a couple of seconds of the model's own motion and write it out: the simulation
		// has to reproduce the feel, and a trace on disk can be compared frame for frame.
		float want=BreastPhysics.RecordSeconds?.Value ?? 0;

		if(want!=recordAsked)
		{
			recordAsked=want;
			recordLeft=want;
			// Setting a new value starts a fresh recording, and zero drops one in progress. Asking
			// again for the same length records nothing, because recordAsked still matches. The
			// header's 24 columns match the order written in Record.
			record=want>0 ? new StringBuilder(
				"frame,time,dt,support,"
					+"L_px,L_py,L_pz,L_qx,L_qy,L_qz,L_qw,L_x,L_y,L_z,"
					+"R_px,R_py,R_pz,R_qx,R_qy,R_qz,R_qw,R_x,R_y,R_z\n") : null;
		}

		foreach(var b in breasts)
		{
			if(b.Bone==null || b.Parent==null)continue;

			var size=b.Parent.lossyScale;
			// Mean of the absolute scale, e.g. (1, 2, -3) gives 2.
			double scale=(Mathf.Abs(size.x)+Mathf.Abs(size.y)+Mathf.Abs(size.z))/3.0;

			// Pose the rig reached this frame, in world space: motion comes from there. The
			// scale compensation is an average: a per-axis inverse scale would flatten the
			// breast to nothing on a fully squashed axis.
			b.Solver.Step(dt, D(b.Parent.position), M(b.Parent.rotation), scale);

			var pose=b.Solver.Pose(scale);

			var pos=new Vector3((float)pose.Position.X, (float)pose.Position.Y, (float)pose.Position.Z);
			var rot=new Quaternion((float)pose.Quaternion.X, (float)pose.Quaternion.Y,
				(float)pose.Quaternion.Z, (float)pose.Quaternion.W);

			var s=new Vector3((float)pose.Scale.X, (float)pose.Scale.Y, (float)pose.Scale.Z);

			// Never feed a non-finite pose to the rig: reset the solver instead.
			if(!Finite(pos) || !Finite(rot) || !Finite(s))
			{
				b.Solver.Reset();
				continue;
			}

			b.Bone.localPosition=pos;
			b.Bone.localRotation=rot;
			// The solver's scale is relative, so it multiplies the rest scale.
			b.Bone.localScale=Vector3.Scale(s, b.RestScale);
		}

		if(record!=null)Record(dt);
	}

	void UpdateSupport(float dt)
	{
		// GetComponent on a live instance costs, so look it up once and again only occasionally:
		// armour is switched rarely, and until then the knowledge that there is none is cached
		// too (a negative but valid result).
		if(wardrobe==null && (!known || Time.frameCount%30==0))wardrobe=GetComponent<WardrobeView>();

		var chest=wardrobe==null ? null : wardrobe.Chest;

		// Clothed only while a chest garment is actually rendered.
		bool now=chest!=null && chest.Renderer!=null && !chest.Renderer.forceRenderingOff;

		if(now!=wearing || !known)
		{
			// The non-short-circuit or logs every later change, but logs the first evaluation only
			// when it finds the avatar clothed.
			if(known|now)
				BreastPhysics.Log.LogInfo($"Breast physics {who}: "
					+(now ? "clothed ("+chest!.Node.name+"), supported parameters" : "bare parameters")+".");

			wearing=now;
			known=true;
		}

		// The transition lasts three tenths of a second either way, with no reset of the solver
		// state.
		double aim=wearing ? 1 : 0;

		if(support!=aim && dt>0)
		{
			// At dt 0.02 each frame moves support by about 0.067, so a full swing takes 15 frames.
			double step=dt/JiggleParams.SupportBlendSeconds;
			support=aim>support ? Math.Min(aim, support+step) : Math.Max(aim, support-step);
		}

		// The ends use the stored sets; the middle case writes into one pre-allocated set.
		JiggleParams p;

		if(support<=0)p=bare;
		else if(support>=1)p=clothed;
		else { JiggleParams.Blend(bare, clothed, support, blended); p=blended; }

		foreach(var b in breasts)b.Solver.Params=p;
	}

	void Record(float dt)
	{
		CultureInfo inv=CultureInfo.InvariantCulture;

		// The "R" format round-trips, so the CSV reads back to the same values.
		record.Append(Time.frameCount).Append(',').Append(Time.unscaledTime.ToString("R", inv)).Append(',')
			.Append(dt.ToString("R", inv)).Append(',').Append(support.ToString("R", inv));

		foreach(var b in breasts)
		{
			// A destroyed parent abandons the recording and writes no file.
			if(b.Parent==null){record=null;return;}

			var p=b.Parent.position;
			var r=b.Parent.rotation;
			var x=b.Solver.X;

			foreach(double v in new[] { p.x, p.y, p.z, r.x, r.y, r.z, r.w, x.X, x.Y, x.Z })
				record.Append(',').Append(v.ToString("R", inv));
		}

		record.Append('\n');
		// The file is written once the summed frame times reach the requested seconds.
		recordLeft-=dt;

		if(recordLeft>0)return;

		try
		{
			var dir=Path.Combine(Paths.BepInExRootPath, "breast-physics-records");
			Directory.CreateDirectory(dir);

			// Keeps the label usable in a file name, e.g. "A b/c" becomes "A_b_c".
			var tag=new string(who.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

			var file=Path.Combine(dir, $"{tag}-{GetInstanceID()}-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
			File.WriteAllText(file, record.ToString());

			BreastPhysics.Log.LogInfo("Breast physics record written: "+file);
		}
		catch(Exception e)
		{
			BreastPhysics.Log.LogError("Breast physics record failed: "+e.Message);
		}

		// Cleared even when the write fails.
		record=null;
	}

	// The bone's rest pose in its parent: the import-time snapshot when there is one, else its
	// current local pose.
	static Quaternion Local(Transform t,
		IReadOnlyDictionary<Transform, TransformState> states, out Vector3 pos)
	{
		if(states!=null && states.TryGetValue(t, out var s))
		{
			pos=s.LocalPosition;
			return s.LocalRotation;
		}

		pos=t.localPosition;
		return t.localRotation;
	}

	void RestTRS(Transform t, IReadOnlyDictionary<Transform, TransformState> states, out Vector3 pos, out Quaternion rot)
	{
		pos=Vector3.zero;
		rot=Quaternion.identity;

		var chain=new List<Transform>();

		// The chain stops below the driver's own transform, so the result is relative to the model
		// root. It walks to the scene root if t is not under it.
		for(var n=t; n!=null && n!=transform; n=n.parent)chain.Add(n);

		// Composed from the top down; scale is not applied.
		for(int i=chain.Count-1; i>=0; i--)
		{
			var q=Local(chain[i], states, out var p);
			pos+=rot*p;
			rot=rot*q;
		}
	}

	static Transform FindDeep(Transform t, string name)
	{
		if(t.name==name)return t;

		for(int i=0; i<t.childCount; i++)
		{
			var c=FindDeep(t.GetChild(i), name);
			if(c!=null)return c;
		}

		return null;
	}

	// Conversions to the solver's double types; a rotation becomes its right, up and forward axes.
	static D3 D(Vector3 v)=>new D3(v.x, v.y, v.z);
	static Q4 Q(Quaternion q)=>new Q4(q.x, q.y, q.z, q.w);

	static M3 M(Quaternion q)
	{
		var x=q*Vector3.right;
		var y=q*Vector3.up;
		var z=q*Vector3.forward;

		return new M3(D(x), D(y), D(z));
	}

	static bool Finite(float v)=>!float.IsNaN(v) && !float.IsInfinity(v);

	static bool Finite(Vector3 v)=>Finite(v.x) && Finite(v.y) && Finite(v.z);

	static bool Finite(Quaternion q)=>Finite(q.x) && Finite(q.y) && Finite(q.z) && Finite(q.w);

	static bool Finite(D3 v)=>!double.IsNaN(v.X+v.Y+v.Z) && !double.IsInfinity(v.X+v.Y+v.Z);

	sealed class Breast
	{
		public Transform Bone, Parent;
		public Vector3 RestPos, RestScale;
		public Quaternion RestRot;
		public BreastJiggle Solver;
	}
}
}
