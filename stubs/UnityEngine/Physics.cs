// Stand-in for the Unity engine: box physics (colliders, CharacterController, Physics queries).
// Every collider is an axis-aligned box taken from its object's position and scale; rotation is ignored.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>What a CharacterController.Move touched.</summary>
    [Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4,
    }

    /// <summary>An axis-aligned box in world space.</summary>
    internal struct Box
    {
        public Vector3 Min;
        public Vector3 Max;

        public Box(Vector3 center, Vector3 half)
        {
            Min = new Vector3(center.x - half.x, center.y - half.y, center.z - half.z);
            Max = new Vector3(center.x + half.x, center.y + half.y, center.z + half.z);
        }

        public float Lo(int axis) { return axis == 0 ? Min.x : axis == 1 ? Min.y : Min.z; }

        public float Hi(int axis) { return axis == 0 ? Max.x : axis == 1 ? Max.y : Max.z; }

        /// <summary>True when the two boxes share more than eps on this axis.</summary>
        public bool OverlapsOn(Box other, int axis, float eps)
        {
            return Lo(axis) < other.Hi(axis) - eps && Hi(axis) > other.Lo(axis) + eps;
        }

        public bool Overlaps(Box other, float eps)
        {
            return OverlapsOn(other, 0, eps) && OverlapsOn(other, 1, eps) && OverlapsOn(other, 2, eps);
        }

        public void Shift(Vector3 by)
        {
            Min = new Vector3(Min.x + by.x, Min.y + by.y, Min.z + by.z);
            Max = new Vector3(Max.x + by.x, Max.y + by.y, Max.z + by.z);
        }

        /// <summary>The point of the box nearest to p.</summary>
        public Vector3 Closest(Vector3 p)
        {
            return new Vector3(Math.Clamp(p.x, Min.x, Max.x), Math.Clamp(p.y, Min.y, Max.y), Math.Clamp(p.z, Min.z, Max.z));
        }

        public bool Contains(Vector3 p)
        {
            return p.x > Min.x && p.x < Max.x && p.y > Min.y && p.y < Max.y && p.z > Min.z && p.z < Max.z;
        }
    }

    /// <summary>Base of every collider. Its shape is an axis-aligned box.</summary>
    public class Collider : Component
    {
        /// <summary>A disabled collider takes no part in anything.</summary>
        public bool enabled { get; set; } = true;

        /// <summary>A trigger is walked through and reports OnTriggerStay/OnTriggerExit.</summary>
        public bool isTrigger { get; set; }

        /// <summary>Centre and half size in the object's own units, before its scale.</summary>
        internal virtual void Shape(Vector3 scale, out Vector3 center, out Vector3 half)
        {
            center = Vector3.zero;
            half = new Vector3(0.5f * scale.x, 0.5f * scale.y, 0.5f * scale.z);
        }

        /// <summary>The world box: the object's position plus the shape scaled by the object's world scale.</summary>
        internal Box WorldBox()
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            scale = new Vector3(Math.Abs(scale.x), Math.Abs(scale.y), Math.Abs(scale.z));
            Shape(scale, out Vector3 center, out Vector3 half);
            return new Box(t.position + center, half);
        }

        /// <summary>Enabled, not destroyed, and on an active object.</summary>
        internal bool TakesPart
        {
            get { return this != null && enabled && gameObject.activeInHierarchy; }
        }
    }

    /// <summary>A box, 1 x 1 x 1 before scale, or thin and 10 x 10 for a plane.</summary>
    public class BoxCollider : Collider
    {
        internal Vector3 center = Vector3.zero;
        internal Vector3 size = new Vector3(1f, 1f, 1f);

        internal override void Shape(Vector3 scale, out Vector3 c, out Vector3 half)
        {
            c = new Vector3(center.x * scale.x, center.y * scale.y, center.z * scale.z);
            half = new Vector3(size.x * scale.x * 0.5f, size.y * scale.y * 0.5f, size.z * scale.z * 0.5f);
        }
    }

    /// <summary>A sphere of radius 0.5, taken as the box around it.</summary>
    public class SphereCollider : Collider
    {
        internal override void Shape(Vector3 scale, out Vector3 center, out Vector3 half)
        {
            float r = 0.5f * Math.Max(scale.x, Math.Max(scale.y, scale.z));
            center = Vector3.zero;
            half = new Vector3(r, r, r);
        }
    }

    /// <summary>An upright capsule, radius 0.5 and height 2, taken as the box around it.</summary>
    public class CapsuleCollider : Collider
    {
        internal override void Shape(Vector3 scale, out Vector3 center, out Vector3 half)
        {
            center = Vector3.zero;
            half = Capsule(scale);
        }

        internal static Vector3 Capsule(Vector3 scale)
        {
            float r = 0.5f * Math.Max(scale.x, scale.z);
            float h = Math.Max(1f * scale.y, r);
            return new Vector3(r, h, r);
        }
    }

    /// <summary>What CharacterController.Move ran into; passed to OnControllerColliderHit.</summary>
    public class ControllerColliderHit
    {
        internal ControllerColliderHit(Collider collider)
        {
            this.collider = collider;
        }

        /// <summary>The collider that was hit.</summary>
        public Collider collider { get; }

        /// <summary>The object of the collider that was hit.</summary>
        public GameObject gameObject { get { return collider.gameObject; } }
    }

    /// <summary>
    /// A mover that slides along solid colliders and stops at them. Its own shape is an upright
    /// capsule of radius 0.5 and height 2 around the object's position, taken as a box.
    /// </summary>
    public class CharacterController : Collider
    {
        /// <summary>Overlaps thinner than this do not count, so a mover resting on a floor is not stuck in it.</summary>
        private const float Eps = 1e-4f;

        /// <summary>True when the last Move ended standing on something.</summary>
        public bool isGrounded { get; private set; }

        internal override void Shape(Vector3 scale, out Vector3 center, out Vector3 half)
        {
            center = Vector3.zero;
            half = CapsuleCollider.Capsule(scale);
        }

        /// <summary>
        /// Moves by motion, axis by axis (x, z, then y). Each axis stops at the first solid
        /// collider in the way, so the mover slides along walls. A mover that starts inside a
        /// solid collider is first pushed out the shortest way. Every collider touched is reported
        /// once to OnControllerColliderHit on the mover's object.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!TakesPart) return CollisionFlags.None;

            List<Collider> solids = Physics.SolidsFor(this);
            Box box = WorldBox();
            Vector3 moved = Vector3.zero;

            // Overlap recovery: out of anything the mover was placed inside.
            foreach (Collider c in solids)
            {
                Box other = c.WorldBox();
                if (!box.Overlaps(other, Eps)) continue;
                Vector3 push = ShortestWayOut(box, other);
                box.Shift(push);
                moved += push;
            }

            CollisionFlags flags = CollisionFlags.None;
            List<Collider> touched = new List<Collider>();
            int[] order = { 0, 2, 1 };
            foreach (int axis in order)
            {
                float want = axis == 0 ? motion.x : axis == 1 ? motion.y : motion.z;
                if (want == 0f) continue;
                float allowed = want;
                Collider blocker = null;
                foreach (Collider c in solids)
                {
                    Box other = c.WorldBox();
                    if (!box.OverlapsOn(other, (axis + 1) % 3, Eps) || !box.OverlapsOn(other, (axis + 2) % 3, Eps)) continue;
                    float gap = want > 0f ? other.Lo(axis) - box.Hi(axis) : box.Lo(axis) - other.Hi(axis);
                    // Something it is already inside of does not stop it.
                    if (gap < -Eps) continue;
                    gap = Math.Max(gap, 0f);
                    if (gap < Math.Abs(allowed))
                    {
                        allowed = want > 0f ? gap : -gap;
                        blocker = c;
                    }
                }
                Vector3 step = axis == 0 ? new Vector3(allowed, 0f, 0f) : axis == 1 ? new Vector3(0f, allowed, 0f) : new Vector3(0f, 0f, allowed);
                box.Shift(step);
                moved += step;
                if (blocker != null)
                {
                    flags |= axis != 1 ? CollisionFlags.Sides : want < 0f ? CollisionFlags.Below : CollisionFlags.Above;
                    if (!touched.Contains(blocker)) touched.Add(blocker);
                }
            }

            transform.position = transform.position + moved;
            isGrounded = (flags & CollisionFlags.Below) != 0;

            foreach (Collider c in touched)
            {
                if (this == null || c == null) break;
                Messages.Send(gameObject, "OnControllerColliderHit", new ControllerColliderHit(c));
            }
            return flags;
        }

        /// <summary>The smallest push along one axis that takes box out of other.</summary>
        private static Vector3 ShortestWayOut(Box box, Box other)
        {
            Vector3 best = Vector3.zero;
            float bestLength = float.MaxValue;
            for (int axis = 0; axis < 3; axis++)
            {
                float up = other.Hi(axis) - box.Lo(axis);
                float down = box.Hi(axis) - other.Lo(axis);
                float amount = up <= down ? up : -down;
                if (Math.Abs(amount) < bestLength)
                {
                    bestLength = Math.Abs(amount);
                    best = axis == 0 ? new Vector3(amount, 0f, 0f) : axis == 1 ? new Vector3(0f, amount, 0f) : new Vector3(0f, 0f, amount);
                }
            }
            return best;
        }
    }

    /// <summary>What a Raycast hit.</summary>
    public struct RaycastHit
    {
        /// <summary>The collider that was hit.</summary>
        public Collider collider { get; internal set; }

        /// <summary>Where the ray entered the collider's box.</summary>
        public Vector3 point { get; internal set; }

        /// <summary>From the ray's origin to point.</summary>
        public float distance { get; internal set; }
    }

    /// <summary>Queries over every collider, and the trigger bookkeeping run once a frame.</summary>
    public static class Physics
    {
        /// <summary>Trigger/controller pairs that overlapped in the last frame.</summary>
        private static HashSet<(Collider trigger, CharacterController mover)> staying = new HashSet<(Collider, CharacterController)>();

        /// <summary>Every collider that takes part now.</summary>
        private static List<Collider> Live()
        {
            List<Collider> live = new List<Collider>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (c.TakesPart) live.Add(c);
            }
            return live;
        }

        /// <summary>Solid colliders a mover can run into: not triggers, not its own or its children's.</summary>
        internal static List<Collider> SolidsFor(CharacterController mover)
        {
            List<Collider> solids = new List<Collider>();
            Transform own = mover.transform;
            foreach (Collider c in Live())
            {
                if (c.isTrigger || IsUnder(c.transform, own)) continue;
                solids.Add(c);
            }
            return solids;
        }

        private static bool IsUnder(Transform t, Transform root)
        {
            for (; t != null; t = t.parent)
            {
                if (t == root) return true;
            }
            return false;
        }

        /// <summary>Every collider whose box comes within radius of position, triggers included.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Live())
            {
                Vector3 d = c.WorldBox().Closest(position) - position;
                if (d.sqrMagnitude <= radius * radius) found.Add(c);
            }
            return found.ToArray();
        }

        /// <summary>True when the ray meets a collider within maxDistance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity)
        {
            return Raycast(origin, direction, out RaycastHit _, maxDistance);
        }

        /// <summary>
        /// The nearest collider the ray meets within maxDistance, triggers included. A collider the
        /// ray starts inside is not met.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity)
        {
            hitInfo = new RaycastHit();
            if (direction.sqrMagnitude == 0f) return false;
            Vector3 dir = direction.normalized;
            float best = maxDistance;
            Collider nearest = null;
            foreach (Collider c in Live())
            {
                Box box = c.WorldBox();
                if (box.Contains(origin)) continue;
                if (Enter(box, origin, dir, out float t) && t <= best)
                {
                    best = t;
                    nearest = c;
                }
            }
            if (nearest == null) return false;
            hitInfo = new RaycastHit { collider = nearest, point = origin + dir * best, distance = best };
            return true;
        }

        /// <summary>Slab test: the distance at which the ray enters the box.</summary>
        private static bool Enter(Box box, Vector3 origin, Vector3 dir, out float enter)
        {
            enter = 0f;
            float exit = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                float d = axis == 0 ? dir.x : axis == 1 ? dir.y : dir.z;
                if (Math.Abs(d) < 1e-8f)
                {
                    if (o < box.Lo(axis) || o > box.Hi(axis)) return false;
                    continue;
                }
                float t1 = (box.Lo(axis) - o) / d;
                float t2 = (box.Hi(axis) - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                enter = Math.Max(enter, t1);
                exit = Math.Min(exit, t2);
                if (enter > exit) return false;
            }
            return true;
        }

        /// <summary>
        /// Called by GameObject.CreatePrimitive: the collider Unity puts on each primitive. A plane
        /// gets a thin 10 x 10 box whose top is the plane's surface.
        /// </summary>
        internal static void AddPrimitiveCollider(GameObject go, PrimitiveType type)
        {
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Plane:
                    BoxCollider plane = go.AddComponent<BoxCollider>();
                    plane.size = new Vector3(10f, 0.1f, 10f);
                    plane.center = new Vector3(0f, -0.05f, 0f);
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
            }
        }

        /// <summary>
        /// Called every frame after Update: each trigger overlapping a CharacterController gets
        /// OnTriggerStay(controller), and OnTriggerExit(controller) once when the overlap ends.
        /// A pair whose trigger or controller stopped taking part is dropped without a message.
        /// </summary>
        internal static void AfterUpdate()
        {
            List<Collider> live = Live();
            List<CharacterController> movers = new List<CharacterController>();
            foreach (Collider c in live)
            {
                if (c is CharacterController cc) movers.Add(cc);
            }

            HashSet<(Collider, CharacterController)> now = new HashSet<(Collider, CharacterController)>();
            if (movers.Count > 0)
            {
                foreach (Collider trigger in live)
                {
                    if (!trigger.isTrigger) continue;
                    foreach (CharacterController mover in movers)
                    {
                        if (!trigger.TakesPart || !mover.TakesPart || trigger.gameObject == mover.gameObject) continue;
                        if (!trigger.WorldBox().Overlaps(mover.WorldBox(), 0f)) continue;
                        now.Add((trigger, mover));
                        Messages.Send(trigger.gameObject, "OnTriggerStay", mover);
                    }
                }
            }

            foreach ((Collider trigger, CharacterController mover) in staying)
            {
                if (now.Contains((trigger, mover))) continue;
                if (!trigger.TakesPart || !mover.TakesPart) continue;
                Messages.Send(trigger.gameObject, "OnTriggerExit", mover);
            }
            staying = now;
        }
    }
}
