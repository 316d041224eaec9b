using UnityEngine;

public class PlayerStepSounds : MonoBehaviour
{
	public GameObject	StepEffectPrefab;
	public float		Distance = 2.0f;
	
	private GameObject	_step;
	
	private bool		_wasGrounded = true;
	
	private void Start()
	{
		
	}
	
	private void Update()
	{
		PlayerController player = Singleton<PlayerController>.Instance;
		
		// True only in the first grounded frame after being airborne, which triggers a landing
		// effect.
		bool playOnGround = !_wasGrounded && player.Grounded;
		if (!player.Grounded)
		{
			_wasGrounded = false;
			return;
		}
		
		float strafe = Input.GetAxisRaw("Horizontal");
		float forward = Input.GetAxisRaw("Vertical");
		
		Vector3 velocity = new Vector3(strafe, 0.0f, forward);
		// Uses raw input rather than actual velocity, so pushing against a wall still produces
		// steps.
		if (Mathf.Approximately(velocity.magnitude, 0.0f) && !playOnGround) return;
		
		Vector3 playerPosition = player.transform.position;
		// With no previous step, distance is measured from the world origin.
		Vector3 lastStepPosition = (_step) ? _step.transform.position : Vector3.zero;
		
		if (Vector3.Distance(playerPosition, lastStepPosition) > Distance || playOnGround)
		{
			_step = Singleton<ObjectPool>.Instance.GetObject(StepEffectPrefab, true, false);
			// Parenting to the ground body keeps the effect on moving islands; static ground has
			// no body, so the effect is left without a parent there.
			_step.transform.parent = (player.Ground) ? player.Ground.transform : null;
			_step.transform.position = transform.position;
		}
		
		_wasGrounded = player.Grounded;
	}
}
