/*
 * Runs the example game end to end under xUnit. Each test restarts the island scene with
 * Game.Start, feeds input lines through Game.Play, and then checks positions, components, sounds
 * and render calls that the stubbed engine keeps in static state. Engine, Graphics.Log,
 * AudioSource.LastPlayed, AudioListener.volume and Time.timeScale are shared statics, so the
 * assembly attribute turns off parallel tests. Game.Start must come first in every test, because
 * it resets the engine and rebuilds the scene that the later calls act on.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the example's scene afresh and plays input lines through the example's own Play.</summary>
static class Game
{
  public static PlayerController Start()
  {
    // Nulls PlayerController's private static _spawnLocation through reflection. Being static, it
    // outlives a scene rebuild, so a spawn point stored by an earlier test would carry into this
    // one.
    Engine.Reset();
    typeof(PlayerController).GetField("_spawnLocation", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    IslandScene.Load();
    // Obscurance reads the render calls that this single frame leaves in Graphics.Log.
    Engine.Run(1);
    return PlayerController.Instance;
  }

  public static void Play(params string[] lines)
  {
    // Each line goes to Program.Play in turn. The tests write a line as a count followed by the
    // inputs to hold, and a bare count such as "30" holds none.
    foreach (var line in lines)
      Program.Play(line);
  }

  /// <summary>A tap throw straight ahead; the chain sticks to the Rock.</summary>
  public static Chain ThrowChain()
  {
    // A one-count tap of Throw, then 30 counts with no input so the chain can fly and stick; the
    // first Chain found is returned.
    Play("1 Throw", "30");
    return Object.FindObjectOfType<Chain>();
  }
}

/// <summary>One test for each job of ../shared/jobs.md.</summary>
public class JobTests
{
  [Fact]
  public void MoveAndLook()
  {
    var player = Game.Start();
    Game.Play("60 Vertical=1 Sprint Look_X=1 Look_Y=-1");
    var moved = player.transform.position;
    Assert.True(new Vector3(moved.x, 0, moved.z).magnitude > 2);
    // Here 0.5 is a double tolerance in degrees; the integer 2 in PauseAndResume instead selects
    // the overload that rounds to two decimal places.
    Assert.Equal(72, player.Azimuth.localRotation.eulerAngles.y, 0.5);
    Assert.Equal(60, player.Elevation.localRotation.eulerAngles.x, 0.5);
    Assert.Equal(-6.5f, player.Boom.localPosition.z, 0.01);
    Assert.Equal(player.MovingDrag, player.Body.drag);
    // A single count with no input must switch the body back to IdleDrag.
    Game.Play("1");
    Assert.Equal(player.IdleDrag, player.Body.drag);
  }

  [Fact]
  public void Jump()
  {
    var player = Game.Start();
    Game.Play("1 Jump", "15");
    var tapped = player.Body.velocity.y;
    Assert.True(player.transform.position.y > 1.5f);
    Assert.False(player.Grounded);
    Assert.StartsWith("JumpEffect", AudioSource.LastPlayed.name);
    // A fresh start holds Jump for 16 counts instead of tapping once and waiting 15. The held jump
    // must rise faster by more than 0.2.
    player = Game.Start();
    Game.Play("16 Jump");
    Assert.True(player.Body.velocity.y > tapped + 0.2f);
  }

  [Fact]
  public void GrabAndDrop()
  {
    var player = Game.Start();
    var box = GameObject.Find("Box");
    Game.Play("1 Interact", "10");
    Assert.Same(box.GetComponent<PlayerGrabbableBody>(), player.Grabbed);
    // A grabbed box sits on the Emitter, within 0.01.
    Assert.True(Vector3.Distance(box.transform.position, player.Emitter.position) < 0.01f);
    Game.Play("1 Interact", "30");
    Assert.Null(player.Grabbed);
    // After the second Interact and 30 counts, the dropped box lies more than 0.5 below the
    // emitter.
    Assert.True(box.transform.position.y < player.Emitter.position.y - 0.5f);
  }

  [Fact]
  public void ChargeAndThrow()
  {
    var player = Game.Start();
    var thrown = 0;
    // Counts OnThrow so the test can check that one release raises it exactly once.
    player.OnThrow += p => thrown++;
    Game.Play("30 Throw");
    Assert.True(player.Throwing);
    Assert.True(player.Trajectory.GetComponent<LineRenderer>().enabled);
    var speed = player.Trajectory.Speed;
    Assert.InRange(speed, 30, 60);
    // A count without Throw releases the charge. The launched chain's speed must lie between the
    // previewed Trajectory.Speed and 3 above it.
    Game.Play("1");
    var chain = Object.FindObjectOfType<Chain>();
    Assert.Equal(1, thrown);
    Assert.False(player.Throwing);
    Assert.InRange(chain.GetComponent<Rigidbody>().velocity.magnitude, speed, speed + 3);
    Assert.StartsWith("ThrowEffect", AudioSource.LastPlayed.name);
  }

  [Fact]
  public void ChainSticksAndRelays()
  {
    var player = Game.Start();
    GameObject relayedHead = null, relayedTail = null;
    // Keeps only the latest new head and new tail that the ChainManager reports.
    ChainManager.Instance.ConnectivityChanged += (c, oldHead, newHead, oldTail, newTail) => { relayedHead = newHead; relayedTail = newTail; };
    var chain = Game.ThrowChain();
    Assert.Equal(10, chain.LinkCount);
    Assert.Equal("Rock", chain.HeadAnchor.name);
    Assert.Same(chain.HeadAnchor, relayedHead);
    Assert.False(chain.Sticker.StuckEffectSpawner.activeSelf);
    // Interact, then 60 counts, must anchor the tail to Mainland and switch on the stuck effect.
    Game.Play("1 Interact", "60");
    Assert.Equal("Mainland", chain.TailAnchor.name);
    Assert.Same(chain.TailAnchor, relayedTail);
    Assert.True(chain.Sticker.StuckEffectSpawner.activeSelf);
    Game.Play("1 Interact");
    var link = Assert.IsType<ChainLinkGrabbable>(player.Grabbed);
    Assert.True(link.Link.IsStuckToPlayer);
  }

  [Fact]
  public void Winch()
  {
    var player = Game.Start();
    var chain = Game.ThrowChain();
    Game.Play("3 Winch=1");
    // Three counts of Winch=1 take the chain from 10 links to 7 and leave the player holding the
    // last link. Two counts of Winch=-1 then add two links back, giving 9.
    Assert.Equal(7, chain.LinkCount);
    Assert.Same(chain.LastLink.GetComponent<ChainLinkGrabbable>(), player.Grabbed);
    Assert.True(chain.LastLink.IsStuckToPlayer);
    Game.Play("2 Winch=-1");
    Assert.Equal(9, chain.LinkCount);
    player.Body.position = chain.transform.position + Vector3.back * 2;
    Game.Play("1 Winch=1");
    // chain == null uses Object's overloaded ==, which is true for a destroyed object even though
    // its C# reference is still held; Assert.Null would fail here.
    Assert.True(chain == null);
  }

  [Fact]
  public void WindInAndRemove()
  {
    var player = Game.Start();
    var chain = Game.ThrowChain();
    Game.Play("1 Throw");
    // Throwing again while a chain is out starts winding it in.
    Assert.True(chain.Winding);
    var effect = player.GetComponentInChildren<RandomClip>().gameObject;
    Assert.True(effect.activeSelf);
    Game.Play("20");
    Assert.Equal(1, chain.LinkCount);
    // With one link left, the player is put 4 behind the chain. Two counts later the chain is gone
    // and the wind effect is switched off.
    player.Body.position = chain.transform.position + Vector3.back * 4;
    Game.Play("2");
    Assert.True(chain == null);
    Assert.False(effect.activeSelf);
  }

  [Fact]
  public void RespawnOnLastIsland()
  {
    var player = Game.Start();
    player.Body.position = new Vector3(0, 3, 18);
    // Ten counts standing at (0, 3, 18) set the point that the respawn must return to; the drop to
    // y -25 then fades the screen and the sound out.
    Game.Play("10");
    player.Body.position = new Vector3(90, -25, 18);
    Game.Play("50");
    Assert.True(player.Fade.color.a > 0.4f);
    Assert.True(AudioListener.volume < 0.6f);
    Game.Play("60");
    var respawned = PlayerController.Instance;
    // Respawning reloads the island scene with a new PlayerController rather than moving the old
    // one.
    Assert.NotSame(player, respawned);
    Assert.Equal(IslandScene.Name, SceneManager.GetActiveScene().name);
    Assert.True(Vector3.Distance(respawned.transform.position, new Vector3(0, 3, 18)) < 0.1f);
  }

  [Fact]
  public void Victory()
  {
    var player = Game.Start();
    player.Body.position = new Vector3(0, 20, 0);
    // Two hundred counts after starting 20 up above the origin must bring the victory fade.
    Game.Play("200");
    Assert.True(player.Fade.color.a > 0.7f);
    Assert.True(AudioListener.volume < 0.3f);
    Game.Play("60");
    Assert.Equal("IntroSequence", SceneManager.GetActiveScene().name);
  }

  [Fact]
  public void PauseAndResume()
  {
    var player = Game.Start();
    Game.Play("1 Escape", "80 Vertical=1");
    // While paused, timeScale is 0, so 80 counts of Vertical=1 leave z at 0.
    Assert.Equal(0, Time.timeScale);
    Assert.Equal(1, player.PauseMenu.color.a, 2);
    Assert.Equal(0, AudioListener.volume, 2);
    Assert.Equal(0, player.transform.position.z, 2);
    // Jump in the pause menu resumes play; 60 counts later the menu and volume are back.
    Game.Play("1 Jump", "60");
    Assert.Equal(1, Time.timeScale);
    Assert.Equal(0, player.PauseMenu.color.a, 2);
    Assert.Equal(1, AudioListener.volume, 2);
  }

  [Fact]
  public void FollowCamera()
  {
    var player = Game.Start();
    Game.Play("100 Vertical=1");
    var camera = Object.FindObjectOfType<CameraController>().transform;
    // The camera stays 3 high, correct to three decimals, trails the player by less than 9.5 on z,
    // and faces along +z.
    Assert.Equal(3, camera.position.y, 3);
    Assert.True(camera.position.z > player.transform.position.z - 10 + 0.5f);
    Assert.True(camera.forward.z > 0.9f);
  }

  [Fact]
  public void Sound()
  {
    var player = Game.Start();
    Assert.Null(AudioSource.LastPlayed);
    // Nothing has played yet and the volume starts almost silent; after 160 counts of walking a
    // step clip has played and the volume is at 1.
    Assert.True(AudioListener.volume < 0.05f);
    Game.Play("160 Vertical=1");
    Assert.StartsWith("StepEffect", AudioSource.LastPlayed.name);
    Assert.Equal(1, AudioListener.volume, 3);
  }

  [Fact]
  public void Obscurance()
  {
    var player = Game.Start();
    var blits = Graphics.Log.Where(c => c.call == "Blit").ToList();
    // Expects one pass-0 blit, four pass-1 blits and a final pass-2 blit. Equal counts of
    // GetTemporary and ReleaseTemporary mean that every temporary texture was released.
    Assert.Equal(new[] { 0, 1, 1, 1, 1, 2 }, blits.Select(c => c.pass));
    Assert.Equal(0.3f, blits[5].material.GetFloat("_Radius"));
    Assert.Equal(12, blits[5].material.GetInt("_SampleCount"));
    Assert.Equal(Graphics.Log.Count(c => c.call == "GetTemporary"), Graphics.Log.Count(c => c.call == "ReleaseTemporary"));
    Assert.True(Object.FindObjectOfType<Camera>().depthTextureMode.HasFlag(DepthTextureMode.DepthNormals));
  }

  [Fact]
  public void ObjectPoolReuses()
  {
    var player = Game.Start();
    Game.Play("1 Jump", "1");
    var effects = Object.FindObjectsOfType<RandomClip>().Where(c => c.name == "JumpEffect(Clone)").ToArray();
    var effect = Assert.Single(effects).gameObject;
    // Returning the jump effect to the pool must deactivate it.
    ObjectPool.Instance.ReturnObject(effect);
    Assert.False(effect.activeSelf);
    Game.Play("150", "1 Jump", "1");
    Assert.True(effect.activeSelf);
    // FindObjectsOfType counts only active objects, so a single active clone means the pool
    // reactivated the same effect rather than making a new one.
    Assert.Single(Object.FindObjectsOfType<RandomClip>(), c => c.name == "JumpEffect(Clone)");
  }
}
