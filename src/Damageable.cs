using UnityEngine;

public class Damageable : MonoBehaviour
{
	public float Health = 100.0f;
}
