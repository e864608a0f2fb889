/*
 * Finds walking routes for actors on a fixed 0.5 m grid covering two floors 4 m apart. The
 * constructor bakes walkable cells once using physics probes. RefreshDoors then re-masks cells
 * under fully open door leaves whenever door states change. Step is the per-frame entry point: it
 * follows House.StairPath directly when on or crossing between floors. Otherwise it searches the
 * grid with Find and moves toward the next cell, opening doors it bumps into.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hauntfall {
public sealed class HouseNavigator {
	/// <summary>
	/// Each floor has Side columns by Rows rows. Ids 0..Area-1 are the ground floor and
	/// Area..2·Area-1 the upper floor.
	/// </summary>
	const int Side = 39, Rows = 67, Area = Side * Rows;
	readonly House house;
	readonly bool[] walk = new bool[Area * 2];
	readonly bool[] baseWalk = new bool[Area * 2];
	readonly int[] cost = new int[Area * 2], parent = new int[Area * 2];
	readonly bool[] closed = new bool[Area * 2];
	readonly Dictionary<int, bool> edges = new Dictionary<int, bool>();
	readonly List<int> open = new List<int>();
	readonly Dictionary<int, List<int>> routes = new Dictionary<int, List<int>>();
	int doorVersion = -1;
	bool phaseMode;
	/// <summary>
	/// For example, id 40 is on floor 0, column 1, row 1, giving (-9.0, 0.05, -23.0).
	/// </summary>
	static Vector3 Point(int id) {
		int floor = id / Area; id %= Area;
		return new Vector3(-9.5f + id % Side * .5f, floor * 4 + .05f, -23.5f + id / Side * .5f);
	}
	public string Diagnostic = "";
	/// <summary>
	/// Door leaves and layers 2 and 27 are excluded, so the baked grid ignores doors and open doors
	/// are applied later through BlocksNavigation.
	/// </summary>
	const int NavigationMask = ~(1 << HouseDoor.Layer | 1 << 2 | 1 << 27);

	/// <summary>
	/// A cell is walkable when a 0.24-radius capsule from 0.29 to 1.5 m is clear and a 0.3 m
	/// downward ray finds floor within 0.1 of House.FloorHeight. SyncTransforms first lets the
	/// queries see recently moved colliders. When no house is passed, HauntGame.Instance must
	/// already exist.
	/// </summary>
	public HouseNavigator(House house = null) {
		this.house = house ?? HauntGame.Instance.House;
		Physics.SyncTransforms();
		for (int i = 0; i < walk.Length; i++) {
			Vector3 p = Point(i);
			walk[i] = !Physics.CheckCapsule(p + Vector3.up * .29f, p + Vector3.up * 1.5f, .24f, NavigationMask, QueryTriggerInteraction.Ignore)
				&& Physics.Raycast(p + Vector3.up * .15f, Vector3.down, out RaycastHit f, .3f, NavigationMask, QueryTriggerInteraction.Ignore)
				&& Mathf.Abs(f.point.y - House.FloorHeight(p.y)) < .1f;
			baseWalk[i] = walk[i];
		}
	}

	void RefreshDoors(bool phaseDoors) {
		int version = 0;
		// Bit Id marks a navigation-open door and bit Id+10 its Reverse side, so a change in
		// either forces a rebuild.
		foreach (HouseDoor d in house.Doors) if (d.NavigationOpen) version |= 1 << d.Id | (d.Reverse ? 1 << d.Id + 10 : 0);
		if (version == doorVersion && phaseMode == phaseDoors) return;
		phaseMode = phaseDoors;
		// Cached routes depend on the door mask, so they are dropped whenever it is rebuilt.
		doorVersion = version; routes.Clear();
		for (int i = 0; i < walk.Length; i++) {
			walk[i] = baseWalk[i];
			// In phase mode no door blocks any cell.
			if (!walk[i] || phaseDoors) continue;
			foreach (HouseDoor d in house.Doors) if (d.BlocksNavigation(Point(i))) { walk[i] = false; break; }
		}
	}

	int Nearest(Vector3 p) {
		// The floor is chosen by y ≥ 2, and cells are scanned linearly for the nearest walkable
		// one. Returns -1 when that floor has none.
		int floor = p.y >= 2 ? 1 : 0, best = -1; float dist = float.MaxValue;
		for (int i = floor * Area; i < (floor + 1) * Area; i++) {
			if (!walk[i]) continue;
			float d = (p - Point(i)).sqrMagnitude;
			if (d < dist) { dist = d; best = i; }
		}
		return best;
	}

	bool ClearEdge(int a, int b) {
		// The key orders the pair, so a→b and b→a share one cached capsule-cast result.
		int key = Mathf.Min(a, b) * walk.Length + Mathf.Max(a, b); bool cached;
		if (edges.TryGetValue(key, out cached)) return cached;
		Vector3 start = Point(a), delta = Point(b) - start;
		cached = !Physics.CapsuleCast(start + Vector3.up * .3f, start + Vector3.up * 1.5f, .24f, delta.normalized,
			delta.magnitude, NavigationMask, QueryTriggerInteraction.Ignore);
		edges[key] = cached; return cached;
	}

	/// <summary>
	/// A best-first search over 4-neighbour steps that each cost 1. The straight-line heuristic is
	/// multiplied by 2, turning metres into 0.5 m steps. The open list is scanned for the lowest
	/// score. Returns [start] when start equals end and an empty list when the goal is unreachable.
	/// Results are cached until the cache exceeds 256 entries, which clears it entirely.
	/// </summary>
	List<int> Find(int start, int end) {
		int key = start * walk.Length + end; List<int> cached;
		if (routes.TryGetValue(key, out cached)) return cached;
		for (int i = 0; i < cost.Length; i++) { cost[i] = int.MaxValue; parent[i] = -1; closed[i] = false; }
		open.Clear(); open.Add(start); cost[start] = 0;
		while (open.Count > 0) {
			int current = open[0], at = 0; float best = float.MaxValue;
			for (int i = 0; i < open.Count; i++) {
				int id = open[i]; float score = cost[id] + Vector3.Distance(Point(id), Point(end)) * 2f;
				if (score < best) { best = score; current = id; at = i; }
			}
			open.RemoveAt(at);
			if (current == end) break;
			closed[current] = true;
			foreach (int o in new[]{-1, +1, -Side, +Side}) {
				int n = current + o;
				// The distance check rejects row wrap-around: id 38 + 1 = 39 is column 0 of the
				// next row, 19 m away.
				if (n < 0 || n >= walk.Length || n / Area != current / Area || !walk[n] || closed[n] || Vector3.Distance(Point(n), Point(current)) > .51f || !ClearEdge(current, n)) continue;
				if (cost[current] + 1 < cost[n]) { cost[n] = cost[current] + 1; parent[n] = current; if (!open.Contains(n)) open.Add(n); }
			}
		}
		var path = new List<int>();
		if (start == end || parent[end] >= 0) {
			// Walks parent links back from the goal, then reverses them into start-to-goal order.
			for (int at = end; at >= 0; at = parent[at]) {
				path.Add(at);
				if (at == start) break;
			}
			path.Reverse();
		}
		if (routes.Count > 256) routes.Clear();
		routes[key] = path;
		return path;
	}
	/// <summary>
	/// Returns the actor's next position, moving at most speed·dt. It first finds the nearest
	/// segment of the stair path, and from that which stair step is closest.
	/// </summary>
	public Vector3 Step(Vector3 from, Vector3 target, float speed, float dt, bool phaseDoors = false) {
		RefreshDoors(phaseDoors);
		bool crossFloor = House.FloorHeight(from.y) != House.FloorHeight(target.y);
		Vector3[] path = House.StairPath; int step = 0; float nearest = float.MaxValue;
		for (int i = 0; i < path.Length - 1; i++) {
			Vector3 a = path[i + 1] - path[i];
			float t = Mathf.Clamp01(Vector3.Dot(from - path[i], a) / a.sqrMagnitude);
			float d = Vector3.Distance(from, path[i] + a * t);
			if (d < nearest) { nearest = d; step = i; }
		}
		// The actor counts as on the stairs when it is between the floor heights and within 0.8 of
		// the stair path.
		bool onStairs = from.y > .15f && from.y < 3.99f && nearest < .8f;
		if (crossFloor || onStairs) {
			bool up = target.y >= 2; var end = up ? House.StairBottom : House.StairTop;
			// Going up targets the next waypoint, and once within 0.12 of it the one after that.
			// Off the stairs, the actor is routed on the grid to the stair end of its current
			// floor.
			if (onStairs || nearest < .35f) {
				int s = up ? step + 1 : step;
				if (Vector3.Distance(from, path[s]) < .12f) s = Mathf.Clamp(s + (up ? 1 : -1), 0, path.Length - 1);
				return Vector3.MoveTowards(from, path[s], speed * dt);
			}
			target = end;
		}
		int start = Nearest(from), goal = Nearest(target);
		if (start < 0 || goal < 0) return from;
		var route = Find(start, goal);
		Diagnostic = $"start {Point(start)} end {Point(goal)} path {route.Count}";
		if (route.Count == 0) return from;
		Vector3 next = route.Count > 1 ? Point(route[1]) : Point(goal);
		if (route.Count > 1) {
			Vector3 lane = next - Point(start), offset = from - Point(start);
			// A corner node is necessary for connectivity, but turning toward it directly looks
			// like drift. Keep the physical actor on one doorway centreline, as the stairwell
			// already does, until it has really committed to the door.
			if ((offset - Vector3.Project(offset, lane)).sqrMagnitude > .0064f) next = Point(start);
		}
		// Within 0.6 of the target, the actor heads straight for it instead of a cell centre.
		if (Vector3.Distance(from, target) < .6f) next = target;
		Vector3 toNext = next - from; float stride = Mathf.Min(speed * dt, toNext.magnitude);
		if (stride < .001f) return from;
		// When the cast for this stride hits something, the actor stays put this frame. If the hit
		// is a door, it is asked to open from this side. In phase mode the door layer is excluded,
		// so leaves never block.
		if (Physics.CapsuleCast(from + Vector3.up * .3f, from + Vector3.up * 1.5f, .23f, toNext.normalized, out RaycastHit hit,
				stride, ~(1 << 27 | 1 << 2 | (phaseDoors ? 1 << HouseDoor.Layer : 0)), QueryTriggerInteraction.Ignore)) {
			Diagnostic += " blocked " + hit.collider.name;
			HouseDoor door = hit.collider.GetComponentInParent<HouseDoor>(); if (door != null) door.OpenForAI(from);
			return from;
		}
		return Vector3.MoveTowards(from, next, stride);
	}
}
}
