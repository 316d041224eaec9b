/*
 * Drives a scripted game through Game.Start and Game.Play and checks the rules behind jumping,
 * throwing, chains, cleanup, respawn, pause, footsteps and the Obscurance effect. Each test calls
 * Game.Start again before each scenario, so state from one scenario does not reach the next.
 * Game.Play takes step strings that begin with a count and may name held inputs or axis values,
 * such as "30 Trigger=1".
 */
using System.Linq;
using Kino;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>The rules and branches the jobs rest on.</summary>
public class RuleTests
{
  /// <summary>
  /// Reads vertical speed after the given wait, taps Jump for one step and lets one more pass, then
  /// reports a jump only if speed rose by more than 5, so gravity or small bumps do not count.
  /// </summary>
  static bool Jumps(PlayerController player, string wait)
  {
    Game.Play(wait);
    var before = player.Body.velocity.y;
    Game.Play("1 Jump", "1");
    return player.Body.velocity.y > before + 5;
  }

  [Fact]
  public void JumpCooldownDoubleJumpWindowAndHealth()
  {
    var player = Game.Start();
    Assert.True(Jumps(player, "1"));
    // Jumping again right after the first jump, with no wait, must be refused.
    Assert.False(Jumps(player, "0"));   // still on the ground: cooldown

    player = Game.Start();
    Assert.True(Jumps(player, "1"));
    Assert.False(Jumps(player, "2"));   // airborne before JumpDoubleMin
    Assert.True(Jumps(player, "5"));    // inside the double-jump window
    Assert.False(Jumps(player, "1"));   // only one double jump

    player = Game.Start();
    Assert.True(Jumps(player, "1"));
    Assert.False(Jumps(player, "40"));  // after JumpDoubleMax

    player = Game.Start();
    // With zero health, both the jump and forward input must leave the player in place: y within
    // one decimal place, z within two.
    player.Damageable.Health = 0;
    Game.Play("1 Jump", "30 Vertical=1");
    Assert.Equal(0, player.transform.position.y, 1);
    Assert.Equal(0, player.transform.position.z, 2);
  }

  [Fact]
  public void ThrowTriggerTapCancelAndNoWarmup()
  {
    var player = Game.Start();
    // Holding Trigger for 30 steps keeps the throw charging; the idle step after it releases the
    // throw and leaves a Chain in the scene.
    Game.Play("30 Trigger=1");
    Assert.True(player.Throwing);
    Game.Play("1");
    Assert.False(player.Throwing);
    Assert.NotNull(Object.FindObjectOfType<Chain>());

    player = Game.Start();
    Game.Play("1 Throw", "1");
    // A one-step tap must still launch the chain at ThrowMaxSpeed, compared to two decimal places.
    Assert.Equal(player.ThrowMaxSpeed, Object.FindObjectOfType<Chain>().GetComponent<Rigidbody>().velocity.magnitude, 2);

    player = Game.Start();
    // Throw pressed together with Interact while holding a grabbed body cancels the throw and
    // keeps the grab.
    Game.Play("1 Interact", "5", "20 Throw", "1 Throw Interact", "1");
    Assert.False(player.Throwing);
    Assert.IsType<PlayerGrabbableBody>(player.Grabbed);

    player = Game.Start();
    player.CreateChainOnDemand = false;
    Game.Play("20 Throw", "1");
    Assert.False(player.Throwing);
    Assert.Null(Object.FindObjectOfType<Chain>());
  }

  [Fact]
  public void ChainLengthEndsAndWinding()
  {
    var player = Game.Start();
    // The two SetLength calls show the link count clamped to 1 at the low end and to MaxLinks at
    // the high end.
    var chain = Object.Instantiate(player.ChainPrefab);
    chain.SetLength(0);
    Assert.Equal(1, chain.LinkCount);
    chain.SetLength(99);
    Assert.Equal(chain.MaxLinks, chain.LinkCount);
    // Vectors are compared as their two-decimal ToString form, so near-equal floats still match.
    Assert.Equal(chain.Links[1].Next.position.ToString(), chain.Links[2].transform.position.ToString());

    var mainland = GameObject.Find("Mainland");
    var last = chain.LastLink;
    last.transform.position = new Vector3(1, 2, 3);
    last.Sticker.Stick(mainland.GetComponent<Rigidbody>(), mainland.GetComponent<Collider>());
    var lengths = "";
    chain.LengthChanged += (c, oldLength, newLength) => lengths += oldLength + ">" + newLength;
    chain.SetLength(5);
    // The log shows the old length was 10, which is therefore this prefab's MaxLinks, since
    // SetLength(99) clamped to it.
    Assert.Equal("10>5", lengths);
    // Shortening replaces the last link, but the new one must keep the old position and the
    // rigidbody it was stuck to.
    Assert.NotSame(last, chain.LastLink);
    Assert.Equal(new Vector3(1, 2, 3).ToString(), chain.LastLink.transform.position.ToString());
    Assert.Same(mainland.GetComponent<Rigidbody>(), chain.LastLink.Sticker.ConnectedRigidbody);

    chain.MinLinks = 4;
    chain.Tighten();
    chain.Tighten();
    // Two Tighten calls with MinLinks 4 must stop at 4 links.
    Assert.Equal(4, chain.LinkCount);

    // OtherEnd maps the chain to its last link, and either that last link or any middle link back
    // to the chain.
    Assert.Same(chain.LastLink, chain.OtherEnd(chain));
    Assert.Same(chain, chain.OtherEnd(chain.LastLink));
    Assert.Same(chain, chain.OtherEnd(chain.Links[1]));

    chain.Wind();
    Assert.False(chain.Winding);
  }

  [Fact]
  public void UntetheredChainIsCleanedUp()
  {
    var player = Game.Start();
    var held = Game.ThrowChain();
    var loose = Object.Instantiate(player.ChainPrefab);
    loose.transform.position = new Vector3(90, 50, 0);
    loose.SetLength(3);
    // The loose chain must survive 950 steps and be gone within 150 more, while the held chain
    // stays.
    Game.Play("950");
    Assert.True(loose);
    Game.Play("150");
    Assert.False(loose);
    Assert.True(held);
  }

  [Fact]
  public void UnstuckChainRemovedAfterDelayAndDroppedChainWinds()
  {
    var player = Game.Start();
    // Turning the aim 180 degrees makes the thrown chain land unstuck, as the next assert checks.
    player.Azimuth.localRotation = Quaternion.Euler(0, 180, 0);
    var chain = Game.ThrowChain();
    Assert.False(chain.IsStuck);
    Game.Play("1 Throw", "1");
    Assert.True(chain);
    // The chain outlives a first Throw press; after 30 more steps a second press removes it.
    Game.Play("30", "1 Throw", "1");
    Assert.False(chain);

    Game.Start();
    chain = Game.ThrowChain();
    // A chain dropped with Interact must still exist 300 steps later, no longer winding, at 5
    // links.
    Game.Play("1 Interact", "300");
    Assert.True(chain);
    Assert.False(chain.Winding);
    Assert.Equal(5, chain.LinkCount);
  }

  [Fact]
  public void RespawnFallsBackToNearestIsland()
  {
    var player = Game.Start();
    Object.Destroy(GameObject.Find("Mainland"));
    // With Mainland gone, falling below the map must respawn the player at the nearest remaining
    // island point.
    player.Body.position = new Vector3(0, -25, -90);
    Game.Play("110");
    Assert.Equal("(0.00, 16.00, -40.00)", PlayerController.Instance.transform.position.ToString());
  }

  [Fact]
  public void PauseWaitsThenEscapeReturnsToIntro()
  {
    Game.Start();
    Game.Play("1 Escape", "10", "1 Jump", "1");
    // A zero time scale after the Jump press shows the game stays paused and that input does not
    // unpause it.
    Assert.Equal(0, Time.timeScale);
    Game.Play("70", "1 Escape");
    // Escape 70 steps later leaves for the intro scene and restores the time scale to 1.
    Assert.Equal("IntroSequence", SceneManager.GetActiveScene().name);
    Assert.Equal(1, Time.timeScale);
  }

  [Fact]
  public void StepsOnLandingAndOnGroundWithoutBody()
  {
    var player = Game.Start();
    Game.Play("1 Jump", "110");
    var step = Object.FindObjectsOfType<RandomClip>().Single(c => c.name == "StepEffect(Clone)");
    // Landing places a step effect under the ground it landed on.
    Assert.Equal("Mainland", step.transform.parent.name);
    Game.Play("200 Vertical=-1 Sprint");
    Assert.True(player.Grounded);
    // Walking backward while sprinting for 200 steps must leave the player grounded with no Ground
    // body, so the step effect has no parent.
    Assert.Null(player.Ground);
    Assert.Contains(Object.FindObjectsOfType<RandomClip>(), c => c.name == "StepEffect(Clone)" && c.transform.parent == null);
  }

  [Fact]
  public void ObscuranceSettingsAndAmbientOnly()
  {
    Game.Start();
    var obscurance = Object.FindObjectOfType<Obscurance>();
    obscurance.sampleCount = Obscurance.SampleCount.Variable;
    obscurance.sampleCountValue = 500;
    // The variable sample count is clamped to the range 1 to 256.
    Assert.Equal(256, obscurance.sampleCountValue);
    obscurance.sampleCountValue = 0;
    Assert.Equal(1, obscurance.sampleCountValue);
    obscurance.sampleCount = Obscurance.SampleCount.Lowest;
    obscurance.radius = 0;
    Game.Play("1");
    var material = Graphics.Log.Last(c => c.call == "Blit").material;
    Assert.True(material.IsKeywordEnabled("_SAMPLECOUNT_LOWEST"));
    // A zero radius reaches the shader as 0.0001.
    Assert.Equal(0.0001f, material.GetFloat("_Radius"));

    var camera = obscurance.GetComponent<Camera>();
    obscurance.ambientOnly = true;
    Game.Play("1");
    // Ambient-only adds no command buffer until the camera has HDR and deferred shading.
    Assert.Empty(camera.GetCommandBuffers(CameraEvent.BeforeReflections));
    camera.hdr = true;
    camera.actualRenderingPath = RenderingPath.DeferredShading;
    Game.Play("1");
    // With both set, one buffer is built; its first command carries the 640x360 size, four
    // commands end in pass 1, and the second to last is DrawMesh pass 3.
    var commands = Assert.Single(camera.GetCommandBuffers(CameraEvent.BeforeReflections)).commands;
    Assert.Contains("640x360", commands[0]);
    Assert.Equal(4, commands.Count(c => c.EndsWith("pass 1")));
    Assert.Equal("DrawMesh pass 3", commands[commands.Count - 2]);
    Assert.Equal(-1, Assert.Single(Graphics.Log).pass);
    // A new pixel width must rebuild the buffer at 800x360.
    camera.pixelWidth = 800;
    Game.Play("1");
    Assert.Contains("800x360", Assert.Single(camera.GetCommandBuffers(CameraEvent.BeforeReflections)).commands[0]);
  }
}
