using UnityEngine;

/// <summary>
/// Sticks its object with a FixedJoint to whatever its collider touches, while enabled and not
/// already stuck.
/// </summary>
public class StickOnContact : MonoBehaviour
{
	public delegate void StickHandler(StickOnContact sticker);
	
	public event StickHandler Stuck;
	public event StickHandler Unstuck;
	
	public Transform	LookAt;
	public GameObject	StuckEffectSpawner;
	
	private FixedJoint	_joint;
	
	public bool			IsStuck { get { return _joint != null; } }
	public Rigidbody	ConnectedRigidbody { get; private set; }
	public Collider		ConnectedCollider { get; private set; }
	
	
	private void OnCollisionEnter(Collision collision)
	{
		if (!enabled || IsStuck) return;
		
		Stick(collision.rigidbody, collision.collider);
	}
	
	/// <summary>
	/// A null body holds the object where it is in the world.
	/// </summary>
	public void Stick(Rigidbody body, Collider collider)
	{
		Unstick();
		
		_joint = gameObject.AddComponent<FixedJoint>();
		_joint.connectedBody = body;
		ConnectedRigidbody = body;
		ConnectedCollider = collider;
		
		if (Stuck != null) Stuck(this);
	}
	
	public void Unstick()
	{
		if (!IsStuck) return;
		
		Destroy(_joint);
		_joint = null;
		ConnectedRigidbody = null;
		ConnectedCollider = null;
		
		if (Unstuck != null) Unstuck(this);
	}
}
