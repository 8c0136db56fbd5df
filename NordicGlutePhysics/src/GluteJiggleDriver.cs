using System;
using System.Collections.Generic;

using LocalValheimFixes;
using UnityEngine;

using UniGLTF;
using UniGLTF.Utils;

namespace NordicGlutePhysics
{
// Drives each glute bone and its thigh-side partner with its own GluteSide solver. It runs late
// in the frame, after the spring bones.
[DefaultExecutionOrder(11020)]
sealed class GluteJiggleDriver : MonoBehaviour
{
	// The driven sides, left first.
	readonly List<Side> sides=new List<Side>();

	GluteParams prm;
	int steppedFrame=-1;

	// Builds one solver per side whose glute bone and partner are both there.
	internal bool Setup(Dictionary<string, Transform> bones, GluteParams p, string label)
	{
		prm=p;
		sides.Clear();

		// Null without a glTF instance; the current local poses then serve as rest.
		var initial=GetComponent<RuntimeGltfInstance>()?.InitialTransformStates;

		// The middle of the body. Without the hip bone, the model root is used.
		bones.TryGetValue("CC_Base_Hip", out var hip);
		RestTRS(hip!=null ? hip : transform, initial, out var mid, out _);

		foreach(var side in new[] { "L", "R" })
		{
			if(!bones.TryGetValue("Glute_"+side, out var glute))continue;

			// A glute bone without its partner, or either without a parent frame, fails the setup.
			bones.TryGetValue("Glute_"+side+"_Thigh", out var partner);
			if(partner==null || glute.parent==null || partner.parent==null)return false;

			RestTRS(glute.parent, initial, out _, out var hipRot);
			RestTRS(glute, initial, out var head, out _);
			var gluteRot=Local(glute, initial, out var headHip);
			var partnerRot=Local(partner, initial, out var headThigh);

			sides.Add(new Side {
				Glute=glute, Partner=partner, GluteRot=gluteRot, PartnerRot=partnerRot,
				GlutePos=headHip, PartnerPos=headThigh,
				Solver=new GluteSide(D(headHip), D(headThigh), M(hipRot), D(head), D(mid), p),
			});
		}

		return sides.Count>0;
	}

	// Start the solvers from rest and register with the physics service.
	void OnEnable()
	{
		foreach(var s in sides)s.Solver.Reset();

		if(!GlutePhysicsPlugin.Drivers.Contains(this))GlutePhysicsPlugin.Drivers.Add(this);
	}

	// Hand the bones back at their rest pose.
	void OnDisable()
	{
		GlutePhysicsPlugin.Drivers.Remove(this);

		foreach(var s in sides)
		{
			if(s.Glute!=null){ s.Glute.localPosition=s.GlutePos; s.Glute.localRotation=s.GluteRot; }
			if(s.Partner!=null){ s.Partner.localPosition=s.PartnerPos; s.Partner.localRotation=s.PartnerRot; }
		}
	}

	void LateUpdate()
	{
		// The spring service hook is ticking and calls Tick itself.
		if(GlutePhysicsPlugin.ServiceFrame >= Time.frameCount-1)return;

		try { Tick(); }
		catch(Exception e)
		{
			GlutePhysicsPlugin.Log.LogError("Glute physics step failed, driver stopped: "+e);
			enabled=false;
		}
	}

	// One step per frame at most; Amount is read live.
	internal void Tick()
	{
		if(steppedFrame==Time.frameCount || !isActiveAndEnabled || prm==null || sides.Count==0)return;

		steppedFrame=Time.frameCount;
		prm.Amount=GlutePhysicsPlugin.Amount?.Value ?? 1f;

		foreach(var s in sides)
		{
			if(s.Glute==null || s.Partner==null || s.Glute.parent==null || s.Partner.parent==null)continue;

			var hip=Frame(s.Glute.parent);
			var thigh=Frame(s.Partner.parent);

			s.Solver.Step(Time.deltaTime, hip, thigh);
			s.Solver.Pose(hip, thigh, out var hipPos, out var hipRot, out var thighPos, out var thighRot);

			// The pose's rotations turn the bones in their parents' frames, so they apply on top of
			// the rest rotations.
			var gp=V(hipPos);
			var gr=Q(hipRot)*s.GluteRot;
			var tp=V(thighPos);
			var tr=Q(thighRot)*s.PartnerRot;

			// Never feed a non-finite pose to the rig: reset the solver instead.
			if(!Finite(gp) || !Finite(gr) || !Finite(tp) || !Finite(tr))
			{
				s.Solver.Reset();
				continue;
			}

			s.Glute.localPosition=gp;
			s.Glute.localRotation=gr;
			s.Partner.localPosition=tp;
			s.Partner.localRotation=tr;
		}
	}

	// A parent frame in world space with the mean of its absolute scale.
	static GluteFrame Frame(Transform t)
	{
		var size=t.lossyScale;
		double scale=(Mathf.Abs(size.x)+Mathf.Abs(size.y)+Mathf.Abs(size.z))/3.0;

		return new GluteFrame(D(t.position), M(t.rotation), scale);
	}

	// The bone's rest pose in its parent: the import-time snapshot when there is one, else its
	// current local pose.
	static Quaternion Local(Transform t, IReadOnlyDictionary<Transform, TransformState> states, out Vector3 pos)
	{
		if(states!=null && states.TryGetValue(t, out var s))
		{
			pos=s.LocalPosition;
			return s.LocalRotation;
		}

		pos=t.localPosition;
		return t.localRotation;
	}

	// The rest pose relative to the model root, composed from the top down; scale is not applied.
	void RestTRS(Transform t, IReadOnlyDictionary<Transform, TransformState> states, out Vector3 pos, out Quaternion rot)
	{
		pos=Vector3.zero;
		rot=Quaternion.identity;

		var chain=new List<Transform>();
		for(var n=t; n!=null && n!=transform; n=n.parent)chain.Add(n);

		for(int i=chain.Count-1; i>=0; i--)
		{
			var q=Local(chain[i], states, out var p);
			pos+=rot*p;
			rot=rot*q;
		}
	}

	static D3 D(Vector3 v)=>new D3(v.x, v.y, v.z);
	static Vector3 V(D3 v)=>new Vector3((float)v.X, (float)v.Y, (float)v.Z);
	static Quaternion Q(Q4 q)=>new Quaternion((float)q.X, (float)q.Y, (float)q.Z, (float)q.W);

	static M3 M(Quaternion q)=>new M3(D(q*Vector3.right), D(q*Vector3.up), D(q*Vector3.forward));

	static bool Finite(float v)=>!float.IsNaN(v) && !float.IsInfinity(v);

	static bool Finite(Vector3 v)=>Finite(v.x) && Finite(v.y) && Finite(v.z);

	static bool Finite(Quaternion q)=>Finite(q.x) && Finite(q.y) && Finite(q.z) && Finite(q.w);

	sealed class Side
	{
		public Transform Glute, Partner;
		public Vector3 GlutePos, PartnerPos;
		public Quaternion GluteRot, PartnerRot;
		public GluteSide Solver;
	}
}
}
