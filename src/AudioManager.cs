/*
 * Fades the global listener volume through DOTween, keeping at most one fade alive at once.
 */
using DG.Tweening;
using UnityEngine;

public class AudioManager : Singleton<AudioManager>
{
  DG.Tweening.Tween Tween;

   public void FadeTo(float volume, float duration = 1)
    {
        if (Tween != null)
            Tween.Kill();

        // Runs in late update and ignores time scale, so fades still advance when time scale is
        // zero.
        Tween = DG.Tweening.DOTween.To(() => AudioListener.volume, v => AudioListener.volume = v, volume, duration
        ).SetUpdate(UpdateType.Late, true);
    }

    public void FadeIn(float duration = 1)
    {
        FadeTo(1, duration);
    }

    public void FadeOut(float duration = 1)
    {
        FadeTo(0, duration);
    }
}
