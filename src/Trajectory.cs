using UnityEngine;

/// <summary>
/// Throw preview: while shown, the ballistic arc from this transform along its forward at Speed under
/// Physics.gravity, drawn by the LineRenderer beside it.
/// </summary>
public class Trajectory : MonoBehaviour
{
	public float		Speed;
	public int			Points						= 30;
	public float		TimeStep					= 0.05f;
	
	private LineRenderer _line;
	
	
	private void Awake()
	{
		_line = GetComponent<LineRenderer>();
	}
	
	public void SetActive(bool active)
	{
		_line.enabled = active;
	}
	
	private void LateUpdate()
	{
		if (!_line.enabled) return;
		
		Vector3 velocity = transform.forward * Speed;
		_line.positionCount = Points;
		for (int i = 0; i < Points; i++)
		{
			float t = i * TimeStep;
			_line.SetPosition(i, transform.position + velocity * t + Physics.gravity * (0.5f * t * t));
		}
	}
}
