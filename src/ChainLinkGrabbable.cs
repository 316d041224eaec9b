/*
 * Lets the player carry a chain link: grabbing first releases any StickOnContact hold, then sticks
 * the link to the player, and dropping unsticks it.
 */
using UnityEngine;

public class ChainLinkGrabbable : PlayerGrabbable {
  public ChainLink Link;
  public StickOnContact StickOnContact;

  public Chain Chain { 
    get {
      return Link.Chain;
    }
  }

  public bool IsLastLink { 
    get {
      return Link == Chain.LastLink;
    }
  }

  public override void Grab() {
    if (StickOnContact) {
      StickOnContact.Unstick();
    }
    Link.StickToPlayer();
  }

  public override void Drop() {
    Link.UnstickFromPlayer();
  }
}
