// The scene a Unity scene file would hold, built in code: islands, the player rig, a box, the chain
// and effect prefabs, the pool and the follow camera. Clips are blank placeholders.
using Kino;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class IslandScene
{
	public const string Name = "Islands";
	public const int GroundLayer = 8, PlayerLayer = 9, GrabLayer = 10;

	/// <summary>Registers the scene with the SceneManager and loads it.</summary>
	public static void Load()
	{
		SceneManager.Register(Name, Build);
		SceneManager.LoadScene(Name);
	}

	static void Build()
	{
		// Roots are made inactive, filled in, then woken in order, as a scene load does; the prefabs
		// sleep under an inactive holder.
		var prefabs = Make("Prefabs", null, Vector3.zero);
		var jump = Effect(prefabs, "JumpEffect");
		var throwEffect = Effect(prefabs, "ThrowEffect");
		var step = Effect(prefabs, "StepEffect");
		var winding = Effect(prefabs, "WindingEffect");
		var chain = ChainPrefab(prefabs);

		// Static ground without a body, behind the start.
		var ledge = Make("Ledge", null, new Vector3(0, 0, -20));
		Sphere(ledge, 50, GroundLayer).center = Vector3.down * 50;

		var mainland = Island("Mainland", new Vector3(0, 0, 0), 100);
		var rock = Island("Rock", new Vector3(0, 3, 18), 8);
		var skyland = Island("Skyland", new Vector3(0, 16, -40), 6);

		var box = Make("Box", null, new Vector3(1, 0.25f, 2.5f));
		Body(box, 1);
		Sphere(box, 0.25f, GrabLayer);
		var grabbable = box.AddComponent<PlayerGrabbableBody>();
		grabbable.Body = box.GetComponent<Rigidbody>();
		grabbable.Sticker = box.AddComponent<StickOnContact>();

		var pool = Make("ObjectPool", null, Vector3.zero);
		pool.AddComponent<ObjectPool>().Stock = new[] { jump, throwEffect, step, step, winding };

		var camera = Make("Main Camera", null, new Vector3(0, 3, -10));
		var follow = camera.AddComponent<CameraController>();
		follow.Leading = 0.5f;
		follow.Offset = new Vector3(0, 3, -10);
		follow.Camera = camera.AddComponent<Camera>();
		camera.AddComponent<Obscurance>();

		var player = Player(follow.Camera, chain, jump, throwEffect, step, winding);

		foreach (var root in new[] { ledge, mainland, rock, skyland, box, pool, camera, player })
			root.SetActive(true);
	}

	static GameObject Player(Camera camera, Chain chain, GameObject jump, GameObject throwEffect, GameObject step, GameObject winding)
	{
		var player = Make("Player", null, Vector3.zero);
		player.layer = PlayerLayer;
		var body = Body(player, 2);
		var collider = Sphere(player, 0.5f, PlayerLayer);
		collider.center = new Vector3(0, 0.5f, 0);
		player.AddComponent<Damageable>().Health = 100;

		var azimuth = Make("Azimuth", player.transform, Vector3.zero);
		var elevation = Make("Elevation", azimuth.transform, new Vector3(0, 1.5f, 0));
		var boom = Make("Boom", elevation.transform, Vector3.back * 5.5f);
		var eye = Make("Eye", boom.transform, Vector3.zero);
		var emitter = Make("Emitter", azimuth.transform, new Vector3(0, 1.2f, 0.8f));
		var trajectory = Make("Trajectory", emitter.transform, Vector3.zero);
		trajectory.AddComponent<LineRenderer>();

		var controller = player.AddComponent<PlayerController>();
		controller.Body = body;
		controller.Collider = collider;
		controller.Azimuth = azimuth.transform;
		controller.Elevation = elevation.transform;
		controller.Boom = boom.transform;
		controller.Eye = eye.transform;
		controller.Emitter = emitter.transform;
		controller.Camera = camera;
		controller.Trajectory = trajectory.AddComponent<Trajectory>();
		controller.Fade = Sprite(eye, "Fade");
		controller.PauseMenu = Sprite(eye, "PauseMenu");
		controller.GroundedMask = 1 << GroundLayer;
		controller.GrabLayerMask = 1 << GrabLayer;
		controller.GrabDistance = 8;
		controller.RespawnHeight = -20;
		controller.VictoryHeight = 12;
		controller.ChainPrefab = chain;
		controller.CanWindInChain = true;
		controller.ChainWindInWhenDropped = true;
		controller.JumpGroundedEffectPrefab = jump;
		controller.JumpAerialEffectPrefab = jump;
		controller.ThrowEffectPrefab = throwEffect;
		controller.ChainWindingEffectPrefab = winding;
		player.AddComponent<PlayerStepSounds>().StepEffectPrefab = step;
		return player;
	}

	static Chain ChainPrefab(GameObject prefabs)
	{
		var link = Link(prefabs, "ChainLink", false);
		var lastLink = Link(prefabs, "ChainLastLink", true);

		var root = Make("Chain", prefabs.transform, Vector3.zero);
		Body(root, 0.1f);
		Sphere(root, 0.15f, 0);
		var chain = root.AddComponent<Chain>();
		chain.Sticker = Sticker(root);
		chain.Next = Make("Next", root.transform, Vector3.zero).transform;
		chain.LinkPrefab = link;
		chain.LastLinkPrefab = lastLink;
		chain.AutoCleanup = true;
		return chain;
	}

	static ChainLink Link(GameObject prefabs, string name, bool last)
	{
		var go = Make(name, prefabs.transform, Vector3.zero);
		Body(go, 0.1f);
		Sphere(go, 0.1f, GrabLayer);
		var link = go.AddComponent<ChainLink>();
		link.Next = Make("Next", go.transform, Vector3.back * 0.2f).transform;
		link.Joint = go.AddComponent<CharacterJoint>();
		var grabbable = go.AddComponent<ChainLinkGrabbable>();
		grabbable.Link = link;
		if (last)
			link.Sticker = grabbable.StickOnContact = Sticker(go);
		return link;
	}

	static StickOnContact Sticker(GameObject go)
	{
		var sticker = go.AddComponent<StickOnContact>();
		sticker.StuckEffectSpawner = Make("StuckEffect", go.transform, Vector3.zero);
		sticker.StuckEffectSpawner.SetActive(false);
		return sticker;
	}

	static GameObject Effect(GameObject prefabs, string name)
	{
		var effect = Make(name, prefabs.transform, Vector3.zero);
		effect.AddComponent<AudioSource>();
		effect.AddComponent<RandomClip>().Clips = new[] { new AudioClip { name = name + "-1" }, new AudioClip { name = name + "-2" } };
		return effect;
	}

	static GameObject Island(string name, Vector3 top, float radius)
	{
		// The transform stands at the island's top, where a player spawns.
		var island = Make(name, null, top);
		island.AddComponent<Island>();
		Body(island, 1000).isKinematic = true;
		Sphere(island, radius, GroundLayer).center = Vector3.down * radius;
		return island;
	}

	/// <summary>A root is made inactive; a child stays active under it.</summary>
	static GameObject Make(string name, Transform parent, Vector3 localPosition)
	{
		var go = new GameObject(name);
		if (parent == null)
			go.SetActive(false);
		go.transform.SetParent(parent, false);
		go.transform.localPosition = localPosition;
		return go;
	}

	static Rigidbody Body(GameObject go, float mass)
	{
		var body = go.AddComponent<Rigidbody>();
		body.mass = mass;
		return body;
	}

	static Collider Sphere(GameObject go, float radius, int layer)
	{
		go.layer = layer;
		var collider = go.AddComponent<Collider>();
		collider.radius = radius;
		return collider;
	}

	static SpriteRenderer Sprite(GameObject parent, string name)
	{
		var sprite = Make(name, parent.transform, Vector3.zero).AddComponent<SpriteRenderer>();
		sprite.color = new Color(0, 0, 0, 0);
		return sprite;
	}
}
