// Replacement for DOTween, which no registry serves: only the members this project calls. Tweens
// interpolate linearly and advance with the engine stand-in's frame loop, through a runner object of
// the scene; a scene load ends them with it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
  public enum UpdateType { Normal, Late }

  public class Tween
  {
    internal object target;
    internal UpdateType updateType;
    internal bool isIndependentUpdate, killed;
    internal float duration, elapsed;

    public void Kill() => killed = true;

    /// <summary>Moves the tween on by dt of its clock; true once it is complete or killed.</summary>
    internal virtual bool Advance(float dt)
    {
      elapsed = Math.Min(elapsed + dt, duration);
      return killed || elapsed >= duration;
    }
  }

  public class Tweener : Tween
  {
    readonly Func<float> _getter;
    readonly Action<float> _setter;
    float _from, _to;
    bool _started;

    internal Tweener(object target, Func<float> getter, Action<float> setter, float endValue, float duration)
    {
      this.target = target;
      this.duration = duration;
      _getter = getter;
      _setter = setter;
      _to = endValue;
    }

    /// <summary>Jumps to the end value now and tweens back to the current one.</summary>
    internal void Reverse()
    {
      _from = _to;
      _to = _getter();
      _started = true;
      _setter(_from);
    }

    internal override bool Advance(float dt)
    {
      if (killed)
        return true;
      if (!_started)
      {
        _from = _getter();
        _started = true;
      }
      var done = base.Advance(dt);
      _setter(duration > 0 ? _from + (_to - _from) * (elapsed / duration) : _to);
      return done;
    }
  }

  /// <summary>Joined tweens run together on the sequence's clock.</summary>
  public class Sequence : Tween
  {
    readonly List<Tween> _tweens = new List<Tween>();

    public Sequence Join(Tween tween)
    {
      DOTween.tweens.Remove(tween);
      _tweens.Add(tween);
      duration = Math.Max(duration, tween.duration);
      return this;
    }

    internal override bool Advance(float dt)
    {
      var done = base.Advance(dt);
      if (!killed)
        foreach (var tween in _tweens)
          tween.Advance(dt);
      return done;
    }
  }

  public static class DOTween
  {
    internal static readonly List<Tween> tweens = new List<Tween>();
    static Runner runner;

    public static Tweener To(Func<float> getter, Action<float> setter, float endValue, float duration) =>
      Add(new Tweener(null, getter, setter, endValue, duration));

    public static Sequence Sequence() => Add(new Sequence());

    internal static T Add<T>(T tween) where T : Tween
    {
      if (!runner)
        runner = new GameObject("[DOTween]").AddComponent<Runner>();
      tweens.Add(tween);
      return tween;
    }

    internal static void Update(UpdateType updateType)
    {
      foreach (var tween in tweens.ToArray())
        if (tween.updateType == updateType && tween.Advance(tween.isIndependentUpdate ? Time.unscaledDeltaTime : Time.deltaTime))
          tweens.Remove(tween);
    }

    class Runner : MonoBehaviour
    {
      void Update() => DOTween.Update(UpdateType.Normal);
      void LateUpdate() => DOTween.Update(UpdateType.Late);
      void OnDestroy() => tweens.Clear();
    }
  }

  public static class TweenSettingsExtensions
  {
    /// <summary>Independent tweens run on unscaled time, so they go on while paused.</summary>
    public static T SetUpdate<T>(this T t, UpdateType updateType, bool isIndependentUpdate = false) where T : Tween
    {
      t.updateType = updateType;
      t.isIndependentUpdate = isIndependentUpdate;
      return t;
    }

    public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween => t.SetUpdate(t.updateType, isIndependentUpdate);

    public static T From<T>(this T t) where T : Tweener
    {
      t.Reverse();
      return t;
    }
  }

  public static class ShortcutExtensions
  {
    public static Tweener DOFade(this SpriteRenderer target, float endValue, float duration) =>
      DOTween.Add(new Tweener(target, () => target.color.a, a => target.color = new Color(target.color.r, target.color.g, target.color.b, a), endValue, duration));

    public static int DOKill(this Component target)
    {
      var killed = 0;
      foreach (var tween in DOTween.tweens)
        if (ReferenceEquals(tween.target, target) && !tween.killed)
        {
          tween.Kill();
          killed++;
        }
      return killed;
    }
  }
}
