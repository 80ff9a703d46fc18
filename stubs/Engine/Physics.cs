// Stand-in for the engine's physics (UnityEngine.Physics and colliders): a flat ground at a
// settable height plus box, capsule and sphere colliders tested as axis-aligned boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

	public struct LayerMask
	{
		static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid" };
		public static int NameToLayer(string name) => Array.IndexOf(names, name);
		public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
	}

	public struct RaycastHit
	{
		public Vector3 point { get; set; }
		public Vector3 normal { get; set; }
		public float distance { get; set; }
		public Collider collider { get; set; }
	}

	public class Rigidbody : Component
	{
		public Vector3 position { get => transform.position; set => transform.position = value; }
		public Vector3 velocity { get; set; }
	}

	public class Collider : Component
	{
		public bool enabled { get; set; } = true;
		public bool isTrigger { get; set; }
		internal virtual Bounds Box => new Bounds(transform.position, Vector3.zero);
		public Bounds bounds => Box;
	}

	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;
		/// <summary>
		/// Rotation is ignored, so the box stays aligned to the world axes and is sized by the
		/// lossy scale, whereas Unity tests the rotated box.
		/// </summary>
		internal override Bounds Box => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
	}

	public class CapsuleCollider : Collider
	{
		public Vector3 center { get; set; }
		public float radius { get; set; } = .5f;
		public float height { get; set; } = 2f;
		internal override Bounds Box
		{
			get
			{
				Vector3 s = transform.lossyScale;
				float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
				// The capsule is always upright and is tested as its bounding box; Unity's capsule
				// has a direction property and rounded ends.
				return new Bounds(transform.TransformPoint(center), new Vector3(2 * r, Mathf.Max(height * Mathf.Abs(s.y), 2 * r), 2 * r));
			}
		}
	}

	public class SphereCollider : Collider
	{
		public Vector3 center { get; set; }
		public float radius { get; set; } = .5f;
		/// <summary>
		/// The sphere is tested as a cube and scaled by the x scale alone, whereas Unity scales the
		/// radius by the largest absolute axis scale.
		/// </summary>
		internal override Bounds Box => new Bounds(transform.TransformPoint(center), Vector3.one * (2 * radius * transform.lossyScale.x));
	}

	public static class Physics
	{
		/// <summary>Height of the flat terrain everywhere; the example and tests set it.</summary>
		public static float GroundHeight = 0;
		static Collider ground;

		/// <summary>The terrain, as a collider on its own layer.</summary>
		public static Collider Ground
		{
			get
			{
				if (!ground) ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") }.AddComponent<Collider>();
				return ground;
			}
		}

		static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction triggers) =>
			Engine.objects.Where(g => g.activeInHierarchy && (mask & 1 << g.layer) != 0).SelectMany(g => g.components.OfType<Collider>())
				.Where(c => c.enabled && c.GetType() != typeof(Collider) && (!c.isTrigger || triggers == QueryTriggerInteraction.Collide));

		static bool Slab(float o, float d, float min, float max, ref float near, ref float far)
		{
			if (Mathf.Abs(d) < 1e-7f) return o >= min && o <= max;
			float a = (min - o) / d, b = (max - o) / d;
			if (a > b) (a, b) = (b, a);
			near = Mathf.Max(near, a); far = Mathf.Min(far, b);
			return near <= far;
		}

		static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction triggers)
		{
			var hits = new List<RaycastHit>();
			Vector3 dir = direction.normalized;
			if ((mask & 1 << LayerMask.NameToLayer("terrain")) != 0 && Mathf.Abs(dir.y) > 1e-7f)
			{
				float t = (GroundHeight - origin.y) / dir.y;
				if (t >= 0 && t <= maxDistance) hits.Add(new RaycastHit { point = origin + dir * t, normal = Vector3.up, distance = t, collider = Ground });
			}
			foreach (Collider c in Colliders(mask, triggers))
			{
				Bounds b = c.Box;
				float near = 0, far = maxDistance;
				// Because near starts at 0, a ray that begins inside a box hits it at distance 0,
				// while Unity's raycasts miss colliders that contain the origin.
				if (!Slab(origin.x, dir.x, b.min.x, b.max.x, ref near, ref far) || !Slab(origin.y, dir.y, b.min.y, b.max.y, ref near, ref far) || !Slab(origin.z, dir.z, b.min.z, b.max.z, ref near, ref far)) continue;
				Vector3 p = origin + dir * near, n = Vector3.up;
				if (Mathf.Abs(p.x - b.min.x) < 1e-3f) n = Vector3.left; else if (Mathf.Abs(p.x - b.max.x) < 1e-3f) n = Vector3.right;
				else if (Mathf.Abs(p.z - b.min.z) < 1e-3f) n = Vector3.back; else if (Mathf.Abs(p.z - b.max.z) < 1e-3f) n = Vector3.forward;
				else if (Mathf.Abs(p.y - b.min.y) < 1e-3f) n = Vector3.down;
				hits.Add(new RaycastHit { point = p, normal = n, distance = near, collider = c });
			}
			// Hits are sorted nearest first, whereas Unity's RaycastAll guarantees no order.
			hits.Sort((a, b) => a.distance.CompareTo(b.distance));
			return hits;
		}

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
		{
			List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
			hitInfo = hits.FirstOrDefault();
			return hits.Count > 0;
		}
		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
			Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
		public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
			Linecast(start, end, out _, layerMask, queryTriggerInteraction);
		public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
			Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

		static Collider[] Overlap(Bounds box, int mask, QueryTriggerInteraction triggers)
		{
			var found = Colliders(mask, triggers).Where(c => c.Box.Intersects(box)).ToList();
			// The ground counts as overlapping whenever the query box reaches down to
			// GroundHeight, at any x and z.
			if ((mask & 1 << LayerMask.NameToLayer("terrain")) != 0 && box.min.y <= GroundHeight) found.Add(Ground);
			return found.ToArray();
		}
		static Bounds Capsule(Vector3 a, Vector3 b, float radius)
		{
			var box = new Bounds(a, Vector3.one * (2 * radius));
			box.Encapsulate(new Bounds(b, Vector3.one * (2 * radius)));
			return box;
		}
		public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
			Overlap(Capsule(point0, point1, radius), layerMask, queryTriggerInteraction);
		public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
			OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;
		public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
			Overlap(new Bounds(position, Vector3.one * (2 * radius)), layerMask, queryTriggerInteraction);
		/// <summary>The box is taken unrotated.</summary>
		public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
			Overlap(new Bounds(center, halfExtents * 2), layerMask, queryTriggerInteraction).Length > 0;
	}
}
