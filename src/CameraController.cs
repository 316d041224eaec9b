using UnityEngine;

/// <summary>
/// Place this script on the camera to have it follow the player.
/// Moves and aims the camera while taking into account the player's velocity.
/// </summary>
public class CameraController : Singleton<CameraController>
{
  public Transform Target;

  public Transform Eye;
  public Camera Camera;
  
  public float Leading;

  public float SmoothTime = 0.2f;
  public Vector3 Offset = new Vector3(0, 0, -10);
  
  Vector3 _velocity = Vector3.zero;

  void Start()
  {
    Target = PlayerController.Instance.transform;
    
  }

  /// <summary>
  /// Runs in FixedUpdate to stay in step with the target's rigidbody motion.
  /// </summary>
  void FixedUpdate()
  {
    if(Target == null)
      return;
    
    var targetRigidbody = Target.GetComponent<Rigidbody>();
    var targetVelocity = targetRigidbody != null ? targetRigidbody.velocity : Vector3.zero;

    // Aims ahead of a moving target; a velocity of (4,0,0) with Leading 0.5 aims 2 units ahead.
    var leadingVelocity = targetVelocity * Leading;
    var targetPosition = Target.position + leadingVelocity;

    // Zeroing y keeps the camera height fixed at Offset.y, ignoring the target's vertical motion.
    targetPosition.y = 0;
    
    var desiredPosition = targetPosition + Offset;

    transform.position = Vector3.SmoothDamp(transform.position, desiredPosition, ref _velocity, SmoothTime);
    transform.LookAt(targetPosition);
  }
}
