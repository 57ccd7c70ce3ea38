// Stand-in for UnityEngine's Rigidbody, ForceMode, Collision, ContactPoint, Joint and FixedJoint, with a plain physics
// step: a body that is not kinematic falls, moves by its velocity and rests on the top of the collider under it
// (OnCollisionEnter on landing, OnCollisionStay while resting), is stopped by the side of a collider it runs into (one on
// no body or a kinematic one: pushed out of its box the shortest way sideways, the velocity into that face taken away;
// OnCollisionEnter on first touch, OnCollisionStay while touching) and turns by its angular velocity; no collision torques.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public struct ContactPoint
    {
        internal Vector3 m_Point, m_Normal;

        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
    }

    // What a body hit: the other collider (and its body), the speed of the impact and the contact.
    public class Collision
    {
        internal Collider m_Collider;
        internal Vector3 m_RelativeVelocity;
        internal ContactPoint m_Contact;

        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public GameObject gameObject => m_Collider != null ? m_Collider.gameObject : null;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Vector3 relativeVelocity => m_RelativeVelocity;
        public int contactCount => 1;
        public ContactPoint GetContact(int index) => m_Contact;
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> s_All = new List<Rigidbody>();

        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public Vector3 angularVelocity { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public Vector3 centerOfMass { get; set; }

        [NonSerialized] private Vector3 m_Velocity;
        [NonSerialized] private Vector3 m_Acceleration;   // from Force/Acceleration, used up by the next step
        [NonSerialized] private Collider m_Ground;
        [NonSerialized] private bool m_Sleeping;
        [NonSerialized] private List<Collider> m_Sides = new List<Collider>();   // touched from the side last step

        public Vector3 linearVelocity
        {
            get => m_Velocity;
            set { m_Velocity = value; if (value != Vector3.zero) m_Sleeping = false; }
        }

        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            m_Sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: m_Acceleration += force / mass; break;
                case ForceMode.Acceleration: m_Acceleration += force; break;
                case ForceMode.Impulse: m_Velocity += force / mass; break;
                case ForceMode.VelocityChange: m_Velocity += force; break;
            }
        }

        // The same on the angular velocity, taking the mass for the inertia.
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            m_Sleeping = false;
            float dt = Time.fixedDeltaTime;
            Vector3 change = mode == ForceMode.Force ? torque / mass * dt : mode == ForceMode.Acceleration ? torque * dt
                : mode == ForceMode.Impulse ? torque / mass : torque;
            angularVelocity = Vector3.ClampMagnitude(angularVelocity + change, maxAngularVelocity);
        }

        // Asleep: resting on something and (nearly) still.
        public bool IsSleeping() => m_Sleeping;
        public void WakeUp() => m_Sleeping = false;

        internal override void OnCoreAttach() => s_All.Add(this);
        internal override void OnCoreDetach() => s_All.Remove(this);

        // ---- the fixed step (UnityHost calls it after FixedUpdate)

        internal static void CoreStep(float dt)
        {
            var held = new HashSet<Rigidbody>();
            foreach (Joint j in Joint.s_All.ToArray()) if (j.CoreHold()) held.Add(j.connectedBody);
            foreach (Rigidbody body in s_All.ToArray())
                if (!body.m_Destroyed && !body.isKinematic && !held.Contains(body) && body.m_GameObject.activeInHierarchy) body.Step(dt);
        }

        private void Step(float dt)
        {
            if (useGravity) m_Velocity += Physics.gravity * dt;
            m_Velocity += m_Acceleration * dt;
            m_Acceleration = Vector3.zero;
            Vector3 pos = transform.position;
            Collider ground = null;
            RaycastHit hit = default;
            if (detectCollisions && m_Velocity.y <= 0f && Footprint(out Bounds feet, out Collider own))
            {
                // Look down from just above the lowest point of the body, as far as it falls this step.
                float skin = Mathf.Min(0.1f, feet.extents.y), fall = -m_Velocity.y * dt + 0.01f;
                var from = new Vector3(feet.center.x, feet.min.y + skin, feet.center.z);
                if (GroundBelow(from, skin + fall, out hit))
                {
                    ground = hit.collider;
                    pos.y += hit.point.y - feet.min.y;
                    Land(ground, own, hit, dt);
                }
            }
            if (ground == null) m_Ground = null;
            transform.position = pos + m_Velocity * dt;
            if (angularVelocity != Vector3.zero)
                transform.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity.normalized) * transform.rotation;
            Sides(ground);
            m_Sleeping = ground != null && m_Velocity.sqrMagnitude < 0.0025f && m_Acceleration == Vector3.zero;
            if (ground != null) Tell("OnCollisionStay", ground, Vector3.zero, hit);
        }

        private void Land(Collider ground, Collider own, RaycastHit hit, float dt)
        {
            Rigidbody other = ground.attachedRigidbody;
            Vector3 relative = (other != null ? other.m_Velocity : Vector3.zero) - m_Velocity;
            m_Velocity.y = 0f;
            // Sliding friction slows the body along the ground.
            float mu = Friction(own != null ? own.sharedMaterial : null, ground.sharedMaterial);
            Vector3 flat = new Vector3(m_Velocity.x, 0f, m_Velocity.z);
            float slow = mu * -Physics.gravity.y * dt;
            m_Velocity = flat.magnitude <= slow ? Vector3.zero : flat - flat.normalized * slow;
            if (m_Ground != ground) Tell("OnCollisionEnter", ground, relative, hit);
            m_Ground = ground;
        }

        // Out of the box of every collider (on no body or a kinematic one) it runs into from the side, that is where the way out
        // sideways is shorter than up onto its top; touching it within 1 cm of that face.
        private void Sides(Collider ground)
        {
            var touching = new List<Collider>();
            if (detectCollisions && Footprint(out Bounds body, out _))
                foreach (Collider c in Collider.s_All.ToArray())
                {
                    Rigidbody other = c.attachedRigidbody;
                    if (c == ground || !c.CoreActive || c.isTrigger || other == this || (other != null && (!other.isKinematic || !other.detectCollisions))
                        || IgnoresAll(c)) continue;
                    Bounds box = c.bounds;
                    Vector3 plus = box.max - body.min, minus = body.max - box.min, depth = Vector3.Min(plus, minus);   // the way out either side
                    float side = Mathf.Min(depth.x, depth.z);
                    if (depth.y <= 0f || side < -0.01f || side >= plus.y) continue;   // apart, or its way out is up onto the top
                    Vector3 n = depth.x < depth.z ? new Vector3(plus.x < minus.x ? 1f : -1f, 0f, 0f) : new Vector3(0f, 0f, plus.z < minus.z ? 1f : -1f);
                    float into = Vector3.Dot(m_Velocity, n);
                    if (side > 0f && into >= 0f) continue;
                    Vector3 relative = -m_Velocity;
                    transform.position += n * Mathf.Max(0f, side);
                    body.center += n * Mathf.Max(0f, side);
                    if (into < 0f) m_Velocity -= n * into;
                    var hit = new RaycastHit { m_Collider = c, m_Point = c.CoreClosestPoint(body.center), m_Normal = n };
                    if (!m_Sides.Contains(c)) Tell("OnCollisionEnter", c, relative, hit);
                    Tell("OnCollisionStay", c, relative, hit);
                    touching.Add(c);
                }
            m_Sides = touching;
        }

        private void Tell(string message, Collider with, Vector3 relative, RaycastHit hit)
        {
            var c = new Collision
            {
                m_Collider = with,
                m_RelativeVelocity = relative,
                m_Contact = new ContactPoint { m_Point = hit.point, m_Normal = hit.normal },
            };
            foreach (MonoBehaviour mb in m_GameObject.GetComponents<MonoBehaviour>())
                if (mb.isActiveAndEnabled) CoreMessages.Send(mb, message, c);
        }

        // The box around the body's own solid colliders, and the first of them.
        private bool Footprint(out Bounds feet, out Collider own)
        {
            feet = default;
            own = null;
            foreach (Collider c in Collider.s_All)
            {
                if (!c.CoreActive || c.isTrigger || c.attachedRigidbody != this) continue;
                if (own == null) { feet = c.bounds; own = c; }
                else feet.Encapsulate(c.bounds);
            }
            return own != null;
        }

        private bool GroundBelow(Vector3 from, float distance, out RaycastHit best)
        {
            best = default;
            bool found = false;
            foreach (RaycastHit h in Physics.Cast(from, 0f, Vector3.down, distance, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                Rigidbody other = h.collider.attachedRigidbody;
                if (other == this || (other != null && !other.detectCollisions) || IgnoresAll(h.collider)) continue;
                best = h;
                found = true;
                break;
            }
            return found;
        }

        private bool IgnoresAll(Collider ground)
        {
            foreach (Collider c in Collider.s_All)
                if (c.attachedRigidbody == this && Physics.IsIgnored(c, ground)) return true;
            return false;
        }

        private static float Friction(PhysicsMaterial a, PhysicsMaterial b)
        {
            float fa = a != null ? a.dynamicFriction : 0.6f, fb = b != null ? b.dynamicFriction : 0.6f;
            PhysicsMaterialCombine ma = a != null ? a.frictionCombine : PhysicsMaterialCombine.Average;
            PhysicsMaterialCombine mb = b != null ? b.frictionCombine : PhysicsMaterialCombine.Average;
            switch ((PhysicsMaterialCombine)Math.Max((int)ma, (int)mb))
            {
                case PhysicsMaterialCombine.Minimum: return Mathf.Min(fa, fb);
                case PhysicsMaterialCombine.Maximum: return Mathf.Max(fa, fb);
                case PhysicsMaterialCombine.Multiply: return fa * fb;
                default: return (fa + fb) / 2f;
            }
        }
    }

    public class Joint : Component
    {
        internal static readonly List<Joint> s_All = new List<Joint>();

        private Rigidbody m_Connected;
        private Vector3 m_Offset;
        private Quaternion m_Turn = Quaternion.identity;

        // The body is held where it was, relative to this joint's object, when it was connected.
        public Rigidbody connectedBody
        {
            get => m_Connected;
            set
            {
                m_Connected = value;
                if (value == null) return;
                m_Offset = transform.InverseTransformPoint(value.position);
                m_Turn = Quaternion.Inverse(transform.rotation) * value.rotation;
            }
        }

        internal override void OnCoreAttach() => s_All.Add(this);
        internal override void OnCoreDetach() => s_All.Remove(this);

        internal bool CoreHold()
        {
            if (m_Connected == null || !m_GameObject.activeInHierarchy) return false;
            m_Connected.position = transform.TransformPoint(m_Offset);
            m_Connected.rotation = transform.rotation * m_Turn;
            Rigidbody own = GetComponent<Rigidbody>();
            m_Connected.linearVelocity = own != null ? own.linearVelocity : Vector3.zero;
            return true;
        }
    }

    public class FixedJoint : Joint { }
}
