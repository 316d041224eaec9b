/*
 * Keeps a shared list of chains and re-raises each registered chain's connectivity changes (old
 * and new head and tail) on one manager-wide event, so listeners need not subscribe per chain.
 */
using System.Collections.Generic;
using UnityEngine;

public class ChainManager : Singleton<ChainManager> {
  public delegate void ConnectivityHandler(Chain chain,
      GameObject oldHead, GameObject newHead,
      GameObject oldTail, GameObject newTail);

  public event ConnectivityHandler ConnectivityChanged;

  private List<Chain> _chains = new List<Chain>();

  public List<Chain> Chains {
    get {
      return _chains;
    }
  }

  public void Register(Chain chain) {
    // Registering a chain twice lists it twice and subscribes the relay twice, so its changes are
    // forwarded twice.
    Chains.Add(chain);
    chain.ConnectivityChanged += OnConnectivityChanged;
  }

  public void Unregister(Chain chain) {
    Chains.Remove(chain);
    chain.ConnectivityChanged -= OnConnectivityChanged;
  }

  void OnConnectivityChanged(Chain chain,
      GameObject oldHead, GameObject newHead, GameObject oldTail, GameObject newTail) {

    if (ConnectivityChanged != null) {
      ConnectivityChanged(chain, oldHead, newHead, oldTail, newTail);
    }
  }
}
