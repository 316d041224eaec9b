/*
 * Holds an object by moving it to the player's emitter and fixing it to the player's body with a
 * joint, which Drop destroys; grabbing also unsticks and removes any contact sticker.
 */
using UnityEngine;

public class PlayerGrabbableBody : PlayerGrabbable
{
	public Rigidbody		Body;
	public StickOnContact	Sticker;
	
	private Joint			_joint;
	
	
	
	public override void Grab ()
	{
		if (_joint) return;
		
		// Match position.
		Vector3 position = Singleton<PlayerController>.Instance.Emitter.position;
		transform.position = position;
		
		_joint = gameObject.AddComponent<FixedJoint>();
		_joint.connectedBody = Singleton<PlayerController>.Instance.Body;

		if (Sticker != null)
		{
			Sticker.Unstick();
			Destroy(Sticker);
		}
	}
	
	public override void Drop ()
	{
		if (_joint) Destroy(_joint);
	}
}
