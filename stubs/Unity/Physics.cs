// Stand-in for the Unity engine: colliders as axis-aligned boxes in the scene, and the Physics queries DTIO runs against them (ray, sphere cast, overlaps).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    // What a ray or a cast met: the point, the surface normal there, the distance along the ray and the collider.
    public partial struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public partial class Collider
    {
        public bool enabled = true;
        public bool isTrigger;

        // The box the collider fills in world space; a bare collider is a point at its transform.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // The point of the collider nearest to the given one (the point itself when inside).
        public Vector3 ClosestPoint(Vector3 _position)
        {
            // The nearest point is found on the axis-aligned box of the collider, so a rotated
            // box, a mesh or a sphere is handled as its box; Unity uses the collider's true shape.
            Bounds box = bounds;
            Vector3 lo = box.min;
            Vector3 hi = box.max;
            return new Vector3(Mathf.Clamp(_position.x, lo.x, hi.x), Mathf.Clamp(_position.y, lo.y, hi.y), Mathf.Clamp(_position.z, lo.z, hi.z));
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 scale = transform.localScale;
                // Position and scale set the box, but rotation is never applied, so a turned box
                // keeps its unturned extent; Unity's world bounds cover the rotated box.
                return new Bounds(transform.position + new Vector3(center.x * scale.x, center.y * scale.y, center.z * scale.z),
                    new Vector3(Math.Abs(size.x * scale.x), Math.Abs(size.y * scale.y), Math.Abs(size.z * scale.z)));
            }
        }
    }

    public partial class MeshCollider : Collider
    {
    }

    public static partial class Physics
    {
        // Every collider added to a game object; destroyed ones drop out when met.
        internal static readonly List<Collider> colliders = new List<Collider>();
        private static readonly HashSet<(Collider, Collider)> ignoredPairs = new HashSet<(Collider, Collider)>();

        internal static bool queriesHitTriggers = true;

        public static void IgnoreCollision(Collider _collider1, Collider _collider2, bool _ignore)
        {
            if (_ignore)
            {
                ignoredPairs.Add((_collider1, _collider2));
                ignoredPairs.Add((_collider2, _collider1));
            }
            else
            {
                ignoredPairs.Remove((_collider1, _collider2));
                ignoredPairs.Remove((_collider2, _collider1));
            }
        }

        public static int RaycastNonAlloc(Vector3 _origin, Vector3 _direction, RaycastHit[] _results, float _maxDistance, int _layerMask, QueryTriggerInteraction _queryTriggerInteraction)
        {
            return SphereCastNonAlloc(_origin, 0f, _direction, _results, _maxDistance, _layerMask, _queryTriggerInteraction);
        }

        // Sweeps a sphere along the ray; each collider whose box, grown by the radius, the ray enters within maxDistance is a hit.
        public static int SphereCastNonAlloc(Vector3 _origin, float _radius, Vector3 _direction, RaycastHit[] _results, float _maxDistance, int _layerMask, QueryTriggerInteraction _queryTriggerInteraction)
        {
            var ray = new Ray(_origin, _direction);
            int count = 0;
            foreach (Collider collider in Candidates(_layerMask, _queryTriggerInteraction))
            {
                if (count >= _results.Length)
                {
                    break;
                }
                Bounds box = collider.bounds;
                // Expand grows the size by the amount, so each face moves out by the radius
                // (radius 0.5 gives Expand(1), 0.5 per face); corners stay square, whereas Unity
                // sweeps a true sphere with rounded contact.
                box.Expand(_radius * 2f);
                // A ray (no radius) does not see a collider that it starts inside, as in Unity.
                if (_radius <= 0f && box.Contains(_origin))
                {
                    continue;
                }
                if (!box.IntersectRay(ray, out float distance) || distance > _maxDistance)
                {
                    continue;
                }
                Vector3 entry = ray.origin + ray.direction * distance;
                _results[count++] = new RaycastHit
                {
                    point = collider.ClosestPoint(entry),
                    normal = FaceNormal(box, entry, ray.direction),
                    distance = distance,
                    collider = collider
                };
            }
            return count;
        }

        public static Collider[] OverlapSphere(Vector3 _position, float _radius, int _layerMask = ~0, QueryTriggerInteraction _queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider collider in Candidates(_layerMask, _queryTriggerInteraction))
            {
                // A collider is found when the nearest point of its box lies within the radius;
                // Unity tests against the collider's real shape.
                if (collider.bounds.SqrDistance(_position) <= _radius * _radius)
                {
                    found.Add(collider);
                }
            }
            return found.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 _position, float _radius, Collider[] _results, int _layerMask, QueryTriggerInteraction _queryTriggerInteraction)
        {
            Collider[] found = OverlapSphere(_position, _radius, _layerMask, _queryTriggerInteraction);
            int count = Math.Min(found.Length, _results.Length);
            Array.Copy(found, _results, count);
            return count;
        }

        // Colliders within radius of the segment between the two points.
        public static Collider[] OverlapCapsule(Vector3 _point0, Vector3 _point1, float _radius, int _layerMask, QueryTriggerInteraction _queryTriggerInteraction)
        {
            var found = new List<Collider>();
            Vector3 along = _point1 - _point0;
            float length = along.magnitude;
            foreach (Collider collider in Candidates(_layerMask, _queryTriggerInteraction))
            {
                Bounds box = collider.bounds;
                // The capsule is reduced to its segment against a box grown by the radius, so the
                // rounded ends and edges count as square.
                box.Expand(_radius * 2f);
                bool touches = length < 1E-06f
                    ? box.Contains(_point0)
                    : box.Contains(_point0) || (box.IntersectRay(new Ray(_point0, along), out float distance) && distance <= length);
                if (touches)
                {
                    found.Add(collider);
                }
            }
            return found.ToArray();
        }

        private static IEnumerable<Collider> Candidates(int _layerMask, QueryTriggerInteraction _queryTriggerInteraction)
        {
            bool hitTriggers = _queryTriggerInteraction == QueryTriggerInteraction.Collide
                || (_queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            colliders.RemoveAll(c => c == null);
            foreach (Collider collider in colliders.ToArray())
            {
                GameObject go = collider.gameObject;
                if (!collider.enabled || go == null || !go.activeInHierarchy || (collider.isTrigger && !hitTriggers))
                {
                    continue;
                }
                if ((_layerMask & (1 << go.layer)) == 0)
                {
                    continue;
                }
                yield return collider;
            }
        }

        // The normal of the box face that the ray came in through.
        private static Vector3 FaceNormal(Bounds _box, Vector3 _point, Vector3 _direction)
        {
            Vector3 lo = _box.min;
            Vector3 hi = _box.max;
            float best = float.MaxValue;
            Vector3 normal = -_direction;
            void Try(float _gap, Vector3 _normal)
            {
                if (_gap < best)
                {
                    best = _gap;
                    normal = _normal;
                }
            }
            Try(Math.Abs(_point.x - lo.x), Vector3.left);
            Try(Math.Abs(_point.x - hi.x), Vector3.right);
            Try(Math.Abs(_point.y - lo.y), Vector3.down);
            Try(Math.Abs(_point.y - hi.y), Vector3.up);
            Try(Math.Abs(_point.z - lo.z), -Vector3.forward);
            Try(Math.Abs(_point.z - hi.z), Vector3.forward);
            return normal;
        }
    }
}
