/*
 * Stand-in for the game's own types, which are not rebuilt here: levels, valuables and their
 * discovery, the local player's avatar, the effect assets, and a sound that only counts its plays.
 */
using Photon.Pun;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class SemiFunc
{
    private static bool level;

    /// <summary>Levels since the start; a valuable is discovered once in each.</summary>
    internal static int Levels { get; private set; }

    /// <summary>What CharmCore hears when the host ends a level.</summary>
    internal static event Action LevelEnded;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    public static bool RunIsLevel() => level;

    /// <summary>The host's part: starts the next level.</summary>
    public static void StartLevel()
    {
        level = true;
        Levels++;
    }

    /// <summary>The host's part: ends the level being played.</summary>
    public static void EndLevel()
    {
        level = false;
        LevelEnded?.Invoke();
    }
}

public class ValuableDiscoverGraphic
{
    public enum State { Discovered, Reminder }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool dead;
    public float indestructibleSeconds;

    public void OverrideIndestructible(float seconds) => indestructibleSeconds = seconds;
}

public class ValuableObject : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    private int valueOverride;
    private int discoveredIn;

    /// <summary>Once set, it is the valuable's value.</summary>
    public int dollarValueOverride
    {
        get => valueOverride;
        set
        {
            valueOverride = value;
            dollarValueOriginal = value;
            dollarValueCurrent = value;
        }
    }

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    /// <summary>True the first time in a level that the valuable is Discovered, and for the other states.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Discover(ValuableDiscoverGraphic.State _state)
    {
        if (_state != ValuableDiscoverGraphic.State.Discovered)
        {
            return true;
        }
        if (discoveredIn == SemiFunc.Levels)
        {
            return false;
        }
        discoveredIn = SemiFunc.Levels;
        return true;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public GameObject prefabTeleportEffect;
    public Sound soundUnequip;
}

/// <summary>The audio device is not rebuilt: a play is counted, and where it was.</summary>
public class Sound
{
    public int Plays { get; private set; }
    public Vector3 LastPosition { get; private set; }

    public void Play(Vector3 position, float volumeMultiplier, float falloffMultiplier, float offscreenVolumeMultiplier, float offscreenFalloffMultiplier)
    {
        Plays++;
        LastPosition = position;
    }
}
