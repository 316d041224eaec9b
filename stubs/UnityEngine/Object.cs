// Stand-in for Unity's object model: objects, game objects, components, behaviours and transforms.
// Not Unity: plain C# that keeps the state the project's scripts read and write; Engine runs them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
  public enum HideFlags { None = 0, DontSave = 52 }

  public class Object
  {
    internal bool destroyed;

    public virtual string name { get; set; }
    public HideFlags hideFlags { get; set; }

    /// <summary>A destroyed object equals null.</summary>
    public static bool operator ==(Object a, Object b)
    {
      bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
      return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => o != null;
    /// <summary>
    /// Returns just the name; Unity's Object.ToString adds the type in parentheses after it.
    /// </summary>
    public override string ToString() => name;

    /// <summary>Clones the object's hierarchy with its components and their serialized fields.</summary>
    public static T Instantiate<T>(T original) where T : Object => (T) Engine.Clone(original);
    /// <summary>Takes effect at the end of the frame.</summary>
    public static void Destroy(Object obj) { if (obj) Engine.pending.Add(obj); }
    public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    public static T[] FindObjectsOfType<T>() where T : Object =>
      Engine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
  }

  public sealed class GameObject : Object
  {
    internal readonly List<Component> components = new List<Component>();

    public Transform transform { get; }
    public int layer { get; set; }
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// The default name is "GameObject"; Unity names a GameObject made without a name "New Game
    /// Object".
    /// </summary>
    public GameObject(string name = "GameObject")
    {
      this.name = name;
      transform = (Transform) Attach(typeof(Transform));
      Engine.objects.Add(this);
    }

    public T AddComponent<T>() where T : Component => (T) AddComponent(typeof(T));

    /// <summary>On an active object the behaviour gets Awake and OnEnable at once.</summary>
    public Component AddComponent(Type type)
    {
      var component = Attach(type);
      if (activeInHierarchy && component is MonoBehaviour behaviour)
        Engine.Wake(behaviour);
      return component;
    }

    internal Component Attach(Type type)
    {
      var component = (Component) Activator.CreateInstance(type, true);
      component.gameObject = this;
      components.Add(component);
      return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    /// <summary>
    /// Searches this object and then every child depth first, whether active or not. Unity's
    /// GetComponentInChildren skips inactive GameObjects unless includeInactive is passed, and this
    /// stub has no such parameter.
    /// </summary>
    public T GetComponentInChildren<T>()
    {
      var found = GetComponent<T>();
      foreach (var child in transform.children)
        if (found == null)
          found = child.gameObject.GetComponentInChildren<T>();
      return found;
    }

    /// <summary>Activating wakes the behaviours below (Awake once, then OnEnable); deactivating disables them.</summary>
    public void SetActive(bool value)
    {
      if (activeSelf == value)
        return;
      var was = activeInHierarchy;
      activeSelf = value;
      if (activeInHierarchy != was)
        Engine.Activate(this, !was);
    }

    public static GameObject Find(string name) => Engine.objects.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
  }

  public class Component : Object
  {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
  }

  public class Behaviour : Component
  {
    [SerializeField] bool _enabled = true;

    public bool enabled
    {
      get => _enabled;
      set
      {
        if (_enabled == value)
          return;
        _enabled = value;
        if (this is MonoBehaviour behaviour && behaviour.awoken && gameObject.activeInHierarchy)
          Engine.Send(behaviour, value ? "OnEnable" : "OnDisable");
      }
    }
  }

  /// <summary>Its messages (Awake, Start, Update...) are found by name, private ones included.</summary>
  public class MonoBehaviour : Behaviour
  {
    internal bool awoken, started;

    /// <summary>Runs to the first yield at once; null or 0 waits a frame, WaitForSeconds scaled time.</summary>
    public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

    public void StopAllCoroutines()
    {
      foreach (var coroutine in Engine.coroutines)
        if (ReferenceEquals(coroutine.owner, this))
          coroutine.done = true;
    }
  }

  public class YieldInstruction { }

  public sealed class Coroutine : YieldInstruction
  {
    internal MonoBehaviour owner;
    internal IEnumerator routine;
    internal float resumeAt;
    internal int frame;
    internal bool done;
  }

  public sealed class WaitForSeconds : YieldInstruction
  {
    internal readonly float seconds;
    public WaitForSeconds(float seconds) { this.seconds = seconds; }
  }

  /// <summary>Position and rotation, local to the parent; no scale.</summary>
  public class Transform : Component
  {
    [SerializeField] Vector3 _localPosition;
    [SerializeField] Quaternion _localRotation = Quaternion.identity;
    Transform _parent;
    internal readonly List<Transform> children = new List<Transform>();

    public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
    public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
    public Transform root => _parent == null ? this : _parent.root;

    /// <summary>Setting it keeps the world pose, as SetParent does by default.</summary>
    public Transform parent { get => _parent; set => SetParent(value); }

    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
      var pos = position;
      var rot = rotation;
      _parent?.children.Remove(this);
      _parent = parent;
      _parent?.children.Add(this);
      if (worldPositionStays)
      {
        position = pos;
        rotation = rot;
      }
    }

    public Vector3 position
    {
      get => _parent == null ? _localPosition : _parent.position + _parent.rotation * _localPosition;
      set => _localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
    }

    public Quaternion rotation
    {
      get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
      set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    public void Rotate(float xAngle, float yAngle, float zAngle) => _localRotation = _localRotation * Quaternion.Euler(xAngle, yAngle, zAngle);

    public void LookAt(Vector3 worldPosition)
    {
      var direction = worldPosition - position;
      if (direction.sqrMagnitude > 0)
        rotation = Quaternion.LookRotation(direction, Vector3.up);
    }
  }
}
