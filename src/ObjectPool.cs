using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hands out instances of prefabs, reusing one that was returned (inactive) before instantiating a
/// new one. At Awake it makes a stock of each prefab in Stock; RandomClip stays silent meanwhile.
/// </summary>
public class ObjectPool : Singleton<ObjectPool>
{
	public GameObject[]		Stock						= new GameObject[0];
	
	private Dictionary<GameObject, List<GameObject>> _instances = new Dictionary<GameObject, List<GameObject>>();
	
	public bool Preinstantiating { get; private set; }
	
	
	private void Awake()
	{
		Preinstantiating = true;
		
		foreach (GameObject prefab in Stock)
		{
			Make(prefab).SetActive(false);
		}
		
		Preinstantiating = false;
	}
	
	/// <summary>
	/// With onlyPooled, returns null rather than instantiating when none was returned.
	/// </summary>
	public GameObject GetObject(GameObject prefab, bool activate, bool onlyPooled)
	{
		GameObject instance = Instances(prefab).Find(i => i && !i.activeSelf);
		if (!instance)
		{
			if (onlyPooled) return null;
			
			instance = Make(prefab);
		}
		
		instance.SetActive(activate);
		
		return instance;
	}
	
	/// <summary>
	/// Places the instance at the transform and, with parent, keeps it there as a child.
	/// </summary>
	public GameObject GetObjectAt(GameObject prefab, Transform at, bool parent)
	{
		GameObject instance = GetObject(prefab, true, false);
		instance.transform.position = at.position;
		instance.transform.rotation = at.rotation;
		
		if (parent) instance.transform.parent = at;
		
		return instance;
	}
	
	public void ReturnObject(GameObject instance)
	{
		instance.SetActive(false);
	}
	
	private GameObject Make(GameObject prefab)
	{
		GameObject instance = Instantiate(prefab);
		Instances(prefab).Add(instance);
		
		return instance;
	}
	
	private List<GameObject> Instances(GameObject prefab)
	{
		if (!_instances.ContainsKey(prefab)) _instances[prefab] = new List<GameObject>();
		
		return _instances[prefab];
	}
}
