/*
 * Simulates a rope as a chain of up to 24 points. The first point follows an anchor, and up to
 * three more are pinned by their distance along the rope. Build must run first, because it lays
 * out the chain and sets Alive. Each Step moves the free points by damped Verlet with gravity,
 * pulls overstretched links back, places the fixed points, and linecasts alternate points against
 * the world, skipping the player's rig. Points stopped by a surface are marked resting, and
 * Closest ignores links whose two ends are both resting.
 */
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Grapple;

internal struct RigManagerFilter
{
	public RigManager Rig;

	/// <summary>
	/// Any collider under the given rig matches. It is false when the rig or the collider is null.
	/// </summary>
	public bool IsPlayer(Collider c)
	{
		if (Rig == null || c == null) return false;
		var rb = c.GetComponentInParent<RigManager>();
		return rb != null && rb == Rig;
	}
}

// Verlet rope with both ends pinned: anchor point -> pin on a moving surface -> player.
internal class VerletRope
{
	internal const int MaxPoints = 24;

	private const int Iterations = 6;
	private const float TargetSpacing = 0.6f;
	private const float Radius = 0.02f;
	private const float Damping = 0.99f;

	internal int Count { get; private set; }
	internal float Segment { get; private set; }
	internal float Length => Segment * (Count - 1);
	internal bool Alive { get; private set; }
	private RigManagerFilter _ignore;

	internal readonly Vector3[] P = new Vector3[MaxPoints];
	private readonly Vector3[] _prev = new Vector3[MaxPoints];
	private readonly bool[] _pinned = new bool[MaxPoints];
	private readonly bool[] _resting = new bool[MaxPoints];
	private int _parity;

	// A point of the rope held at a given position, chosen by its distance along the rope.
	internal struct Pin { public bool Active; public float Along; public Vector3 Position; }

	// Lay out slack from anchor toward the player and start at rest.
	internal void Build(Vector3 anchor, Vector3 towards, float length, RigManagerFilter ignore)
	{
		_ignore = ignore;
		// Uses about one point per 0.6 m, plus one, held to 8..24. A 5 m rope gives ceil(8.33)+1 =
		// 10 points spaced 0.556 m apart, and a 1 m rope still gets 8 points.
		Count = Mathf.Clamp(Mathf.CeilToInt(length / TargetSpacing) + 1, 8, MaxPoints);
		Segment = length / (Count - 1);
		var dir = towards - anchor;
		dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
		for (int i = 0; i < Count; i++)
			P[i] = _prev[i] = anchor + dir * (Segment * i);
		Alive = true;
	}

	internal void Destroy() => Alive = false;

	internal void Step(float dt, Vector3 anchor, Pin a, Pin b, Pin c)
	{
		if (!Alive) return;

		System.Array.Clear(_pinned, 0, Count);
		_pinned[0] = true;
		int pa = PinIndex(a), pb = PinIndex(b), pc = PinIndex(c);

		// Verlet integration.
		var gdt = Physics.gravity * (dt * dt);
		for (int i = 1; i < Count; i++)
		{
			if (i == pa || i == pb || i == pc) continue;
			var v = (P[i] - _prev[i]) * Damping;
			_prev[i] = P[i];
			P[i] += v + gdt;
		}

		// Constraint relaxation.
		for (int it = 0; it < Iterations; it++)
		{
			P[0] = anchor;
			Place(pa, a);
			Place(pb, b);
			Place(pc, c);

			for (int i = 0; i < Count - 1; i++)
			{
				var d = P[i + 1] - P[i];
				float dist = d.magnitude;
				// Links only resist stretching: a link at or under Segment is left alone, so the
				// rope can go slack.
				if (dist <= Segment || dist < 1e-6f) continue;
				bool aFixed = IsFixed(i, pa, pb, pc);
				bool bFixed = IsFixed(i + 1, pa, pb, pc);
				if (aFixed && bFixed) continue;
				// When one end is fixed, the free end takes the whole overshoot; otherwise each
				// end moves half.
				var corr = d * ((dist - Segment) / dist);
				if (aFixed) P[i + 1] -= corr;
				else if (bFixed) P[i] += corr;
				else { P[i] += corr * 0.5f; P[i + 1] -= corr * 0.5f; }
			}
		}

		P[0] = anchor;
		Place(pa, a);
		Place(pb, b);
		Place(pc, c);

		// Raycast collisions on moving points.
		_parity ^= 1;
		for (int i = 1; i < Count; i++)
		{
			if ((i & 1) != _parity) continue;
			if (IsFixed(i, pa, pb, pc))
			{
				_resting[i] = false;
				continue;
			}
			if ((P[i] - _prev[i]).sqrMagnitude < 1e-6f) continue;
			_resting[i] = false;
			if (Physics.Linecast(_prev[i], P[i], out var hit, ~(1 << 2), QueryTriggerInteraction.Ignore)
				&& !_ignore.IsPlayer(hit.collider))
			{
				// The hit point sits one radius off the surface, and its previous position is
				// reset, which removes its velocity.
				P[i] = hit.point + hit.normal * Radius;
				_prev[i] = P[i];
				_resting[i] = true;
			}
		}
	}

	/// <summary>
	/// Rounds the distance along the rope to the nearest point and never returns 0, the anchor; an
	/// inactive pin gives -1. For example, Along 1.3 with Segment 0.6 gives index 2.
	/// </summary>
	private int PinIndex(Pin pin) => pin.Active ? Mathf.Clamp(Mathf.RoundToInt(pin.Along / Segment), 1, Count - 1) : -1;

	private void Place(int index, Pin pin)
	{
		if (index <= 0) return;
		P[index] = pin.Position;
		_prev[index] = pin.Position;
	}

	private static bool IsFixed(int i, int a, int b, int c) => i == 0 || i == a || i == b || i == c;

	internal float Closest(Vector3 p, out float along) => Closest(p, out along, out _);

	// Squared distance from p to the moving part of the polyline, with the distance
	// along the rope and the position of the nearest point.
	internal float Closest(Vector3 p, out float along, out Vector3 point)
	{
		along = 0f;
		point = p;
		float best = float.MaxValue;
		for (int i = 0; i < Count - 1; i++)
		{
			if (_resting[i] && _resting[i + 1]) continue;
			var a = P[i];
			var seg = P[i + 1] - a;
			float t = seg.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - a, seg) / seg.sqrMagnitude) : 0f;
			float d2 = (a + seg * t - p).sqrMagnitude;
			if (!(d2 < best)) continue;
			best = d2;
			along = (i + t) * Segment;
			point = a + seg * t;
		}
		// If every link was skipped, the result is float.MaxValue, with along 0 and point p.
		return best;
	}
}
