/*
 * Drives a singleton rigidbody character. Update reads buttons for jumping, grabbing, dropping,
 * throwing, chain control and pause. FixedUpdate runs the ground probe, look and movement forces,
 * the held-jump boost and the throw preview, and LateUpdate checks the heights that reload the
 * scene or end the game. Grabbing goes through the Grabbed setter, which keeps the held object,
 * its chain link and the chain's length subscription in step. Throws launch the held object, or a
 * new chain whose last link is grabbed first, along the Emitter's forward axis. A static spawn
 * name outlives the scene reload, so Spawn can place the player on the ground it last stood on.
 */
using System;
using System.Collections;

using UnityEngine;
using UnityEngine.SceneManagement;

using DG.Tweening;

public class PlayerController : Singleton<PlayerController> 
{
	/// <summary>
	/// Handler signature for the grab and throw events; the controller passes itself.
	/// </summary>
	public delegate void PlayerEvent(PlayerController player);
	
	/// <summary>
	/// Raised by Grab after Grabbed is set, so handlers see the new held object.
	/// </summary>
	public event PlayerEvent OnGrabbed;
	/// <summary>
	/// Raised at the end of Throw, after velocity, recoil and effect are applied; not raised when
	/// there was no projectile.
	/// </summary>
	public event PlayerEvent OnThrow;
	
	public Rigidbody 	Body;
	public Collider		Collider;
	public Transform	Azimuth;		// Rotation of character around Y axis (left / right). (Actual yaw axis.)
	public Transform	Elevation;		// Rotation of camera around X axis (up / down). (Actual pitch axis.)
	public Transform	Emitter;		// Where chains emit from.
	public Transform 	Boom;			// Distance from eye to camera, longer is to reduce fov.
	public Transform	Eye;
	public Camera		Camera;
	
	public SpriteRenderer Fade;
	public SpriteRenderer PauseMenu;
	
	/// <summary>
	/// Degrees per second per unit of look input; x drives yaw and y drives pitch, both scaled by
	/// the fixed time step in UpdateMovement.
	/// </summary>
	public Vector2			LookScale 					= Vector2.one * 60.0f;
	/// <summary>
	/// Pitch clamp in degrees, x the lower and y the upper bound.
	/// </summary>
	public Vector2 			LookElevationRange 			= new Vector2(0.0f, 60.0f);
	public Trajectory		Trajectory;
	public bool				LockCursor					= false;
	/// <summary>
	/// Maps pitch in degrees to boom length, from 5.5 at 0 degrees to 6.5 at 60, so 30 degrees
	/// gives 6.0.
	/// </summary>
	public AnimationCurve	LookDistanceForElevation	= AnimationCurve.Linear(0.0f, 5.5f, 60.0f, 6.5f);
	
	public float			MaxSpeed					= 2.0f;
	public float			SprintMultiplier			= 2.0f;
	/// <summary>
	/// Scales horizontal input before normalising, so sideways steering is weaker than forward.
	/// </summary>
	public float			StrafeScale					= 0.5f;
	public float 			MaxAerialSpeed 				= 50.0f;
	public float			InputForceScale				= 10.0f;
	public float			AirborneForceScale			= 1.0f;
	public float			IdleDrag					= 1.0f;
	public float			MovingDrag					= 0.0f;
	
	/// <summary>
	/// Radius of the zero-length sphere cast used for the ground check.
	/// </summary>
	public float			GroundedDistance			= 0.25f;
	public LayerMask		GroundedMask;
	
	public Animator			JetpackAnimator;
	public GameObject		JumpGroundedEffectPrefab;
	public GameObject		JumpAerialEffectPrefab;
	public float			JumpForce					= 1000.0f;
	public float			JumpJetForce				= 100.0f;
	public float			JumpJetDuration				= 2.0f;
	/// <summary>
	/// JumpDoubleMin and JumpDoubleMax bound the window, in seconds after the first jump, in which
	/// the airborne second jump is accepted.
	/// </summary>
	public float			JumpDoubleMin				= 0.1f;
	public float			JumpDoubleMax				= 0.75f;
	public float			JumpCooldown				= 0.5f;
	
	public float			RespawnHeight				= -50.0f;
	public float 			VictoryHeight				= 150.0f;
	
	public bool				CreateChainOnDemand			= true;
	public Chain 			ChainPrefab;
	public GameObject		ChainWindingEffectPrefab;
	public bool				CanWindInChain				= false;
	public bool				ChainWindInWhenDropped		= false;
	public float			ChainJumpMultiplier			= 2.0f;
	public float			ChainWindingUpForce			= 100.0f;	// Additional upward force player gets when standing on a winding chain.
	public float			ChainUnstuckRemoveDelay		= 1.0f;
	
	public float			GrabRadius					= 1.5f;
	public float			GrabDistance				= 3.0f;
	public LayerMask		GrabLayerMask;
	public GameObject		ThrowEffectPrefab;
    public float			ThrowMinSpeed				= 0.5f;		// Immediately when throwing
	public float			ThrowMaxSpeed				= 75.0f;	// After warmup time
	public float			ThrowWarmupTime				= 1.0f;
	public float			ThrowCooldownTime			= 0.25f;
	public float			ThrowTrajectoryDelay		= 0.2f;
	public float			ThrowRecoilReductionFactor	= 10.0f;	// Mass of projectile is multiplied by this value and then applied to player to reduce recoil (velocity doesn't seem to be passed, so manual recoil).
	
	
	
	private float				_jumpStartTime;
	private float				_jumpNextTime;
	/// <summary>
	/// Jumps since the last ground jump: a grounded jump resets it to 0 before counting, 1 allows
	/// one mid-air jump, and 2 blocks further ones.
	/// </summary>
	private float				_jumpCount;
	
	private float				_fireStartTime;
	/// <summary>
	/// Time from which the trajectory preview may show, ThrowTrajectoryDelay after warm-up began.
	/// </summary>
	private float				_fireTrajectoryTime;
	/// <summary>
	/// Earliest time another warm-up or throw is accepted.
	/// </summary>
	private float				_throwNextTime;
	
	private PlayerGrabbable		_grabbed;
	private ChainLinkGrabbable	_chainGrabbed;
	/// <summary>
	/// Captured at grab time; decides which link is re-grabbed when the chain length changes, and
	/// gates the chain removal input.
	/// </summary>
	private bool				_chainGrabbedLastLink;
	
	private bool				_respawning;
	private bool				_victory;
	private bool				_paused;
	/// <summary>
	/// Static, so its value survives the scene reload in RespawnRoutine; an empty name leaves the
	/// player at its scene position.
	/// </summary>
	private static string		_spawnLocation;
	
	/// <summary>
	/// One-slot buffer for the non-allocating ground cast; only the first hit is read.
	/// </summary>
	private RaycastHit[]		_groundHits 				= new RaycastHit[1];
	private Rigidbody			_groundedBody;
	/// <summary>
	/// Only ground with a rigidbody is recorded; static ground leaves it unchanged.
	/// </summary>
	private GameObject			_lastGround;
	
	
	
	
	/// <summary>
	/// Setting runs SetGrabbed, which also updates the chain link and its length-change
	/// subscription.
	/// </summary>
	public PlayerGrabbable	Grabbed { get { return _grabbed; } private set { SetGrabbed(value); } }
	public bool				Grounded { get; private set; }
	public Rigidbody		Ground { get { return _groundedBody; } }
	public Damageable		Damageable { get; private set; }
	public float			Health { get { return Damageable.Health; } }
	
	/// <summary>
	/// Horizontal velocity minus the ground body's velocity, so riding a moving rigidbody is not
	/// counted as movement; body (3,1,0) on ground moving at (2,0,0) gives (1,0,0).
	/// </summary>
	private Vector3			VelocityRelativeToGround
	{
		get
		{
			Vector3 velocity = Body.velocity;
			
			if (Grounded && _groundedBody != null)
			{
				velocity -= _groundedBody.velocity;
			}
			
			velocity.y = 0.0f; // Ignore vertical velocity when calculating relative drag.
			
			return velocity;
		}
	}
	
	public bool Throwing { get; private set; }
	
	
	/// <summary>
	/// Places the player from the saved spawn name and starts the fade-in, marks the player
	/// grounded so a jump before the first physics step counts as a ground jump, fills missing
	/// component references and optionally locks the cursor.
	/// </summary>
	private void Awake()
	{
		// Spawning.
		Spawn();
		
		// Grounded.
		Grounded = true;
		
		// Rigidbody.
		if (!Body)
		{
			Body = GetComponent<Rigidbody>();
		}
		
		// Damageable.
		if (!Damageable)
		{
			Damageable = GetComponent<Damageable>();
		}
		
		// Cursor.
		if (LockCursor)
		{
			Cursor.lockState = CursorLockMode.Locked;
			Cursor.visible = false;
		}
	}
	
	private void Update()
	{
		// While paused, input is read only by PauseRoutine.
		if (_paused) return;
		
		UpdateInput();
	}
	
	private void UpdateInput()
	{
		// Jump.
		if (Input.GetButtonDown("Jump")) Jump();
		
		// Chains.
		UpdateChainInput();
		
		// Grab or drop.
		if (Input.GetButtonDown("Interact"))
		{
			// Interact during a warm-up cancels the throw instead of grabbing or dropping.
			if (Throwing)
			{
				ThrowCancel();
			}
			else if (Grabbed == null)
			{
				GrabFromWorld();
			}
			else { Drop(); }
		}
		
		// Throw.
		else if (Input.GetButtonDown("Throw") || (Input.GetAxisRaw("Trigger") > 0.0f && !Throwing))
		{
			// A held trigger only starts the warm-up; holding it keeps the warm-up going.
			if (CanWarmupThrow)
			{
				ThrowWarmup();
			}
			else { Throw(); }
		}
		else if (Input.GetButtonUp("Throw") || (Mathf.Approximately(Input.GetAxisRaw("Trigger"), 0.0f) && !Input.GetButton("Throw")))
		{
			// An untouched trigger reads 0, so the release counts only while Throw is not held.
			if (Throwing) Throw();
		}
		
		// Pause.
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			Pause();
		}
	}
	
	/// <summary>
	/// False while already warming up, while holding a chain when winding is enabled, or when
	/// holding nothing and chains are not created on demand; in these cases a press calls Throw at
	/// once, which still returns early while holding a chain with winding enabled.
	/// </summary>
	private bool CanWarmupThrow
	{
		get
		{
			if (Throwing) return false;
			if (CanWindInChain && IsGrabbingChain) return false;
			if (Grabbed == null && !CreateChainOnDemand) return false;
			
			return true;
		}
	}
	
	
	
	private bool IsGrabbingChain { get { return _chainGrabbed != null; } }
	private bool IsGrabbingStuckChain { get { return IsGrabbingChain && _chainGrabbed.Chain.IsStuck; } }
	private bool IsChainStuck { get { return IsGrabbingChain && _chainGrabbed.Chain.IsStuck; } }
	private bool IsWindingChain { get { return IsGrabbingChain && _chainGrabbed.Chain.Winding; } }
	
	
	/// <summary>
	/// The ground probe runs first so movement force and drag use this step's Grounded and ground
	/// body.
	/// </summary>
	private void FixedUpdate()
	{
		if (_paused) return;
		
		UpdateGrounded();
		UpdateMovement();
		UpdateJumpJet();
		UpdateTrajectory();
	}
	
	/// <summary>
	/// Runs after Update and physics so the height checks see the frame's final position.
	/// </summary>
	private void LateUpdate()
	{
		if (_paused) return;
		
		UpdateRespawn();
		UpdateVictory();
	}
	
	private void UpdateGrounded()
	{
		// True when the sphere of radius GroundedDistance, cast with zero travel, reports any hit
		// on GroundedMask.
		Grounded = (Physics.SphereCastNonAlloc(transform.position, GroundedDistance, Vector3.down, _groundHits, 0.0f, GroundedMask) > 0);
		// The hit collider may sit on a child, so the rigidbody is searched up through the
		// parents; null for static ground.
		_groundedBody = (Grounded) ? GetRigidbodyInHierarchy(_groundHits[0].transform) : null;
		
		if (_groundedBody) _lastGround = _groundedBody.gameObject;
		
		if (JetpackAnimator != null && JetpackAnimator.enabled)
		{
			JetpackAnimator.SetBool("Flying", !Grounded);
		}
	}
	
	/// <summary>
	/// Returns the Rigidbody on t or on its nearest ancestor that has one, or null if none up to
	/// the root.
	/// </summary>
	private Rigidbody GetRigidbodyInHierarchy(Transform t)
	{
		Rigidbody rb = t.GetComponent<Rigidbody>();
		if (rb) return rb;
		
		if (t.parent)
		{
			return GetRigidbodyInHierarchy(t.parent);
		}
		
		return null;
	}
	
	private void UpdateMovement()
	{
		// A dead player gets no look, steering or drag updates.
		if (Health <= 0.0f) return;
		
		// Cap aerial velocity.
		if (!Grounded)
		{
			Vector3 velocity = Body.velocity;
			float speed = velocity.magnitude;
			// Only the magnitude is clamped, keeping direction; at 60 with a limit of 50 the
			// velocity is scaled by 50/60.
			if (speed > MaxAerialSpeed)
			{
				Body.velocity = velocity.normalized * MaxAerialSpeed;
			}
		}
		
		// Get axes.
		float inputStrafe = Input.GetAxisRaw("Horizontal") * StrafeScale;
		float inputForward = Input.GetAxisRaw("Vertical");
		bool inputSprint = Input.GetButton("Sprint");
		
		Vector3 directionInput = new Vector3(inputStrafe, 0.0f, inputForward);
		float magnitude = directionInput.magnitude;
		// Normalised only above 1, so diagonal input is no faster while partial input stays
		// partial; strafe 0.5 and forward 1 give about 1.118, scaled to length 1.
		if (magnitude > 1.0f)
		{
			directionInput /= magnitude;
		}
		
		// Rotaion.
		float inputYaw = Input.GetAxisRaw("Look X");
		// Axis 1 at a 0.02 s step with scale 60 turns 1.2 degrees per step.
		float deltaYaw = inputYaw * Time.fixedDeltaTime * LookScale.x;
		Azimuth.Rotate(0.0f, deltaYaw, 0.0f);
		
		float inputPitch = Input.GetAxisRaw("Look Y");
		float currentPitch = Elevation.localRotation.eulerAngles.x;
		// eulerAngles.x is in 0 to 360, so angles above 180 become negative before clamping; 350
		// becomes -10.
		if (currentPitch > 180.0f) currentPitch -= 360.0f;
		float pitch = currentPitch - inputPitch * Time.fixedDeltaTime * LookScale.y;
		pitch = Mathf.Clamp(pitch, LookElevationRange.x, LookElevationRange.y);
		Elevation.localRotation = Quaternion.Euler(pitch, 0.0f, 0.0f);
		// The emitter takes the camera pitch so throws leave along the view elevation.
		Emitter.localRotation = Quaternion.Euler(pitch, 0.0f, 0.0f);
		
		// Boom distance.
		Boom.localPosition = Vector3.back * LookDistanceForElevation.Evaluate(pitch);
		
		
		
		// Movement.
		Vector3 velocityRelativeToGround = VelocityRelativeToGround;
		float currentSpeed = velocityRelativeToGround.magnitude;
		float sprintMultiplier = inputSprint ? SprintMultiplier : 1.0f;
		float desiredSpeed = MaxSpeed * sprintMultiplier;
		
		// Current velocity as a fraction of desired speed, matching the unit length of full input;
		// moving at 2 with desired speed 4 gives length 0.5, so full forward input pushes with (1
		// - 0.5) times the scale.
		Vector3 currentVelocity = velocityRelativeToGround.normalized * (currentSpeed / desiredSpeed);
		Vector3 desiredVelocity = Azimuth.TransformDirection(directionInput);
		
		float forceScale = InputForceScale * sprintMultiplier;
		// Airborne control uses AirborneForceScale without the sprint factor.
		float scale = (Grounded ? forceScale : AirborneForceScale);
		Vector3 addedVelocity = (desiredVelocity - currentVelocity) * scale;
		// The force shrinks as speed nears the target; drag then switches to IdleDrag with no
		// input, which brakes the body.
		Body.AddForce(addedVelocity);
		Debug.DrawRay(transform.position, addedVelocity, Color.green);
		
		// Update drag.
		Body.drag = (Mathf.Approximately(desiredVelocity.magnitude, 0.0f)) ? IdleDrag : MovingDrag;
	}
	
	
	private void UpdateRespawn()
	{
		// Keeps the respawn coroutine from starting twice.
		if (_respawning) return;
		
		if (transform.position.y < RespawnHeight)
		{
			_respawning = true;
			StartCoroutine(RespawnRoutine());
		}
	}
	
	/// <summary>
	/// Fades screen and audio over two seconds, stores the name of the last ground or, failing
	/// that, the nearest island, then reloads the active scene.
	/// </summary>
	private IEnumerator RespawnRoutine()
	{
		// Begin fade out.
		float fadeOutDuration = 2.0f;
		Fade.DOFade(1.0f, fadeOutDuration);
		Singleton<AudioManager>.Instance.FadeOut(fadeOutDuration);
		// Scaled-time wait, so it stalls while paused.
		yield return new WaitForSeconds(fadeOutDuration);
		
		// On end, respawn to last known ground.
		GameObject spawn = _lastGround;
		if (!spawn)
		{
			// If not found, search for other island nearby.
			Island nearest = Singleton<IslandManager>.Instance.GetClosestTo(transform);
			if (nearest) spawn = nearest.gameObject;
		}
		
		// An empty name makes Spawn leave the player at its scene position.
		_spawnLocation = (spawn) ? spawn.name : string.Empty;
		Scene scene = SceneManager.GetActiveScene();
		SceneManager.LoadScene(scene.name);
	}
	
	private void UpdateVictory()
	{
		if (transform.position.y > VictoryHeight)
		{
			Victory();
		}
	}
	
	
	public void Pause()
	{
		// Ignored while paused; the coroutine repeats the check.
		if (_paused) return;
		
		StartCoroutine(PauseRoutine());
	}
	
	private IEnumerator PauseRoutine()
	{
		if (_paused) yield break;
		
		Debug.Log("Pausing!");
		
		// With timeScale 0, scaled tweens and waits stop, so the sequence below runs on
		// independent update and the waits use realtimeSinceStartup.
		Time.timeScale = 0.0f;
		_paused = true;
		
		float transitionDuration = 1.0f;
		
		// Show pause menu.
		Fade.DOKill();
		PauseMenu.DOKill();
		
		Sequence transition = DOTween.Sequence().SetUpdate(UpdateType.Normal, isIndependentUpdate: true);
		transition.Join(Fade.DOFade(0.8f, transitionDuration));
		transition.Join(PauseMenu.DOFade(1.0f, transitionDuration));
		
		Singleton<AudioManager>.Instance.FadeOut(transitionDuration);
		
		// Keys pressed during the 1.5 s transition are not checked, so they do not end the pause.
		float tEnd = Time.realtimeSinceStartup + (transitionDuration * 1.5f);
		while (Time.realtimeSinceStartup < tEnd) yield return 0;
		
		Debug.Log("Waiting!");
		
		// Wait for input to unpause.
		while (!Input.anyKeyDown) yield return 0;
		
		Debug.Log("Unpausing!");
		
		_paused = false;
		Time.timeScale = 1.0f;
		
		// Escape as the resuming key returns to the intro scene; any other key fades the overlay
		// out and brings audio back.
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			// Reset to start.
			SceneManager.LoadScene("IntroSequence");
		}
		else
		{
			// Fade out.
			PauseMenu.DOFade(0.0f, transitionDuration);
			Fade.DOFade(0.0f, transitionDuration);
			
			Singleton<AudioManager>.Instance.FadeIn(transitionDuration);
		}
	}
	
	public void Victory()
	{
		// Runs once; clearing _spawnLocation makes the next load start from the scene position.
		if (_victory) return;
		
		_victory = true;
		
		_spawnLocation = string.Empty;
		
		StartCoroutine(VictoryRoutine());
	}
	
	private IEnumerator VictoryRoutine()
	{
		// Begin fade out.
		float fadeOutDuration = 5.0f;
		// Independent update and a real-time wait keep the fade going even when time is paused.
		Fade.DOFade(1.0f, fadeOutDuration).SetUpdate(isIndependentUpdate: true);
		
		Singleton<AudioManager>.Instance.FadeOut(fadeOutDuration);
		
		float tEnd = Time.realtimeSinceStartup + fadeOutDuration;
		while (Time.realtimeSinceStartup < tEnd) yield return 0;
		
		SceneManager.LoadScene("IntroSequence");
	}
	
	
	/// <summary>
	/// Moves the body to the named object's transform with motion zeroed, then fades the screen in
	/// from opaque and starts the audio fade-in over three seconds.
	/// </summary>
	private void Spawn()
	{
		GameObject spawn = null;
		if (!string.IsNullOrEmpty(_spawnLocation))
		{
			spawn = GameObject.Find(_spawnLocation);
		}
		
		if (spawn)
		{
			Transform point = spawn.transform;
			Body.position = point.position;
			Body.rotation = point.rotation;

			Body.velocity = Vector3.zero;
			Body.angularVelocity = Vector3.zero;
		}

		int duration = 3;
		// From() tweens from alpha 1 to the sprite's current alpha, so the scene fades in.
		Fade.DOFade(1.0f, duration).From();
		AudioListener.volume = 0.0f;
		Singleton<AudioManager>.Instance.FadeIn(duration);
	}
	
	
	/// <summary>
	/// With defaults, a ground jump at t=2.0 allows an airborne press only between 2.1 and 2.75;
	/// that sets the count to 2, and later air presses return until the player is grounded.
	/// </summary>
	private void Jump()
	{
		if (Health <= 0.0f) return;
		
		if (Grounded)
		{
			_jumpCount = 0;
		}
		else if (_jumpCount != 1)
		{
			// Airborne with a count other than 1: either no ground jump was made or the second
			// jump is used.
			return;
		}
		
		// The cooldown applies only to ground jumps.
		if (_jumpCount == 0 && Time.time < _jumpNextTime) return;
		
		// Seconds since first jump.
		float dt = Time.time - _jumpStartTime;
		if (_jumpCount == 1)
		{
			// Range of allotted time after first jump.
			if ((dt < JumpDoubleMin) || (dt > JumpDoubleMax)) return;
		}
		
		// AddForce acts for one step, so scaling by 0.02 over the step keeps the velocity change
		// independent of step size; at a 0.01 s step the force doubles.
		float forceScale = 0.02f / Time.fixedDeltaTime;
		
		float force = JumpForce * forceScale;
		// Holding any grabbable, not only a chain, multiplies the jump.
		if (Grabbed)
		{
			force *= ChainJumpMultiplier;
		}
		Body.AddForce(Vector3.up * force);
		
		GameObject effect = (Grounded) ? JumpGroundedEffectPrefab : JumpAerialEffectPrefab;
		if (effect)
		{
			GameObject instance = Singleton<ObjectPool>.Instance.GetObject(effect, true, false);
			instance.transform.position = transform.position;
		}
		
		// Also starts the boost window in UpdateJumpJet and the second-jump window.
		_jumpStartTime = Time.time;
		++_jumpCount;
		
		_jumpNextTime = Time.time + JumpCooldown;
	}
	
	private void UpdateJumpJet()
	{
		if (Health <= 0.0f) return;
		
		// Holding Jump adds force for JumpJetDuration seconds after the latest jump.
		float jetEndSeconds = _jumpStartTime + JumpJetDuration;
		if (Time.time > jetEndSeconds) return;
		
		float jetForce = JumpJetForce;
		if (Grabbed)
		{
			jetForce *= ChainJumpMultiplier;
		}
		
		if (Input.GetButton("Jump"))
		{
			// At a 0.02 s step a jet force of 100 adds 2 per step.
			Body.AddForce(Vector3.up * jetForce * Time.fixedDeltaTime);
		}
	}
	
	
	/// <summary>
	/// Moves the LengthChanged subscription from the old chain to the new one, so only the held
	/// chain notifies; assigning the current value does nothing.
	/// </summary>
	private void SetGrabbed(PlayerGrabbable value)
	{
		if (_grabbed == value) return;
		
		if (_chainGrabbed)
		{
			_chainGrabbed.Chain.LengthChanged -= OnChainLengthChanged;
		}
		
		_grabbed = value;
		_chainGrabbed = (value) ? value.GetComponent<ChainLinkGrabbable>() : null;
		_chainGrabbedLastLink = (_chainGrabbed) ? _chainGrabbed.IsLastLink : false;
		
		if (_chainGrabbed)
		{
			_chainGrabbed.Chain.LengthChanged += OnChainLengthChanged;
		}
	}
	
	private bool GrabFromWorld()
	{
		// Find nearby first.
		Collider hit = null;
		// Overlaps near the eye win over things ahead; the first array entry is taken.
		Collider[] colliders = Physics.OverlapSphere(Eye.position, GrabRadius, GrabLayerMask);
		if (colliders != null && colliders.Length > 0)
		{
			hit = colliders[0];
		}
		
		// Then ahead.
		if (hit == null)
		{
			RaycastHit raycastHit;
			// Then a sphere of the same radius swept up to GrabDistance along the eye's forward.
			bool found = Physics.SphereCast(Eye.position, GrabRadius, Eye.forward, out raycastHit, GrabDistance, GrabLayerMask);
			if (found) hit = raycastHit.collider;
		}
		
		if (!hit) return false;
		
		Transform t = hit.transform;
		PlayerGrabbable g = null;
		// Checks the hit transform, then each parent, until a PlayerGrabbable is found.
		for (; t != null && g == null; g = t.GetComponent<PlayerGrabbable>(), t = t.parent){}
		
		if (g) Grab(g);
		
		// False also when something was hit but nothing in its parent chain is grabbable.
		return (g != null);
	}
	
	/// <summary>
	/// Sets the warm-up start that Throw and UpdateTrajectory turn into speed, and when the preview
	/// appears; ignored during the cooldown.
	/// </summary>
	private void ThrowWarmup()
	{
		if (Time.time < _throwNextTime) return;
		
		_fireStartTime = Time.time;
		Throwing = true;
		
		_fireTrajectoryTime = Time.time + ThrowTrajectoryDelay;
	}
	
	/// <summary>
	/// Only clears the flag; the times stay until the next warm-up.
	/// </summary>
	private void ThrowCancel()
	{
		Throwing = false;
	}
	
	private void Throw()
	{
		if (Time.time < _throwNextTime) return;
		
		if (CanWindInChain && IsGrabbingChain) return;
		
		// Calculate current speed.
		float t = Time.time - _fireStartTime;
		// Linear ramp over ThrowWarmupTime; after 0.5 s with defaults, 0.5 + (75 - 0.5) * 0.5 =
		// 37.75.
		float alpha = Mathf.Clamp01(t / ThrowWarmupTime);
		float speed = Mathf.Lerp(ThrowMinSpeed, ThrowMaxSpeed, alpha);
		// A tap released before ThrowTrajectoryDelay fires at full speed instead of near the
		// minimum.
		if (t < ThrowTrajectoryDelay)
		{
			// No warmup, fire at full strength.
			speed = ThrowMaxSpeed;
		}
		
		_throwNextTime = Time.time + ThrowCooldownTime;
		
		Throwing = false;
		
		// Sequence:
		// Grab last link from hand, projectile = last link.
		// Otherwise create chain.
		
		Rigidbody projectile = null;
		if (Grabbed)
		{
			// The body is read before Drop clears Grabbed.
			projectile = Grabbed.GetComponent<Rigidbody>();
			Drop();
		}
		else if (!Grabbed && CreateChainOnDemand)
		{
			// CreateChain grabs the chain's last link, so the player keeps hold of it while the
			// root body is launched.
			Chain chain = CreateChain();
			projectile = chain.GetComponent<Rigidbody>(); // Use root body for chain, the ChainLink component handles the link body.
		}
		
		if (!projectile) return;
		
		// The Emitter carries the camera pitch set in UpdateMovement.
		Vector3 velocity = Emitter.TransformDirection(Vector3.forward * speed);
		projectile.velocity = velocity;

		// Recoil.
		Body.AddForce(velocity * projectile.mass * ThrowRecoilReductionFactor);

		// Effect.
		if (ThrowEffectPrefab)
		{
			GameObject instance = Singleton<ObjectPool>.Instance.GetObject(ThrowEffectPrefab, true, false);
			instance.transform.position = Emitter.position;
			instance.transform.rotation = Emitter.rotation;
		}
		
		if (OnThrow != null) OnThrow(this);
	}

	/// <summary>
	/// Spawns a chain at the emitter, builds its initial links and grabs the last link, so the
	/// player holds the near end.
	/// </summary>
	private Chain CreateChain()
	{
		Chain instance = Instantiate(ChainPrefab);
		instance.transform.position = Emitter.position;
		instance.transform.rotation = Emitter.rotation;
		
		instance.SetLength(instance.InitialLinks);
		
		Grab(instance.LastLink.gameObject);

		return instance;
	}
	
	private void Grab(GameObject go)
	{
		// Grabs the first PlayerGrabbable on the object or its children.
		Grab(go.GetComponentInChildren<PlayerGrabbable>());
	}
	
	private void Grab(PlayerGrabbable grabbable)
	{
		// The grabbable reacts first, then Grabbed is set and OnGrabbed raised.
		grabbable.Grab();

		Grabbed = grabbable;

		if (OnGrabbed != null) OnGrabbed(this);
	}
	
	private void Drop()
	{
		if (!Grabbed) return;
		
		// Optionally winds the dropped chain toward 5 links over 5 seconds without removing it.
		if (IsGrabbingChain && ChainWindInWhenDropped)
		{
			Chain chain = _chainGrabbed.Chain;
			chain.Wind(targetLength: 5, autoRemove: false, duration: 5.0f);
		}
		
		Grabbed.Drop();
		
		Grabbed = null;
		
		// Dropping also ends any throw warm-up.
		ThrowCancel();
	}
	
	
	
	private void UpdateChainInput()
	{
		if (!IsGrabbingChain) return;
		
		Chain chain = _chainGrabbed.Chain;
		
		if (CanWindInChain)
		{
			UpdateChainWindingInput();
		}
		
		// Positive Winch tightens, negative loosens, zero leaves the chain as is.
		float inputChain = Input.GetAxisRaw("Winch");

		// Tighten or loosen the chain.
		if (inputChain > 0.0f) chain.Tighten();
		else if (inputChain < 0.0f) chain.Loosen();
		
		// Tightening or winding lifts the player, and the chain is destroyed once the player is
		// within WindingAutoRemoveDistance of the far end.
		if (IsWindingChain || inputChain > 0.0f)
		{
			Body.AddForce(Vector3.up * ChainWindingUpForce * Time.fixedDeltaTime);
			
			// Remove if winding and close to other end point.
			ChainLink end = chain.OtherEnd(_chainGrabbed);
			float distance = Vector3.Distance(transform.position, end.transform.position);
			if (distance < chain.WindingAutoRemoveDistance)
			{
				Destroy(chain.gameObject);
			}
		}
	}
	
	/// <summary>
	/// Acts only while the held link is the last link. Throw removes a winding chain, starts
	/// winding a stuck one, or removes a loose one once ChainUnstuckRemoveDelay has passed since
	/// the warm-up start; Interact does the same but never starts winding.
	/// </summary>
	private void UpdateChainWindingInput()
	{
		Chain chain = _chainGrabbed.Chain;
		
		if (Input.GetButtonDown("Throw") && _chainGrabbedLastLink)
		{
			if (chain.Winding)
			{
				chain.Remove();
			}
			else
			{
				if (!chain.IsStuck)
				{
					if (Time.time > (_fireStartTime + ChainUnstuckRemoveDelay))
					{
						chain.Remove();
					}
				}
				else { StartWindingChain(); }
			}
		}
		else if (Input.GetButtonDown("Interact") && _chainGrabbedLastLink)
		{
			if (chain.Winding)
			{
				chain.Remove();
			}
			else
			{
				if (!chain.IsStuck && Time.time > _fireStartTime + ChainUnstuckRemoveDelay)
				{
					chain.Remove();
				}
			}
		}
	}
	
	private void StartWindingChain()
	{
		Chain chain = _chainGrabbed.Chain;
		chain.Wind(targetLength: 1, autoRemove: true, duration: 0.0f);
		StartCoroutine(WindingRoutine(chain));
	}
	
	/// <summary>
	/// Keeps a pooled winding effect on the player until the chain stops winding or is destroyed,
	/// then returns it.
	/// </summary>
	private IEnumerator WindingRoutine(Chain chain)
	{
		GameObject effect = null;
		if (ChainWindingEffectPrefab)
		{
			effect = Singleton<ObjectPool>.Instance.GetObjectAt(ChainWindingEffectPrefab, transform, true);
		}
		
		while (chain && chain.Winding) yield return 0;
		
		if (effect) Singleton<ObjectPool>.Instance.ReturnObject(effect);
	}
	
	/// <summary>
	/// After the held chain changes length, sticks the end chosen by the last-link flag to the
	/// player and grabs it again; events from other chains are ignored.
	/// </summary>
	private void OnChainLengthChanged(Chain chain, int oldLength, int newLength)
	{
		if (!_chainGrabbed || _chainGrabbed.Chain != chain) return;
		
		ChainLink link = (_chainGrabbedLastLink) ? chain.LastLink : chain;
		link.StickToPlayer();
		Grabbed = link.GetComponent<ChainLinkGrabbable>();
	}
	
	/// <summary>
	/// Shown after ThrowTrajectoryDelay of warm-up, with the speed Throw would use at this moment.
	/// </summary>
	private void UpdateTrajectory()
	{
		bool active = (Throwing && Time.time >= _fireTrajectoryTime);
		Trajectory.SetActive(active);
		if (!active) return;
		
		float t = Time.time - _fireStartTime;
		float alpha = Mathf.Clamp01(t / ThrowWarmupTime);
		float speed = Mathf.Lerp(ThrowMinSpeed, ThrowMaxSpeed, alpha);
		Trajectory.Speed = speed;
	}
}
