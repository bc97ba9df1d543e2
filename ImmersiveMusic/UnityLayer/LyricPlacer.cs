using System;
using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveMusic.UnityLayer;

// A line's size is set as an angle of the view, so it reads the same at any range.
public class PlacerSettings
{
	public float LineAngle = 4.2f; // angular height of a line, degrees
	public float PreferredDistance = 6f; // the first range tried for a free-standing line
	public float MinFloatDistance = 2.2f; // never closer to your face
	public float MinSurfaceDistance = 0.5f;
	public float MaxSurfaceDistance = 9f;
	public bool AllowSurface = true; // false makes every line free-standing
}

// Finds where, in front of where you are looking, a line of lyrics fits.
public class LyricPlacer
{
	readonly ILyricWorld world;
	public PlacerSettings S;
	readonly System.Random rng = new();
	readonly List<Rect> hud = new(), people = new();
	public readonly List<Rect> Others = new();

	public Vector2? FlowTarget; // where a line is coming from or going to, in viewport space

	// What the last solve did with its budget.
	public int LastCandidates; // valid candidates scored
	public int LastRejected; // candidates that could not be placed
	public int LastSkipped; // spots ranked away by the cheap estimate before their raycasts ran

	// One grid of candidates, ranked by a cheap screen-only score before anything is cast at them.
	static readonly float[] Us = { 0.14f, 0.26f, 0.38f, 0.50f, 0.62f, 0.74f, 0.86f };
	static readonly float[] Vs = { 0.20f, 0.33f, 0.46f, 0.60f, 0.67f, 0.74f, 0.86f };
	/// <summary>
	/// Room for the 7 by 7 grid of 49 spots.
	/// </summary>
	const int MaxSpots = 64;
	readonly int[] order = new int[MaxSpots];
	readonly float[] spotU = new float[MaxSpots], spotV = new float[MaxSpots];
	readonly float[] pre = new float[MaxSpots], preCentre = new float[MaxSpots];
	IComparer<int> cmp;
	IComparer<int> byPre => cmp ?? (cmp = Comparer<int>.Create((int a, int b) => pre[a].CompareTo(pre[b])));

	public LyricPlacer(ILyricWorld world, PlacerSettings s)
	{
		this.world = world;
		S = s;
	}

	public const float ReadingHeight = 0.71f; // viewport, just above the middle as read

	// How close a candidate has to stay to the current placement to count as not moving.
	public const float StayRadius = 0.08f;
	/// <summary>
	/// World height that spans LineAngle at distance d. Example: 4.2 degrees at 6 m gives 2 * 6 *
	/// tan(2.1°) ≈ 0.44 m.
	/// </summary>
	public float LineHeightAt(float d) => 2f * d * Mathf.Tan(S.LineAngle * 0.5f * Mathf.Deg2Rad);
	/// <summary>
	/// Share of the viewport height one line covers. Example: a 60-degree field of view gives
	/// tan(2.1°) / tan(30°) ≈ 0.064. The floor of 1 degree keeps a zero field of view from dividing
	/// by zero.
	/// </summary>
	public float LineFraction(Camera cam) =>
		Mathf.Tan(S.LineAngle * 0.5f * Mathf.Deg2Rad) /
		Mathf.Tan(Mathf.Max(1f, cam.fieldOfView) * 0.5f * Mathf.Deg2Rad);

	void Consider(ref Placement best, Placement c)
	{
		if (!c.Valid)
		{
			LastRejected++;
			return;
		}

		LastCandidates++;
		if (c.Score < best.Score)
			best = c;
	}

	/// <summary>
	/// These terms mirror Common. A weight changed in one place must change in the other, or the
	/// ranking in Solve will skip spots that could win.
	/// </summary>
	float ScreenScore(Rect r, bool climbing, bool surface, bool rectTerms)
	{
		// The part of the score a rectangle can give before anything is cast at it: crosshair,
		// flow, reading height and edges, then optionally the safe area, HUD, players and other lines.
		float s = 5f * CrosshairPenalty(r, climbing);
		if (FlowTarget.HasValue)
			s += 1.1f * Vector2.Distance(r.center, FlowTarget.Value);
		if (!climbing)
			s += (surface ? 0.8f : 1.8f) * Mathf.Max(0f, Mathf.Abs(r.center.y - ReadingHeight) - 0.04f);
		float ox = Mathf.Max(0f, Mathf.Abs(r.center.x - 0.5f) - 0.26f);
		float oy = Mathf.Max(0f, Mathf.Max(0.24f - r.center.y, r.center.y - 0.8f));
		s += 6f * (ox + oy);
		if (!rectTerms)
			return s;
		s += 12f * (1f - Fraction(r, new Rect(0.03f, 0.05f, 0.94f, 0.9f)));
		float h = 0;
		foreach (Rect a in hud)
			h += Fraction(r, a);
		s += 6f * Mathf.Min(1f, h);
		float p = 0;
		foreach (Rect a in people)
			p += Fraction(r, a);
		s += 4f * Mathf.Min(1f, p);
		float o = 0;
		foreach (Rect a in Others)
			o += Fraction(r, Inflate(a, 0.015f));
		return s + 4f * Mathf.Min(1f, o);
	}

	public Placement Solve(Vector2 localSize, float localLineHeight,
		Placement? current = null)
	{
		Camera cam = world.Camera;
		// Returned when nothing valid was found, with a score any valid candidate beats.
		Placement best = new() { Valid = false, Score = float.MaxValue };
		if (cam == null)
			return best;
		hud.Clear();
		people.Clear();
		world.CollectAvoid(hud, people);

		LastCandidates = 0;
		LastRejected = 0;
		int mask = world.ObstacleMask;
		bool climbing = world.Climbing;
		// Lines tall (local height over local line height), times the screen share of one line,
		// halved. Example: two lines at 0.064 gives 0.064.
		float halfH = localSize.y / Mathf.Max(0.0001f, localLineHeight) *
			LineFraction(cam) / 2f;
		// Width relative to height inside the cone.
		float halfW = localSize.x / Mathf.Max(0.0001f, localLineHeight) *
			LineFraction(cam) / 2f / Mathf.Max(0.1f, cam.aspect);
		int n = 0;
		foreach (float u in Us)
			foreach (float v in Vs)
			{
				order[n] = n;
				spotU[n] = u; spotV[n] = v;
				pre[n] = ScreenScore(new Rect(u - halfW, v - halfH, halfW * 2f, halfH * 2f),
					climbing, false, true);
				preCentre[n] = ScreenScore(new Rect(u - 0.002f, v - 0.002f, 0.004f, 0.004f),
					climbing, true, false);
				n++;
			}
		// Ascending by estimate, so good candidates set best.Score early and later spots can be
		// skipped without casting.
		System.Array.Sort(order, 0, n, byPre);
		LastSkipped = 0;
		for (int k = 0; k < n; k++)
		{
			int i = order[k];
			float u = spotU[i], v = spotV[i];
			// The full float score can come out lower than this estimate by the sky bonus (0.2)
			// and the staying bonus (0.5). The 0.75 margin covers both, so a spot that could still
			// win is not skipped.
			bool freeRank = pre[i] - 0.75f < best.Score;
			// The surface estimate uses only the centre point and no rectangle terms. Its 0.5
			// margin covers the staying bonus, and the bias term matches the one Surface adds.
			bool surfaceRank = S.AllowSurface && preCentre[i] - 0.5f + (climbing ? -0.9f : 0.1f) < best.Score;
			if (!freeRank && !surfaceRank)
			{
				LastSkipped++;
				continue;
			}

			Ray ray = cam.ViewportPointToRay(new Vector3(u, v, 0f));

			// Start the free placement at the preferred distance, then back off if scenery sits in the way.
			float w = Mathf.Min(0.35f, LineHeightAt(S.PreferredDistance) * 0.6f);
			float d0 = S.PreferredDistance;
			if (Physics.SphereCast(ray.origin + ray.direction * 0.2f, w, ray.direction,
					out RaycastHit block, S.PreferredDistance + 1f, mask,
					QueryTriggerInteraction.Ignore))
				d0 = block.distance + 0.2f - 0.6f; // in front of the obstacle

			if (freeRank)
			{
				if (d0 >= S.MinFloatDistance)
					Consider(ref best, Float(cam, ray, Mathf.Min(d0, S.PreferredDistance),
						localSize, localLineHeight, mask, climbing, current));
				else
					LastRejected++;
			}

			if (surfaceRank &&
				Physics.Raycast(ray, out RaycastHit hit, S.MaxSurfaceDistance, mask, QueryTriggerInteraction.Ignore))
				Consider(ref best,
					Surface(cam, ray, hit, localSize, localLineHeight, mask, climbing, current));
		}
		return best;
	}

	Placement Float(Camera cam, Ray ray, float d, Vector2 size, float lh, int mask,
		bool climbing, Placement? cur)
	{
		Placement p = new() { Surface = false, Distance = d };
		p.Position = ray.origin + ray.direction * d;
		p.WorldLineHeight = LineHeightAt(d);
		p.Rotation = cam.transform.rotation;
		// Converts local text units to metres.
		float f = p.WorldLineHeight / lh;
		Vector2 half = size * f / 2f;

		// The whole line has to fit in free space, not just pass through it at one sampled point.
		if (Physics.CheckBox(p.Position, new Vector3(half.x, half.y, 0.12f), p.Rotation,
			mask, QueryTriggerInteraction.Ignore))
			return p;

		if (!Rect(cam, p.Position, p.Rotation, half, out p.Viewport))
			return p;

		p.Occlusion = Occlusion(cam, p.Position, p.Rotation, half, mask, 0f);
		p.Valid = true;
		System.Text.StringBuilder why = new();
		float s = Common(p.Viewport, p.Occlusion, climbing, cur, false, why);
		float dev = 0.6f * Mathf.Abs(d - S.PreferredDistance) / S.PreferredDistance;
		s += dev;
		why.Append(" dist ").Append(dev.ToString("0.00"));
		// An 80 m ray from the line onward. A miss earns the sky bonus.
		if (!Physics.Raycast(p.Position, ray.direction, 80f, mask, QueryTriggerInteraction.Ignore))
		{
			s -= 0.2f;
			why.Append(" sky -0.2"); // nothing behind the line at all is the best background there is
		}
		p.Score = s;
		p.Why = "float" + why;
		return p;
	}

	Placement Surface(Camera cam, Ray ray, RaycastHit hit, Vector2 size, float lh,
		int mask, bool climbing, Placement? cur)
	{
		Placement p = new() { Surface = true, Distance = hit.distance, Normal = hit.normal };
		if (hit.distance < S.MinSurfaceDistance)
			return p;
		// Cosine of the angle between the view and the surface. 0.34 is about 70 degrees off
		// head-on.
		float graze = Vector3.Dot(hit.normal, -ray.direction);
		if (graze < 0.34f)
			return p; // closer to edge-on than head-on
		Vector3 n = hit.normal;
		if (n.y < -0.3f)
			return p; // a ceiling is never a wall
		// The surface's upward direction. On a floor this collapses toward zero, so the camera's
		// up is used; 0.04 is a length of 0.2.
		Vector3 up = Vector3.ProjectOnPlane(Vector3.up, n);
		if (up.sqrMagnitude < 0.04f)
			up = Vector3.ProjectOnPlane(cam.transform.up, n);
		up.Normalize();

		// The canvas faces out of the surface.
		Quaternion rot = Quaternion.LookRotation(-n, up);

		p.WorldLineHeight = LineHeightAt(hit.distance);
		float f = p.WorldLineHeight / lh;
		Vector2 half = size * f / 2f;

		// The hang test: sample across the whole canvas and measure how far the surface stands out
		// in front of it, where it falls away behind it, and how many samples land on something
		// facing another way.
		Vector3 right = rot * Vector3.right;
		Vector3 from = cam.transform.position;
		float reach = 0f;
		int off = 0, outside = 0;
		// A 5 by 3 grid, 15 samples, hence the divisions by 15. The outer samples sit 2% past the
		// canvas edge.
		for (int ix = -2; ix <= 2; ix++)
			for (int iy = -1; iy <= 1; iy++)
			{
				Vector3 w = hit.point + right * (ix * 0.5f * half.x * 1.02f) +
					up * (iy * half.y * 1.02f);
				Vector3 to = w - from;
				// Reaches 1.2 past the sample, so a surface falling away up to 1.2 behind is still
				// found.
				if (!Physics.Raycast(from, to / to.magnitude, out RaycastHit b, to.magnitude + 1.2f,
						mask, QueryTriggerInteraction.Ignore))
				{
					outside++; // nothing behind this point at all
					continue;
				}

				if (Vector3.Dot(b.normal, n) < 0.55f)
					off++;
				// Measured along the normal, so a point in front of the surface scores positive.
				float depth = Vector3.Dot(b.point - w, n);
				if (depth > reach)
					reach = depth;
				if (depth < -0.8f)
					outside++; // the surface falls away well behind the plane
			}

		// Rejects a surface that stands out more than 0.6 in front of the canvas, or with more than
		// 5 of 15 samples on nothing or well behind.
		if (reach > 0.6f || outside > 5)
			return p;

		p.Overhang = outside / 15f;
		p.Rotation = rot;

		// Just in front of the surface, stepping out until the canvas no longer clips it.
		float push = reach + 0.05f + 8e-3f * hit.distance;
		bool placed = false;
		// At most four tries, 6 cm apart. If the last one still clips, the spot is dropped.
		for (int i = 0; i < 4 && !placed; i++)
		{
			p.Position = hit.point + n * push;
			placed = !Physics.CheckBox(p.Position,
				new Vector3(size.x * f / 2f * 1.02f, size.y * f / 2f * 1.02f, 0.025f),
				rot, mask, QueryTriggerInteraction.Ignore);
			push += 0.06f;
		}
		if (!placed)
			return p;

		if (!Rect(cam, p.Position, p.Rotation, half, out p.Viewport))
			return p;

		// Rays stop 2 cm shorter here, so the wall under the line is not counted.
		p.Occlusion = Occlusion(cam, p.Position, p.Rotation, half, mask, 0.02f);
		p.Valid = true;
		System.Text.StringBuilder why = new();
		float s = Common(p.Viewport, p.Occlusion, climbing, cur, true, why);
		float grazeCost = 1.5f * (1f - graze);
		float hangCost = 2f * p.Overhang + 0.6f * off / 15f;
		float target = climbing ? 2.5f : 4f; // climbing stands closer to the wall it reads
		// Capped so range can cost at most 0.6. Example: 8 m against a target of 4 gives 0.4.
		float deviation = 0.4f * Mathf.Min(1.5f, Mathf.Abs(hit.distance - target) / target);
		// Keep this in step with the estimate that ranks surface spots in Solve, which adds the
		// same -0.9 or +0.1. Floor-like surfaces facing mostly up pay a further 0.6.
		float bias = (climbing ? -0.9f : 0.1f) + (n.y > 0.7f ? 0.6f : 0f);
		s += grazeCost + hangCost + deviation + bias;
		why.Append(" graze ").Append(grazeCost.ToString("0.00"))
			.Append(" hang ").Append(hangCost.ToString("0.00"))
			.Append(" dist ").Append(deviation.ToString("0.00"))
			.Append(" bias ").Append(bias.ToString("0.00"));
		p.Score = s;
		p.Why = "surface" + why;
		return p;
	}

	// The score terms shared by free-standing and surface placements.
	float Common(Rect r, float occlusion, bool climbing, Placement? cur, bool surface, System.Text.StringBuilder why)
	{
		Rect safe = new(0.03f, 0.05f, 0.94f, 0.9f);
		float offScreen = 12f * (1f - Fraction(r, safe));

		float cross = 5f * CrosshairPenalty(r, climbing);

		float h = 0;
		foreach (Rect a in hud)
			h += Fraction(r, a);
		float hudCost = 6f * Mathf.Min(1f, h);

		float p = 0;
		foreach (Rect a in people)
			p += Fraction(r, a);
		float ppl = 4f * Mathf.Min(1f, p);

		float o = 0;
		foreach (Rect a in Others)
			o += Fraction(r, Inflate(a, 0.015f));
		float lines = 4f * Mathf.Min(1f, o);

		// Most of the weight is occlusion: a line you cannot read is the one thing not wanted.
		float occ = 8f * occlusion;

		float flow = FlowTarget != null ? 1.1f * Vector2.Distance(r.center, FlowTarget.Value) : 0f;

		float down = climbing ? 0f
			: (surface ? 0.8f : 1.8f) * Mathf.Max(0f, Mathf.Abs(r.center.y - ReadingHeight) - 0.04f);

		float side = Mathf.Max(0f, Mathf.Abs(r.center.x - 0.5f) - 0.26f);
		float vert = Mathf.Max(0f, Mathf.Max(0.24f - r.center.y, r.center.y - 0.8f));
		float edge = 6f * (side + vert);

		// Staying near the current placement of the same kind is rewarded.
		float stay = 0;
		// Only a valid placement of the same kind, within StayRadius of this centre, earns the bonus.
		if (cur.HasValue && cur.Value.Valid && cur.Value.Surface == surface &&
			Vector2.Distance(cur.Value.Viewport.center, r.center) < StayRadius)
			stay = -0.5f;

		// Random, so the same inputs can score up to 0.12 apart between solves.
		float jiggle = (float)rng.NextDouble() * 0.12f; // breaks ties, keeps it from being robotic

		float s = offScreen + cross + hudCost + ppl + lines + occ + flow + down + edge + stay + jiggle;
		why.Append(": off ").Append(offScreen.ToString("0.00"))
			.Append(" cross ").Append(cross.ToString("0.00"))
			.Append(" hud ").Append(hudCost.ToString("0.00"))
			.Append(" people ").Append(ppl.ToString("0.00"))
			.Append(" lines ").Append(lines.ToString("0.00"))
			.Append(" occ ").Append(occ.ToString("0.00"))
			.Append(" flow ").Append(flow.ToString("0.00"))
			.Append(" home ").Append(down.ToString("0.00"))
			.Append(" edge ").Append(edge.ToString("0.00"));
		return s;
	}

	// A pose you marked yourself, with none of the chooser's ranking: it has to draw somewhere, stand
	// clear of things and not be buried, and otherwise it stays wherever you put it.
	public Placement FloatAt(Vector3 pos, Quaternion rot, Vector2 size, float lh, bool walking = false)
	{
		Placement p = new() { Surface = false, Position = pos, Rotation = rot };
		Camera cam = world.Camera;
		if (cam == null)
			return p;
		p.Distance = Vector3.Distance(cam.transform.position, pos);
		p.WorldLineHeight = LineHeightAt(p.Distance);
		Vector2 half = size * (p.WorldLineHeight / Mathf.Max(0.0001f, lh)) / 2f;
		int mask = world.ObstacleMask;
		if (Physics.CheckBox(pos, new Vector3(half.x, half.y, 0.12f), rot, mask, QueryTriggerInteraction.Ignore))
		{
			p.Why = "in rock";
			return p;
		}

		if (!Rect(cam, pos, rot, half, out p.Viewport))
		{
			p.Why = "behind";
			return p;
		}

		// The bottom margin is 0.08, and 97% of the line must fall inside.
		if (Fraction(p.Viewport, new Rect(0.03f, 0.08f, 0.94f, 0.84f)) < 0.97f)
		{
			p.Why = "off screen " + p.Viewport;
			return p;
		}

		// The comparison binds only to the crosshair branch. Walking uses the plain band test
		// instead.
		if (walking ? WalkAimOverlap(p.Viewport) : CrosshairPenalty(p.Viewport, false) >= 1f)
		{
			p.Why = "aim " + p.Viewport;
			return p; // never between you and what you are looking at
		}

		// This clears and refills the shared hud and people lists.
		float hudPenalty = AvoidOverlap(p.Viewport);
		if (hudPenalty > 0.2f)
		{
			p.Why = "hud " + hudPenalty.ToString("0.00") + " " + p.Viewport;
			return p;
		}

		// A neighbour's viewport is widened a little before the overlap test.
		foreach (Rect r in Others)
			if (Fraction(p.Viewport, Inflate(r, 0.01f)) > 0.15f)
			{
				p.Why = "other line " + r;
				return p;
			}

		p.Occlusion = Occlusion(cam, pos, rot, half, mask, 0f);
		if (p.Occlusion > 0.12f)
		{
			p.Why = "hidden " + p.Occlusion.ToString("0.00");
			return p;
		}

		p.Valid = true;
		return p;
	}

	// Viewport, on-screen fraction, crosshair overlap and occlusion of a given pose.
	public Evaluation Evaluate(Vector3 pos, Quaternion rot, Vector2 halfWorld)
	{
		Evaluation e = default;
		Camera cam = world.Camera;
		if (cam == null)
			return e;
		e.Distance = Vector3.Distance(cam.transform.position, pos);
		if (!Rect(cam, pos, rot, halfWorld, out e.Viewport))
		{
			e.Behind = true;
			return e;
		}

		e.OnScreen = Fraction(e.Viewport, new Rect(0f, 0f, 1f, 1f));
		e.Crosshair = CrosshairOverlap(e.Viewport, world.Climbing);
		e.Occlusion = Occlusion(cam, pos, rot, halfWorld, world.ObstacleMask, 0f);
		return e;
	}

	// Screen extent of a rectangle in the world. Returns false if it is not fully in front of the
	// camera -- a partial rectangle is worse than none.
	public static bool Rect(Camera cam, Vector3 pos, Quaternion rot, Vector2 half, out Rect r)
	{
		r = default;
		Vector3 right = rot * Vector3.right * half.x, up = rot * Vector3.up * half.y;
		float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
		for (int i = 0; i < 4; i++)
		{
			// Bit 0 picks left or right and bit 1 picks down or up, giving the four corners.
			Vector3 c = pos + (((i & 1) == 0 ? -right : right) + ((i & 2) == 0 ? -up : up));
			Vector3 v = cam.WorldToViewportPoint(c);
			// Any corner at or behind the near plane rejects the whole rectangle.
			if (v.z <= cam.nearClipPlane)
				return false;
			x0 = Mathf.Min(x0, v.x);
			x1 = Mathf.Max(x1, v.x);
			y0 = Mathf.Min(y0, v.y);
			y1 = Mathf.Max(y1, v.y);
		}

		r = new Rect(x0, y0, x1 - x0, y1 - y0);
		return true;
	}

	// How much of the rectangle has something between it and the camera, sampled rather than traced
	// once so a line is not counted as visible just because its middle is clear.
	public static float Occlusion(Camera cam, Vector3 pos, Quaternion rot, Vector2 half, int mask,
		float towardCam)
	{
		Vector3 from = cam.transform.position;
		Vector3 right = rot * Vector3.right, up = rot * Vector3.up;
		int hit = 0;
		for (int ix = -1; ix <= 1; ix++)
			for (int iy = -1; iy <= 1; iy++)
			{
				// A 3 by 3 grid pulled slightly inside the edges, so occlusion comes in steps of
				// 1/9.
				Vector3 to = pos + right * (ix * half.x * 0.9f) + up * (iy * half.y * 0.85f) - from;
				float d = to.magnitude;
				// Stop a little short, so the surface a line sits on does not count as occlusion.
				if (Physics.Raycast(from, to / d, d - 0.05f - towardCam, mask,
		QueryTriggerInteraction.Ignore))
					hit++;
			}

		return hit / 9f;
	}

	// Where you are looking: the screen centre, or a little higher when climbing.
	Vector2 CrossCentre(bool climbing) => new(0.5f, climbing ? 0.57f : 0.5f);

	// Half-widths of the comfort zone around the crosshair.
	Vector2 CrossRadii(bool climbing) => new(0.13f, climbing ? 0.21f : 0.11f);

	// 1 when the rectangle reaches the comfort zone, falling off with how far past its edge the
	// nearest point of the rectangle is.
	float CrosshairPenalty(Rect r, bool climbing)
	{
		Vector2 c = CrossCentre(climbing), k = CrossRadii(climbing);
		float nx = Mathf.Clamp(c.x, r.xMin, r.xMax), ny = Mathf.Clamp(c.y, r.yMin, r.yMax);
		// Squared distance from the crosshair to the nearest point of the rectangle, scaled by the
		// zone radii. Below 1 means inside the ellipse.
		float t = Sq((nx - c.x) / k.x) + Sq((ny - c.y) / k.y);
		// Example: t = 1.5 gives exp(-1.5) ≈ 0.22.
		return t < 1f ? 1f : Mathf.Exp(-(t - 1f) * 3f);
	}

	// How much of the inner crosshair zone the rectangle covers.
	public float CrosshairOverlap(Rect r, bool climbing)
	{
		Vector2 c = CrossCentre(climbing), k = CrossRadii(climbing) * 0.7f;
		// Covered share of the zone, not of r.
		return Fraction(new(c.x - k.x, c.y - k.y, k.x * 2f, k.y * 2f), r);
	}

	// Only the middle band of the screen.
	static bool WalkAimOverlap(Rect r) =>
		r.xMax > 0.42f && r.xMin < 0.58f && r.yMax > 0.42f && r.yMin < 0.58f;

	public bool TouchesCrosshair(Rect r, bool climbing) => CrosshairPenalty(r, climbing) >= 1f;

	// How much HUD and player rectangle stands in the way of this viewport.
	public float AvoidOverlap(Rect r)
	{
		hud.Clear();
		people.Clear();
		world.CollectAvoid(hud, people);
		float o = 0f;
		foreach (Rect a in hud)
			o += Fraction(r, a);
		foreach (Rect a in people)
			o += Fraction(r, a);
		return Mathf.Min(1f, o);
	}

	static float Sq(float x) => x * x;
	static Rect Inflate(Rect r, float m) => new(r.x - m, r.y - m, r.width + 2f * m, r.height + 2f * m);

	// What fraction of a is covered by b.
	public static float Fraction(Rect a, Rect b)
	{
		float area = a.width * a.height;
		// A rectangle with no area counts as uncovered.
		if (area <= 1e-6f)
			return 0f;
		float w = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
		float h = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
		return w <= 0 || h <= 0 ? 0f : w * h / area;
	}

	// A random spot ahead of the camera: 10 m out, up to 30 degrees to either side and 3 to 13
	// degrees below the view, facing away from the camera.
	public static void BaselineSpot(Camera cam, System.Random r, out Vector3 pos, out Quaternion rot)
	{
		Transform ct = cam.transform;
		// Side angle in [-30, 30) degrees and dip in [3, 13) degrees.
		float az = ((float)r.NextDouble() * 2f - 1f) * 30f;
		float elev = 3f + (float)r.NextDouble() * 10f;
		Vector3 dir = Quaternion.AngleAxis(az, Vector3.up) *
			Quaternion.AngleAxis(elev, ct.right) * ct.forward;
		pos = ct.position + dir.normalized * 10f;
		rot = Quaternion.LookRotation(pos - ct.position, Vector3.up);
	}
}
