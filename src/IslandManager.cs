using UnityEngine;

public class IslandManager : Singleton<IslandManager>
{
	/// <summary>
	/// The nearest active island, or null when there is none.
	/// </summary>
	public Island GetClosestTo(Transform target)
	{
		Island closest = null;
		float closestDistance = float.MaxValue;
		
		foreach (Island island in FindObjectsOfType<Island>())
		{
			float distance = Vector3.Distance(island.transform.position, target.position);
			if (distance < closestDistance)
			{
				closest = island;
				closestDistance = distance;
			}
		}
		
		return closest;
	}
}
