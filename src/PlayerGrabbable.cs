/*
 * Base for objects the player can hold; Grab and Drop do nothing.
 */
using UnityEngine;

public class PlayerGrabbable : MonoBehaviour
{
	public PlayerController Player { get { return Singleton<PlayerController>.Instance; } }
	
	public virtual void Grab () {}
	public virtual void Drop () {}
}
