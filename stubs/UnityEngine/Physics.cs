// Stand-in for the engine's physics: Rigidbody, Collider (BoxCollider, SphereCollider), ConfigurableJoint,
// Physics (gravity, Raycast, the step) and their small types. Plain, not a physics engine: bodies move by
// their velocities, a joint holds its body rigidly to the connected body, spheres rest on what is under
// them, and triggers report entries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5,
    }

    public enum RigidbodyConstraints
    {
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezeRotation = 112,
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
    }

    public enum ConfigurableJointMotion
    {
        Locked = 0,
        Limited = 1,
        Free = 2,
    }

    public struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Collider collider { get; set; }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool useGravity = true;
        public bool isKinematic;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public RigidbodyConstraints constraints;
        public float linearDamping;
        public float angularDamping = 0.05f;
        // Changes gathered until the step: per second (Force, Acceleration) and at once (Impulse, VelocityChange).
        internal Vector3 accel, deltaV, angularAccel, deltaW;
        // The body it moves with in this step: itself, or the connected body of its joint.
        internal Rigidbody root;

        public Rigidbody()
        {
            Physics.bodies.Add(this);
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            Add(ref accel, ref deltaV, force, mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            Add(ref angularAccel, ref deltaW, torque, mode);
        }

        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            AddTorque(transform.rotation * torque, mode);
        }

        void Add(ref Vector3 perSecond, ref Vector3 atOnce, Vector3 v, ForceMode mode)
        {
            if (mode == ForceMode.Force || mode == ForceMode.Impulse)
            {
                v /= mass;
            }
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration)
            {
                perSecond += v;
            }
            else
            {
                atOnce += v;
            }
        }
    }

    public abstract class Collider : Component
    {
        public bool isTrigger;

        protected Collider()
        {
            Physics.colliders.Add(this);
        }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var rb = t.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        return rb;
                    }
                }
                return null;
            }
        }

        public abstract Bounds bounds { get; }
        internal abstract Vector3 ClosestPoint(Vector3 p);
        // The entry distance of a ray with a unit direction; a ray starting inside misses.
        internal abstract bool Intersect(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 r = transform.right * size.x, u = transform.up * size.y, f = transform.forward * size.z;
                var extent = new Vector3(
                    Mathf.Abs(r.x) + Mathf.Abs(u.x) + Mathf.Abs(f.x),
                    Mathf.Abs(r.y) + Mathf.Abs(u.y) + Mathf.Abs(f.y),
                    Mathf.Abs(r.z) + Mathf.Abs(u.z) + Mathf.Abs(f.z));
                return new Bounds(transform.TransformPoint(center), extent);
            }
        }

        internal override Vector3 ClosestPoint(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p) - center;
            var e = size * 0.5f;
            var clamped = new Vector3(Mathf.Clamp(l.x, -e.x, e.x), Mathf.Clamp(l.y, -e.y, e.y), Mathf.Clamp(l.z, -e.z, e.z));
            return transform.TransformPoint(center + clamped);
        }

        internal override bool Intersect(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            var lo = transform.InverseTransformPoint(origin) - center;
            var ld = transform.InverseTransformDirection(dir);
            float[] o = { lo.x, lo.y, lo.z }, d = { ld.x, ld.y, ld.z }, e = { size.x * 0.5f, size.y * 0.5f, size.z * 0.5f };
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            distance = 0f;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f)
                {
                    if (Mathf.Abs(o[i]) > e[i])
                    {
                        return false;
                    }
                    continue;
                }
                float a = (-e[i] - o[i]) / d[i], b = (e[i] - o[i]) / d[i];
                if (a > b)
                {
                    (a, b) = (b, a);
                }
                if (a > near)
                {
                    near = a;
                    axis = i;
                }
                far = Mathf.Min(far, b);
            }
            if (near <= 0f || near > far)
            {
                return false;
            }
            var n = new float[3];
            n[axis] = -Mathf.Sign(d[axis]);
            distance = near;
            normal = transform.TransformDirection(new Vector3(n[0], n[1], n[2]));
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;

        internal Vector3 worldCenter => transform.TransformPoint(center);

        public override Bounds bounds => new Bounds(worldCenter, Vector3.one * (2f * radius));

        internal override Vector3 ClosestPoint(Vector3 p)
        {
            var d = p - worldCenter;
            return d.magnitude <= radius ? p : worldCenter + d.normalized * radius;
        }

        internal override bool Intersect(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            var oc = origin - worldCenter;
            var b = Vector3.Dot(oc, dir);
            var disc = b * b - (oc.sqrMagnitude - radius * radius);
            distance = 0f;
            normal = Vector3.zero;
            if (oc.sqrMagnitude <= radius * radius || b > 0f || disc < 0f)
            {
                return false;
            }
            distance = -b - MathF.Sqrt(disc);
            normal = (oc + dir * distance) / radius;
            return true;
        }
    }

    public class ConfigurableJoint : Component
    {
        /// <summary>
        /// This stub never reads xMotion, and the joint always holds its body rigidly to the
        /// connected body. In Unity, a Free motion, which is the default, leaves that axis
        /// unconstrained.
        /// </summary>
        public ConfigurableJointMotion xMotion = ConfigurableJointMotion.Free;
        Rigidbody connected;
        internal Rigidbody body;
        // Where the body was, in the connected body's frame, when it was connected.
        internal Vector3 offset;
        internal Quaternion relativeRotation;

        public ConfigurableJoint()
        {
            Physics.joints.Add(this);
        }

        public Rigidbody connectedBody
        {
            get => connected;
            set
            {
                if (value && value != connected)
                {
                    body = GetComponent<Rigidbody>();
                    offset = value.transform.InverseTransformPoint(transform.position);
                    relativeRotation = Quaternion.Inverse(value.transform.rotation) * transform.rotation;
                }
                connected = value;
            }
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<ConfigurableJoint> joints = new List<ConfigurableJoint>();
        static HashSet<(Collider trigger, Collider other)> inside = new HashSet<(Collider, Collider)>();

        /// <summary>The nearest hit; the default mask is every layer but Ignore Raycast (2).</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = ~(1 << 2), QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var dir = direction.normalized;
            var found = false;
            foreach (var c in colliders)
            {
                if (c && (layerMask & (1 << c.gameObject.layer)) != 0
                    && !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                    && c.Intersect(origin, dir, out var distance, out var normal) && distance <= maxDistance)
                {
                    maxDistance = distance;
                    found = true;
                    hitInfo = new RaycastHit { point = origin + dir * distance, normal = normal, collider = c };
                }
            }
            return found;
        }

        /// <summary>
        /// This is not PhysX. Contact response exists only for the sphere colliders of
        /// non-kinematic bodies, so boxes pass through each other. A contact stops speed into the
        /// surface with no bounce, and it leaves sliding along the surface unchecked.
        /// </summary>
        public static void Simulate(float step)
        {
            bodies.RemoveAll(b => !b);
            colliders.RemoveAll(c => !c);
            joints.RemoveAll(j => !j);

            // Velocities: gravity, the gathered forces, damping, frozen rotation axes.
            foreach (var b in bodies)
            {
                b.root = b;
                if (!b.isKinematic)
                {
                    var g = b.useGravity ? gravity : Vector3.zero;
                    b.linearVelocity = (b.linearVelocity + (b.accel + g) * step + b.deltaV) / (1f + step * b.linearDamping);
                    b.angularVelocity = Freeze(b, (b.angularVelocity + b.angularAccel * step + b.deltaW) / (1f + step * b.angularDamping));
                }
                b.accel = b.deltaV = b.angularAccel = b.deltaW = Vector3.zero;
            }

            // Joined bodies move with their connected body: one momentum-weighted velocity, its spin.
            foreach (var j in joints)
            {
                if (j.connectedBody && j.body && !j.body.isKinematic && !j.connectedBody.isKinematic)
                {
                    j.body.root = j.connectedBody;
                }
            }
            foreach (var r in bodies)
            {
                var mass = 0f;
                var momentum = Vector3.zero;
                foreach (var b in bodies)
                {
                    if (b.root == r && b != r)
                    {
                        mass += b.mass;
                        momentum += b.linearVelocity * b.mass;
                    }
                }
                if (mass > 0f)
                {
                    var v = (momentum + r.linearVelocity * r.mass) / (mass + r.mass);
                    foreach (var b in bodies)
                    {
                        if (b.root == r)
                        {
                            b.linearVelocity = v;
                            b.angularVelocity = r.angularVelocity;
                        }
                    }
                }
            }

            // Positions: free bodies and group roots move by their velocities, joined bodies are put back in place.
            foreach (var b in bodies)
            {
                if (b.root == b && !b.isKinematic)
                {
                    b.transform.position += b.linearVelocity * step;
                    var angle = b.angularVelocity.magnitude * step * Mathf.Rad2Deg;
                    if (angle > 0f)
                    {
                        b.transform.rotation = Quaternion.AngleAxis(angle, b.angularVelocity) * b.transform.rotation;
                    }
                }
            }
            foreach (var j in joints)
            {
                if (j.body && j.body.root == j.connectedBody)
                {
                    var t = j.connectedBody.transform;
                    j.body.transform.position = t.TransformPoint(j.offset);
                    j.body.transform.rotation = t.rotation * j.relativeRotation;
                }
            }

            // Contact: a sphere sunk into a solid collider lifts its whole group out, which loses the speed into it;
            // a few passes let the contacts of one group settle together.
            for (int pass = 0; pass < 4; pass++)
            {
                foreach (var c in colliders)
                {
                    var b = c.attachedRigidbody;
                    if (!(c is SphereCollider s) || c.isTrigger || !b || b.isKinematic)
                    {
                        continue;
                    }
                    foreach (var o in colliders)
                    {
                        var ob = o.attachedRigidbody;
                        if (o.isTrigger || (ob && ob.root == b.root))
                        {
                            continue;
                        }
                        var d = s.worldCenter - o.ClosestPoint(s.worldCenter);
                        var dist = d.magnitude;
                        if (dist >= s.radius + 0.01f)
                        {
                            continue;
                        }
                        var n = dist > 1e-6f ? d / dist : Vector3.up;
                        // An impulse at the contact point stops the group's speed into the surface there and
                        // turns it about its root (inertia of a 0.5 m sphere of gyration); the ground's grip
                        // stops its spin about the normal.
                        var root = b.root;
                        var mass = 0f;
                        foreach (var m in bodies)
                        {
                            mass += m.root == root ? m.mass : 0f;
                        }
                        // The whole group gets a fixed scalar inertia of mass × 0.25 about its
                        // root. Unity computes a full inertia tensor from the colliders.
                        var inertia = mass * 0.25f;
                        var r = s.worldCenter - n * s.radius - root.transform.position;
                        var rn = Vector3.Cross(r, n);
                        var speedIn = Vector3.Dot(root.linearVelocity + Vector3.Cross(root.angularVelocity, r), n);
                        var j = speedIn < 0f ? -speedIn / (1f / mass + rn.sqrMagnitude / inertia) : 0f;
                        var w = root.angularVelocity + rn * (j / inertia);
                        w = Freeze(root, w - n * Vector3.Dot(w, n));
                        var v = root.linearVelocity + n * (j / mass);
                        foreach (var m in bodies)
                        {
                            if (m.root == root)
                            {
                                m.transform.position += n * Mathf.Max(0f, s.radius - dist);
                                m.linearVelocity = v;
                                m.angularVelocity = w;
                            }
                        }
                    }
                }
            }

            // Triggers: a body's collider newly inside a trigger is reported to the trigger's behaviours.
            var now = new HashSet<(Collider, Collider)>();
            foreach (var t in colliders)
            {
                foreach (var c in colliders)
                {
                    if (t.isTrigger && c != t && c.attachedRigidbody && c.attachedRigidbody != t.attachedRigidbody && Overlap(c, t))
                    {
                        now.Add((t, c));
                    }
                }
            }
            var before = inside;
            inside = now;
            // Only the trigger's own behaviours receive OnTriggerEnter, and only for colliders
            // that have a body other than the trigger's. Unity also sends the message to the other
            // collider's object. It also sends OnTriggerStay and OnTriggerExit, which never come
            // from this stub.
            foreach (var (t, c) in now)
            {
                if (!before.Contains((t, c)))
                {
                    foreach (var mb in t.gameObject.components.ToArray())
                    {
                        if (mb is MonoBehaviour behaviour && behaviour && t && c)
                        {
                            EngineLoop.Send(behaviour, "OnTriggerEnter", c);
                        }
                    }
                }
            }
        }

        static Vector3 Freeze(Rigidbody b, Vector3 w)
        {
            var l = Quaternion.Inverse(b.transform.rotation) * w;
            l.x = (b.constraints & RigidbodyConstraints.FreezeRotationX) != 0 ? 0f : l.x;
            l.y = (b.constraints & RigidbodyConstraints.FreezeRotationY) != 0 ? 0f : l.y;
            l.z = (b.constraints & RigidbodyConstraints.FreezeRotationZ) != 0 ? 0f : l.z;
            return b.transform.rotation * l;
        }

        static bool Overlap(Collider a, Collider b)
        {
            if (a is SphereCollider s)
            {
                return (s.worldCenter - b.ClosestPoint(s.worldCenter)).magnitude <= s.radius;
            }
            if (b is SphereCollider)
            {
                return Overlap(b, a);
            }
            Bounds x = a.bounds, y = b.bounds;
            return Mathf.Abs(x.center.x - y.center.x) <= x.extents.x + y.extents.x
                && Mathf.Abs(x.center.y - y.center.y) <= x.extents.y + y.extents.y
                && Mathf.Abs(x.center.z - y.center.z) <= x.extents.z + y.extents.z;
        }
    }
}
