/*
 * The loader's and the game's part of the example, which the tests share: it loads the plugin as
 * BepInEx does, and sets up what the game would: the effect assets, the local player, valuables
 * placed in the level from their prefabs in Resources, level geometry, and a player's discovery.
 */
using CharmGoldFish;
using Photon.Pun;
using System.Linq;
using UnityEngine;

public static class Host
{
    private static int lastViewId;

    public static CharmGoldFishPlugin Plugin { get; private set; }
    public static Sound Effects => AssetManager.instance.soundUnequip;

    /// <summary>As the loader does: a GameObject with the plugin added, whose Awake then runs.</summary>
    public static void Load()
    {
        Plugin = new GameObject("BepInEx_Manager").AddComponent<CharmGoldFishPlugin>();
        AssetManager.instance = new GameObject("Asset Manager").AddComponent<AssetManager>();
        AssetManager.instance.prefabTeleportEffect = new GameObject("Teleport Effect");
        AssetManager.instance.soundUnequip = new Sound();
    }

    /// <summary>The local player's avatar.</summary>
    public static PlayerAvatar Join()
    {
        var player = new GameObject("Player");
        PlayerAvatar avatar = player.AddComponent<PlayerAvatar>();
        avatar.photonView = player.AddComponent<PhotonView>();
        avatar.photonView.ViewID = ++lastViewId;
        return PlayerAvatar.instance = avatar;
    }

    /// <summary>
    /// A valuable placed in the level from its prefab under "Valuables/size folder/name", made on
    /// first use: a body 0.5 high whose centre is 0.2 above its transform, in a larger trigger.
    /// </summary>
    public static ValuableObject Spawn(string sizeFolder, string name, float value, Vector3 position)
    {
        string path = "Valuables/" + sizeFolder + "/" + name;
        GameObject prefab = Resources.Load<GameObject>(path);
        if (prefab == null)
        {
            prefab = new GameObject(name) { layer = LayerMask.NameToLayer("PhysGrabObject") };
            prefab.AddComponent<PhysGrabObject>();
            Collider body = prefab.AddComponent<Collider>();
            body.center = new Vector3(0f, 0.2f, 0f);
            body.size = new Vector3(0.4f, 0.5f, 0.4f);
            prefab.AddComponent<Collider>().isTrigger = true;
            prefab.AddComponent<PhotonView>();
            prefab.AddComponent<ValuableObject>();
            Resources.Put(path, prefab);
        }
        var valuable = Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<ValuableObject>();
        valuable.GetComponent<PhotonView>().ViewID = ++lastViewId;
        valuable.dollarValueOriginal = value;
        valuable.dollarValueCurrent = value;
        return valuable;
    }

    /// <summary>Level geometry: a box on the Default layer.</summary>
    public static void Shelf(Vector3 position, Vector3 size)
    {
        var shelf = new GameObject("Shelf");
        shelf.transform.position = position;
        shelf.AddComponent<Collider>().size = size;
    }

    /// <summary>The local player discovers the valuable; returns the copy that this made, or null.</summary>
    public static ValuableObject Discover(ValuableObject valuable)
    {
        ValuableObject[] before = Object.FindObjectsOfType<ValuableObject>();
        valuable.Discover(ValuableDiscoverGraphic.State.Discovered);
        return Object.FindObjectsOfType<ValuableObject>().Except(before).FirstOrDefault();
    }
}
