// Stand-in for Unity's physics, plain: sphere colliders, bodies that integrate gravity, forces and drag,
// fixed joints, push-out contacts and OnCollisionEnter. Not Unity: no friction, spin or real joints.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
  public class Rigidbody : Component
  {
    public Vector3 velocity, angularVelocity;
    public float mass = 1, drag;
    public bool useGravity = true, isKinematic;
    internal Vector3 force;

    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

    /// <summary>Applied as force / mass over the next fixed step.</summary>
    public void AddForce(Vector3 force) => this.force += force;
  }

  /// <summary>A sphere of radius around center, on its transform.</summary>
  public class Collider : Component
  {
    public Vector3 center;
    public float radius = 0.5f;

    internal Vector3 worldCenter => transform.position + transform.rotation * center;

    public Rigidbody attachedRigidbody
    {
      get
      {
        for (var t = transform; t != null; t = t.parent)
          if (t.GetComponent<Rigidbody>() is Rigidbody body)
            return body;
        return null;
      }
    }
  }

  /// <summary>Only a FixedJoint acts; other joints just keep connectedBody.</summary>
  public class Joint : Component
  {
    [SerializeField] Rigidbody _connectedBody;
    [SerializeField] bool _anchored;
    [SerializeField] Vector3 _offset;
    [SerializeField] Quaternion _turn;

    /// <summary>Setting it records the body's pose relative to the connected body, or to the world when null.</summary>
    public Rigidbody connectedBody
    {
      get => _connectedBody;
      set
      {
        _connectedBody = value;
        var other = value ? value.transform : null;
        _offset = other ? Quaternion.Inverse(other.rotation) * (transform.position - other.position) : transform.position;
        _turn = other ? Quaternion.Inverse(other.rotation) * transform.rotation : transform.rotation;
        _anchored = true;
      }
    }

    internal void Hold()
    {
      var body = GetComponent<Rigidbody>();
      if (!(this is FixedJoint) || !body || body.isKinematic)
        return;
      if (!_anchored)
        connectedBody = _connectedBody;
      var other = _connectedBody;
      body.position = other ? other.position + other.rotation * _offset : _offset;
      body.rotation = other ? other.rotation * _turn : _turn;
      body.velocity = other ? other.velocity : Vector3.zero;
    }
  }

  public class FixedJoint : Joint { }
  public class CharacterJoint : Joint { }

  public struct RaycastHit
  {
    public Collider collider;
    public float distance;
    public Transform transform => collider ? collider.transform : null;
  }

  public class Collision
  {
    public Collider collider;
    public Rigidbody rigidbody;
  }

  public struct LayerMask
  {
    public int value;
    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int value) => new LayerMask { value = value };
  }

  public static class Physics
  {
    public static Vector3 gravity = new Vector3(0, -9.81f, 0);
    static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

    static IEnumerable<Collider> Colliders(int layerMask) =>
      Object.FindObjectsOfType<Collider>().Where(c => (layerMask & (1 << c.gameObject.layer)) != 0);

    /// <summary>
    /// The default layerMask of -1 takes every layer; Unity's default for these queries leaves out
    /// the Ignore Raycast layer.
    /// </summary>
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1) =>
      Colliders(layerMask).Where(c => Vector3.Distance(c.worldCenter, position) <= radius + c.radius).ToArray();

    /// <summary>The nearest collider the swept sphere touches within maxDistance.</summary>
    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask = -1)
    {
      hitInfo = default;
      foreach (var collider in Colliders(layerMask))
      {
        var distance = Sweep(collider, origin, radius, direction, maxDistance);
        if (distance >= 0 && (!hitInfo.collider || distance < hitInfo.distance))
          hitInfo = new RaycastHit { collider = collider, distance = distance };
      }
      return hitInfo.collider;
    }

    /// <summary>Fills results in collider order; a maxDistance of 0 tests overlap at origin.</summary>
    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask = -1)
    {
      var count = 0;
      foreach (var collider in Colliders(layerMask))
      {
        var distance = Sweep(collider, origin, radius, direction, maxDistance);
        if (distance >= 0 && count < results.Length)
          results[count++] = new RaycastHit { collider = collider, distance = distance };
      }
      return count;
    }

    static float Sweep(Collider collider, Vector3 origin, float radius, Vector3 direction, float maxDistance)
    {
      var offset = origin - collider.worldCenter;
      var reach = radius + collider.radius;
      var c = offset.sqrMagnitude - reach * reach;
      // A sphere that already overlaps the collider at origin hits at distance 0 here; Unity's
      // SphereCast does not report colliders that the sphere overlaps at the start.
      if (c <= 0)
        return 0;
      var b = Vector3.Dot(offset, direction.normalized);
      var discriminant = b * b - c;
      if (b > 0 || discriminant < 0)
        return -1;
      var distance = -b - System.MathF.Sqrt(discriminant);
      return distance <= maxDistance ? distance : -1;
    }

    /// <summary>Integrates bodies (a body's world pose is its own, not its parent's), holds fixed joints, resolves contacts.</summary>
    internal static void Step(float dt)
    {
      var all = Object.FindObjectsOfType<Rigidbody>();
      var bodies = all.Where(b => !b.isKinematic).OrderBy(b => Depth(b.transform)).ToArray();
      var next = new Vector3[bodies.Length];
      for (var i = 0; i < bodies.Length; i++)
      {
        var body = bodies[i];
        if (body.useGravity)
          body.velocity += gravity * dt;
        body.velocity += body.force / body.mass * dt;
        body.velocity *= Mathf.Clamp01(1 - body.drag * dt);
        next[i] = body.position + body.velocity * dt;
      }
      foreach (var body in all)
        body.force = Vector3.zero;
      for (var i = 0; i < bodies.Length; i++)
        bodies[i].position = next[i];

      foreach (var joint in Object.FindObjectsOfType<Joint>())
        joint.Hold();

      var colliders = Object.FindObjectsOfType<Collider>();
      var attached = colliders.Select(c => c.attachedRigidbody).ToArray();
      var now = new HashSet<(Collider, Collider)>();
      for (var i = 0; i < colliders.Length; i++)
        for (var j = i + 1; j < colliders.Length; j++)
          Contact(colliders[i], attached[i], colliders[j], attached[j], now);
      touching = now;
    }

    static int Depth(Transform t) => t.parent == null ? 0 : 1 + Depth(t.parent);

    static void Contact(Collider a, Rigidbody bodyA, Collider b, Rigidbody bodyB, HashSet<(Collider, Collider)> now)
    {
      bool dynamicA = bodyA && !bodyA.isKinematic, dynamicB = bodyB && !bodyB.isKinematic;
      if (!a || !b || (!dynamicA && !dynamicB) || a.transform.root == b.transform.root || Jointed(bodyA, bodyB) || Jointed(bodyB, bodyA))
        return;
      var delta = a.worldCenter - b.worldCenter;
      var overlap = a.radius + b.radius - delta.magnitude;
      if (overlap < -0.01f)
        return;
      now.Add((a, b));
      if (overlap > 0)
      {
        var normal = delta.sqrMagnitude > 0 ? delta.normalized : Vector3.up;
        var share = dynamicA && dynamicB ? overlap / 2 : overlap;
        if (dynamicA)
          Push(bodyA, normal, share);
        if (dynamicB)
          Push(bodyB, -normal, share);
      }
      if (!touching.Contains((a, b)))
      {
        Collide(a, b, bodyB);
        Collide(b, a, bodyA);
      }
    }

    static bool Jointed(Rigidbody body, Rigidbody other) =>
      body && other && body.gameObject.components.OfType<Joint>().Any(j => j.connectedBody == other);

    static void Push(Rigidbody body, Vector3 normal, float distance)
    {
      body.position += normal * distance;
      var into = Vector3.Dot(body.velocity, normal);
      if (into < 0)
        body.velocity -= normal * into;
    }

    static void Collide(Collider self, Collider other, Rigidbody otherBody)
    {
      var collision = new Collision { collider = other, rigidbody = otherBody };
      foreach (var behaviour in self.gameObject.components.OfType<MonoBehaviour>().ToArray())
        if (self)
          Engine.Send(behaviour, "OnCollisionEnter", collision);
    }
  }
}
