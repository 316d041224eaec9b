using UnityEngine;

public class RandomClip : MonoBehaviour {
  public AudioClip[] Clips;

  private AudioSource _audio;

  public float Probability = 1.0f;

  void Awake() {
    _audio = GetComponent<AudioSource>();
  }

  void OnEnable() {
    // Objects enabled while the pool is preinstantiating stay silent.
    if (Singleton<ObjectPool>.Instance.Preinstantiating)
      return;

    // No chance to play any sound
    if (Random.value> Probability)
      return;

    // Integer Random.Range excludes the upper bound. With empty Clips it returns 0, which the
    // bounds check rejects.
    int targetIndex = Random.Range(0, Clips.Length);
    // Is the clip index within the bounds of our array?
 
    if (targetIndex >= 0 && targetIndex < Clips.Length)
    // Then we play the chosen sound.
    _audio.PlayOneShot(Clips[targetIndex]);
  }
}
