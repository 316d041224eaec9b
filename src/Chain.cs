/*
 * Manages a chain whose head is this object and whose links hang one from another, ending in a
 * terminal link made from LastLinkPrefab. SetLength changes the link count by removing the
 * terminal link, adding or destroying ordinary links, then re-adding the terminal link where the
 * old one was, stuck to the same body. Stick events from the head and its links update the head
 * and tail anchors and raise ConnectivityChanged. Wind shortens the chain step by step in a
 * coroutine and can then destroy it near the player, while auto cleanup destroys chains left
 * without a proper tether.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Chain controller.
/// Handles being wound and unwound. When wound it removes links from the simulation until only enough links to reach the player remain.
/// When unwound, it spawns in new links from the LinkPrefab up to the max number of links allowed to exist in the simulation.
/// </summary>
public class Chain : ChainLink
{
  public delegate void ConnectivityHandler(Chain chain, GameObject oldHead, GameObject newHead, GameObject oldTail, GameObject newTail);

  /// <summary>
  /// Raised from OnStick and OnUnstick with both anchors as they were before and after the change.
  /// </summary>
  public event ConnectivityHandler ConnectivityChanged;

  public delegate void LengthChangeHandler(Chain chain, int oldLength, int newLength);

  /// <summary>
  /// Raised at the end of SetLength with the previous count and the clamped requested count, which
  /// is the new count.
  /// </summary>
  public event LengthChangeHandler LengthChanged;

  public bool Terminated { get; private set; }

  public ChainLink LastLink
  {
    // While Terminated is true the last entry is the terminal link.
    get { return Links.Count > 0 ? Links[Links.Count - 1] : null; }
  }
  public ChainLink LinkPrefab;
  public ChainLink LastLinkPrefab;

  public MeshFilter ChainMeshFilter;
  
  public bool AutoSpawnLinks;
  public bool AutoCleanup;

  public int MinLinks = 1;
  public int MaxLinks = 10;
  public int InitialLinks = 10;
  public int LinkCount { get { return Links.Count; } }
  /// <summary>
  /// Samples are the head's own transform at index 0 followed by the links, so 3 links give 4
  /// samples and index 2 maps to Links[1].
  /// </summary>
  public int MaxSamples { get { return MaxLinks + 1; } }
  public int SampleTransformCount { get { return Links.Count + 1; } }
  public Transform SampleTransform(int i) { return i == 0 ? transform : Links[i - 1].transform; }
  
  public float WindingDuration = 0.25f;
  /// <summary>
  /// Distance to the player within which a wound chain is destroyed when Wind asks for auto
  /// removal.
  /// </summary>
  public float WindingAutoRemoveDistance = 5;
  
  public float AutoCleanupAge = 20;
  public float AutoCleanupInterval = 1;
  
  public GameObject HeadAnchor { get; private set; }
  public GameObject TailAnchor { get; private set; }
  
  public List<ChainLink> Links { get; private set; }

  public bool Winding { get; private set; }  // Is the chain moving toward being wound for removal?

  void Awake()
  {
    ChainManager.Instance.Register(this);

    // The head's sticker feeds the same handlers as the links; OnStick tells them apart by
    // comparing game objects.
    if(Sticker)
    {
      Sticker.Stuck += OnStick;
      Sticker.Unstuck += OnUnstick;
    }
    
    if(AutoSpawnLinks)
      SetLength(InitialLinks);

    if(AutoCleanup)
      StartCoroutine(AutoCleanupRoutine());
  }

  void Update()
  {
    var head = Sticker.ConnectedRigidbody;
    var tail = LastLink ? LastLink.Sticker.ConnectedRigidbody : null;

    // Taut means the head and the terminal link are stuck to two different rigidbodies; both ends'
    // effect spawners follow this flag every frame.
    var isTaut = head && tail && head != tail;
    
    Sticker.StuckEffectSpawner.SetActive(isTaut);
    
    if(LastLink)
      LastLink.Sticker.StuckEffectSpawner.SetActive(isTaut);
  }

  void OnDestroy()
  {
    // Unregisters only while a manager instance exists.
    if(ChainManager.HasInstance)
      ChainManager.Instance.Unregister(this);

    if (AutoCleanup)
      StopAllCoroutines();
  }


  public void SetLength(int value)
  {
    if(Links == null)
      Links = new List<ChainLink>();

    value = Mathf.Clamp(value, 1, MaxLinks); // Can't be zero, or else head and tail would not be attached via links.

    var oldLength = Links.Count;
    // Compared before unterminating, so asking for the current count changes nothing and raises no
    // event.
    if(value == oldLength)
      return;

    // The terminal link is destroyed and rebuilt below, so its pose and stuck body are saved
    // first.
    var hadLastLink = LastLink != null;
    var lastLinkPosition = LastLink ? LastLink.transform.position : Vector3.zero;
    var lastLinkRotation = LastLink ? LastLink.transform.rotation : Quaternion.identity;

    StickOnContact stickOnContact = null;
    Rigidbody lastLinkStuckBody = null;
    Collider lastLinkStuckCollider = null;

    if(hadLastLink)
    {
      stickOnContact = LastLink.Sticker;
      lastLinkStuckBody = stickOnContact ? stickOnContact.ConnectedRigidbody : null;
      lastLinkStuckCollider = stickOnContact ? stickOnContact.ConnectedCollider : null;
    }
    
    Unterminate();

    // Read after Unterminate, so it excludes the terminal link; the -1 and +1 below leave room for
    // the terminal link Terminate re-adds. Example: 5 links, value 7 gives count 4, adds 2,
    // terminates to 7; value 3 removes 2, terminates to 3.
    var oldLinkCount = Links.Count;
    if(value > oldLinkCount)
    {
      var add = value - oldLinkCount - 1;
      for(int i = 0; i < add; i++)
        AddLink(LinkPrefab);
    }
    else
    {
      var remove = oldLinkCount - value + 1;
      for(int i = 0; i < remove; i++)
        RemoveLastLink();
    }

    Terminate();

    // The new terminal link takes the old one's world pose and re-sticks to its body and collider,
    // so the far end stays put while the length changes.
    if(hadLastLink)
    {
      LastLink.transform.position = lastLinkPosition;
      LastLink.transform.rotation = lastLinkRotation;
    }

    if(lastLinkStuckBody)
      LastLink.Sticker.Stick(lastLinkStuckBody, lastLinkStuckCollider);

    if(LengthChanged != null)
      LengthChanged(this, oldLength, value);
  }

  public void Wind(int targetLength = 1, bool autoRemove = true, float duration = 0)
  {
    if(Winding)
      return;

    // Winding only starts while the head is stuck.
    if(!IsStuck)
      return;

    Winding = true;
    
    if(duration <= 0)
      duration = WindingDuration;

    StartCoroutine(WindRoutine(targetLength, autoRemove, duration));
  }

  public void Remove()
  {
    Destroy(gameObject);
  }

  IEnumerator WindRoutine(int targetLength, bool autoRemove, float duration)
  {
    // Each step removes one link, so the duration is split over the current count: 0.25 s over 5
    // links waits 0.05 s per step.
    var dt = duration / LinkCount;
    var wait = new WaitForSeconds(dt);
    while(Links.Count > targetLength)
    {
      yield return wait;
      SetLength(Links.Count - 1);
    }

    // With auto removal Winding stays true, so Tighten, Loosen and further Wind calls are ignored
    // until the chain is destroyed.
    if(!autoRemove)
    {
      Winding = false;
      yield break;
    }

    var player = PlayerController.Instance;

    var t = transform;
    var pt = player.transform;

    var d = WindingAutoRemoveDistance;

    // Polls once per frame until the head is within WindingAutoRemoveDistance of the player.
    while(Vector3.Distance(t.position, pt.position) > d)
      yield return 0;

    Remove();
  }

  ChainLink AddLink(ChainLink prefab)
  {
    // Nothing can be spawned after the terminal link, so this returns null while terminated.
    if(Terminated)
      return null;

    var link = Instantiate(prefab);

    var parent = GetLinkParent();

    link.AttachTo(parent);
    link.Chain = this;

    Links.Add(link);

    var sticker = link.Sticker;
    if(sticker)
    {
      sticker.Stuck += OnStick;
      sticker.Unstuck += OnUnstick;
    }

    return link;
  }

  void RemoveLastLink()
  {
    var link = LastLink;

    if(!link)
      return;

    var sticker = link.Sticker;
    if(sticker)
    {
      // Handlers are detached before destruction so each subscription made in AddLink is paired
      // with a removal.
      sticker.Stuck -= OnStick;
      sticker.Unstuck -= OnUnstick;
    }

    Links.Remove(link);
    Destroy(link.gameObject);
  }

  void OnStick(StickOnContact source)
  {
    // The head's own sticker sets HeadAnchor; any other link's sticker sets TailAnchor.
    var isSelf = source.gameObject == gameObject;
    var newAnchor = source.ConnectedCollider.gameObject;
    var oldHead = HeadAnchor;
    var oldTail = TailAnchor;

    if(isSelf)
      HeadAnchor = newAnchor;
    else
      TailAnchor = newAnchor;

    if(ConnectivityChanged != null)
      ConnectivityChanged(this, oldHead, HeadAnchor, oldTail, TailAnchor);
  }

  void OnUnstick(StickOnContact source)
  {
    var isSelf = source.gameObject == gameObject;
    
    var oldHead = HeadAnchor;
    var oldTail = TailAnchor;

    if(isSelf)
      HeadAnchor = null;
    else
      TailAnchor = null;
    
    if(ConnectivityChanged != null)
      ConnectivityChanged(this, oldHead, HeadAnchor, oldTail, TailAnchor);
  }

  Transform GetLinkParent()
  {
    // The first link hangs from Next; each later one hangs from the current last link's Next.
    return LastLink ? LastLink.Next : Next;
  }

  public ChainLink Terminate()
  {
    // A second call spawns nothing and returns the existing last link.
    if(Terminated)
      return LastLink;

    // Spawned before the flag is set, because AddLink refuses to spawn once Terminated is true.
    var link = AddLink(LastLinkPrefab);

    Terminated = true;

    return link;
  }

  public void Unterminate()
  {
    if(!Terminated)
      return;

    // Relies on the last entry being the terminal link, which holds because AddLink spawns nothing
    // after it.
    RemoveLastLink();

    Terminated = false;
  }

  public void Tighten()
  {
    if(Winding)
      return;

    // This path never goes below MinLinks; SetLength further clamps to between 1 and MaxLinks.
    SetLength(Mathf.Max(Links.Count - 1, MinLinks));
  }

  public void Loosen()
  {
    if(Winding)
      return;

    // At MaxLinks the clamp in SetLength keeps the count unchanged and it returns early.
    SetLength(Links.Count + 1);
  }

  public ChainLink OtherEnd(ChainLinkGrabbable grabbable)
  {
    return OtherEnd(grabbable.Link);
  }

  public ChainLink OtherEnd(ChainLink link)
  {
    // The head maps to the terminal link and any other link maps to the head.
    return link == this ? LastLink : this;
  }
  
  IEnumerator AutoCleanupRoutine()
  {
    var wait = new WaitForSeconds(AutoCleanupInterval);

    var cleanupTime = Time.time + AutoCleanupAge;
    
    // Unity's overloaded comparison makes this false once the component is destroyed.
    while(this != null)
    {
      yield return wait;

      // Both ends must be held, by a sticker or the player's joint, to different rigidbodies; each
      // passing check pushes the deadline ahead, so with age 20 and interval 1 removal comes about
      // 20 seconds after the last proper tether.
      var tetheredProperly = IsTethered && LastLink != null && LastLink.IsTethered && LastLink.TetheredTo != TetheredTo;
      if(tetheredProperly)
      {
        cleanupTime = Time.time + AutoCleanupAge;
      }
      
      if(Time.time > cleanupTime)
        Remove();
    }
  }
}
