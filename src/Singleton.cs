using UnityEngine;

/// <summary>
/// Scene-wide single instance: the scene's T, found on first use, else a new GameObject with a T
/// added.
/// </summary>
public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
	private static T _instance;
	
	public static T Instance
	{
		get
		{
			if (_instance == null) _instance = FindObjectOfType<T>();
			if (_instance == null) _instance = new GameObject(typeof(T).Name).AddComponent<T>();
			
			return _instance;
		}
	}
	
	/// <summary>
	/// Whether an instance lives, without creating one.
	/// </summary>
	public static bool HasInstance { get { return _instance != null; } }
}
