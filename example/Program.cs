/*
 * The example: plays the loader's and the game's part around the real plugin, through Host, and
 * prints what each discovery changed. With "client" this machine is a client in a loopback room.
 */
using Photon.Pun;
using Pockets.Api;
using System;
using UnityEngine;

// Only "client" puts this machine in a room. IsMasterClient is left false, so a charm's SendToHost
// goes through RaiseEvent rather than straight to the host.
bool client = args.Length > 0 && args[0] == "client";
Host.Load();
PlayerAvatar player = Host.Join();
PhotonNetwork.InRoom = client;
Console.WriteLine(client ? "In a room, as a client; the host runs in this process too" : "Singleplayer");

// Levels and every valuable's discoveredIn both start at 0, so without this step Discover would
// treat each valuable as already discovered.
SemiFunc.StartLevel();
ValuableObject fish = Host.Spawn("02 Small", "Valuable Museum GoldFish", 3000f, new Vector3(0f, 0f, -5f));
PocketsApi.Pocket(player, fish);
ValuableObject vase = Host.Spawn("03 Medium", "Valuable Vase", 1234.9f, new Vector3(0f, 0.8f, 0f));
ValuableObject clock = Host.Spawn("04 Big", "Valuable Clock", 800f, new Vector3(5f, 0.8f, 0f));
// The shelf spans y 1.45 to 1.55, just above the clock's body, which reaches y 1.25 (0.8 + 0.2 +
// 0.25).
Host.Shelf(new Vector3(5f, 1.5f, 0f), new Vector3(1f, 0.1f, 1f));
ValuableObject cup = Host.Spawn("01 Tiny", "Valuable Cup", 150f, new Vector3(-5f, 0.8f, 0f));
Console.WriteLine("Level 1: the player carries the Gold Fish, worth " + fish.dollarValueCurrent + "; a shelf hangs over the clock");

Discover(vase);
Discover(clock);
Discover(cup);
// This is the same level, so ValuableObject.Discover returns false this time.
Discover(vase);
SemiFunc.EndLevel();
SemiFunc.StartLevel();
Console.WriteLine("Level 2");
// Levels is now 2, so the vase can be discovered again.
Discover(vase);

void Discover(ValuableObject valuable)
{
    // Plays counts over the whole run, and the difference from this value gives the plays caused
    // by this discovery alone.
    int plays = Host.Effects.Plays;
    ValuableObject copy = Host.Discover(valuable);
    Console.WriteLine("Discovered " + valuable.name + " (view " + valuable.GetComponent<PhotonView>().ViewID
        + $", worth {valuable.dollarValueCurrent:0.##}) at " + valuable.transform.position);
    Console.WriteLine(copy == null
        ? "  no copy"
        : "  copy " + copy.name + " (view " + copy.GetComponent<PhotonView>().ViewID + ", worth "
          + copy.dollarValueCurrent + ") at " + copy.transform.position);
    Console.WriteLine("  effects played: " + (Host.Effects.Plays - plays)
        + (Host.Effects.Plays > plays ? " at " + Host.Effects.LastPosition : "")
        + $"; the Gold Fish is worth {fish.dollarValueCurrent:0.##} of {fish.dollarValueOriginal:0.##}"
        + (fish.physGrabObject.dead ? ", broken" : ""));
}
