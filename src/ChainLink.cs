using UnityEngine;

/// <summary>
/// A link in a chain. 
/// Attaches to another object as it is spawned.
/// Attaches the player to the chain via a joint if it is stuck to an object and the player grabs it.
/// </summary>
public class ChainLink : MonoBehaviour
{
  public Chain Chain;
  
  public Joint Joint;

  public Transform Next;
  
  public StickOnContact Sticker;

  Joint _playerJoint;

  public bool IsStuck { get { return Sticker.IsStuck; } }
  
  public bool IsStuckToPlayer{ get { return _playerJoint != null; } }

  public bool IsTethered { get { return IsStuck || IsStuckToPlayer; } }

  /// <summary>
  /// A stuck sticker takes precedence over the player joint.
  /// </summary>
  public Rigidbody TetheredTo { get
  {
    if(IsStuck)
      return Sticker.ConnectedRigidbody;

    if(IsStuckToPlayer)
      return _playerJoint.connectedBody;

    return null;
  } }
  
  /// <summary>
  /// Snaps onto the other transform's pose and joints to the nearest rigidbody at or above it.
  /// Returns false if the joint already has a connected body.
  /// </summary>
  public bool AttachTo(Transform other)
  {
    // If we're already attached there's no reason to attach to anything else.
    if(Joint.connectedBody)
      return false;

    // If we're not attached attach based on the other transform and its closest rigidbody.
    transform.parent = other;
    transform.position = other.position;
    transform.rotation = other.rotation;
    Joint.connectedBody = GetRigidbodyInHierarchy(other);

    // Return true because we've succeesfully attached to something.
    return true;
  }

  /// <summary>
  /// Checks t itself first, then walks up through its parents.
  /// </summary>
  Rigidbody GetRigidbodyInHierarchy(Transform t)
  {
    var rb = t.GetComponent<Rigidbody>();
    return rb ? rb : GetRigidbodyInHierarchy(t.parent);
  }

  public void StickToPlayer()
  {
    if(_playerJoint)
      return;

    var controller = PlayerController.Instance;

    var emitterTransform = controller.Emitter;
    transform.position = emitterTransform.position;
    
    // The link is held at the emitter by a fixed joint to the player's body.
    _playerJoint = gameObject.AddComponent<FixedJoint>();
    _playerJoint.connectedBody = PlayerController.Instance.Body;
    
    if(Sticker)
    {
      // The sticker is disabled while held so it cannot stick to anything else; UnstickFromPlayer
      // re-enables it.
      Sticker.Unstick();
      Sticker.enabled = false;
      
      if(Sticker.LookAt)
        Sticker.LookAt.LookAt(Sticker.LookAt.position + emitterTransform.forward + Vector3.up * 0.25f);
    }
  }

  public void UnstickFromPlayer()
  {
    if(Sticker)
      Sticker.enabled = true;
    
    if(_playerJoint)
      Destroy(_playerJoint);
  }
}
