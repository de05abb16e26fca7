/*
 * Turns the first discovery of a valuable into one chance, decided on the host, to duplicate it,
 * paid for by the Gold Fish the discoverer carries. Awake registers the charm, hooks the network
 * effect and applies the Harmony patches. The discovery patch then calls ReportDiscovery on every
 * machine, which forwards the valuable to the host. There OnHostRequest claims it, rolls, copies
 * it through ValuableCopier, shows CopyEffect on all clients and wears the fish. The set of
 * already rolled valuables is the only state shared across calls, and it lasts until the level
 * ends.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using CharmCore.Api;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CharmGoldFish
{
    /// <summary>
    /// Gold Fish: lucky carry. Each distinct valuable its holder is the first to
    /// discover gets one roll; on a win a copy of that valuable appears, the Gold Fish
    /// is the cost. Needs CharmCore and Pockets.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.miderix.Pockets", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.miderix.CharmCore", BepInDependency.DependencyFlags.HardDependency)]
    public class CharmGoldFishPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// PluginGuid also names the Harmony instance below, so the patches applied here are
        /// grouped under this id.
        /// </summary>
        public const string PluginGuid = "com.miderix.CharmGoldFish";
        public const string PluginName = "CharmGoldFish";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// A single instance lives as long as the plugin; Awake registers it once as a Photon
        /// callback target and nothing removes it.
        /// </summary>
        private readonly CopyEffect copyEffect = new CopyEffect();

        internal static ManualLogSource Logger { get; private set; }
        internal static GoldFishCharm Charm { get; private set; }

        private void Awake()
        {
            // Never parent this plugin's GameObject under the game's
            // scene singletons, and hide it from the scene hierarchy.
            Logger = base.Logger;
            gameObject.transform.parent = null;
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // Created before PatchAll below: the Discover postfix reads Charm, so patching first
            // could let a discovery reach a null charm.
            Charm = new GoldFishCharm();
            CharmsApi.Register(Charm, Config);

            // The effect event reaches the other players through a permanently registered
            // photon callback, on their machines too.
            PhotonNetwork.AddCallbackTarget(copyEffect);

            // PatchAll scans this assembly for [HarmonyPatch] classes, which is how the Discover
            // postfix gets applied.
            new Harmony(PluginGuid).PatchAll();
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded!");
        }
    }

    /// <summary>
    /// The client-to-client event through which every client shows the copy in-game:
    /// inside a room the host sends it, and the sender plays locally too. The
    /// payload is a position.
    /// </summary>
    internal sealed class CopyEffect : IOnEventCallback
    {
        /// <summary>
        /// The Photon event code that OnEvent filters on; the sender and the receivers must use the
        /// same value.
        /// </summary>
        internal const byte EventCode = 186;

        /// <summary>
        /// Multiplier on the teleport effect prefab's scale, so 2 draws it at twice its size.
        /// </summary>
        private const float Scale = 2f;

        /// <summary>
        /// Plays on this machine first, then broadcasts the position to the others only when this
        /// machine is the master client in a multiplayer room. In singleplayer the local play is
        /// all that happens, and a non-host calling Show would only see it itself.
        /// </summary>
        internal static void Show(Vector3 position)
        {
            Play(position);
            if (SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient)
            {
                // ReceiverGroup.Others keeps the event from coming back to the sender, which
                // already played it above; reliable sending makes Photon resend it if it is lost.
                PhotonNetwork.RaiseEvent(
                    EventCode,
                    position,
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                    SendOptions.SendReliable);
            }
        }

        /// <summary>
        /// Every Photon event reaches this callback, so any other code, or a payload that is not a
        /// Vector3, is ignored.
        /// </summary>
        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code != EventCode || !(photonEvent.CustomData is Vector3 position))
            {
                return;
            }
            Play(position);
        }

        private static void Play(Vector3 position)
        {
            // Returns without an effect while the AssetManager singleton is not set.
            var assets = AssetManager.instance;
            if (assets == null)
            {
                return;
            }
            // Reuses the teleport effect prefab and the unequip sound as the copy's firework;
            // nothing here destroys the spawned effect object.
            GameObject firework = UnityEngine.Object.Instantiate(
                assets.prefabTeleportEffect, position, Quaternion.identity);
            firework.transform.localScale = Vector3.one * Scale;
            assets.soundUnequip.Play(position, 1f, 1f, 1f, 1f);
        }
    }

    /// <summary>
    /// The carried charm. On a win the host makes a copy of the valuable worth the valuable's
    /// current value, and the Gold Fish pays for it: its value loss is a percentage of
    /// what the copy is worth (WearPercent, default 100%, broken when it cannot pay).
    /// </summary>
    internal sealed class GoldFishCharm : Charm
    {
        internal const string PrefabName = "Valuable Museum GoldFish";
        /// <summary>
        /// The action name shared by ReportDiscovery, which sends it, and OnHostRequest, which
        /// filters on it; both ends must match.
        /// </summary>
        private const string DiscoveredAction = "discovered";

        /// <summary>
        /// Counters used only by the debug log; unlike rolled they are never reset, so they cover
        /// every level since the plugin loaded.
        /// </summary>
        private int rolls;
        private int wins;

        // The only thing this charm ever remembers is which valuables were already rolled
        // on; nothing is written to the save file.
        private readonly Domain.RolledValuables rolled = new Domain.RolledValuables();
        /// <summary>
        /// One generator per charm; NextDouble gives a roll in [0, 1) that LuckyCatchMath.Wins
        /// scales to percent.
        /// </summary>
        private readonly System.Random random = new System.Random();

        internal GoldFishCharm()
            : base("GoldFish", "Gold Fish - Lucky Catch", 100f, null, PrefabName)
        {
            WearDescription = "How much of a copy's value the Gold Fish pays for making it, in percent (0 to 100). 100 = the fish loses exactly the value that was created; it breaks when it cannot pay.";
            // Range 0 to 100, default 20; Description reads the current Value each time, so the
            // text follows changes to the setting.
            DuplicateChancePercent = AddSetting("DuplicateChancePercent", 20f, 0f, 100f,
                "Chance, in percent (0 to 100), that a valuable you are the first to discover is duplicated. 0 = never, 100 = always.");
        }

        internal CharmSetting DuplicateChancePercent { get; }

        public override string Description =>
            Domain.LuckyCatchText.Describe(DuplicateChancePercent.Value, WearPercent);

        /// <summary>
        /// The first discovery of a valuable, reported by the patch below on every
        /// machine: only the holder of the Gold Fish files it, and then it goes to the host.
        /// </summary>
        internal void ReportDiscovery(ValuableObject valuable)
        {
            // Does nothing outside a level, for a null valuable, or when IsActive is false on this
            // machine.
            if (!IsActive || valuable == null || !SemiFunc.RunIsLevel())
            {
                return;
            }
            // The host or a singleplayer game can hand over the object itself. A client sends the
            // PhotonView id instead, which Resolve turns back into the valuable on the host, and a
            // valuable without a PhotonView is dropped.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                SendToHost(DiscoveredAction, valuable);
                return;
            }
            PhotonView view = valuable.GetComponent<PhotonView>();
            if (view != null)
            {
                SendToHost(DiscoveredAction, view.ViewID);
            }
        }

        protected override void OnLevelEnded()
        {
            // Only the rolled set is forgotten at the end of a level; the rolls and wins counters
            // carry on.
            rolled.Clear();
        }

        // The host ----------------------------------------------------------

        protected override void OnHostRequest(PlayerAvatar sender, string action, object[] args)
        {
            // The host role and the level are checked again here, since a request can come from
            // any client.
            if (action != DiscoveredAction || args.Length < 1 || !SemiFunc.RunIsLevel()
                || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            ValuableObject valuable = Resolve(args[0]);
            // Dead or pocketed valuables get no roll and are not claimed, so a later discovery can
            // still roll for them.
            if (valuable == null || valuable.physGrabObject == null
                || valuable.physGrabObject.dead || Pockets.Api.PocketsApi.IsPocketed(valuable))
            {
                return;
            }
            // One roll per valuable per level, whoever discovers it and however often.
            if (!rolled.TryClaim(valuable.GetInstanceID()))
            {
                if (DebugMode)
                {
                    LogDebug("Lucky Catch: " + valuable.name + " already had its chance; no roll");
                }
                return;
            }

            // Example: a chance of 20 with a roll of 0.137 gives 13.7, below 20, so a copy is
            // made; a roll of 0.2 gives 20, which is not below 20, so none is.
            float chance = DuplicateChancePercent.Value;
            double roll = random.NextDouble();
            bool won = Domain.LuckyCatchMath.Wins(chance, roll);
            rolls++;
            if (won)
            {
                wins++;
            }
            if (DebugMode)
            {
                LogDebug(string.Format(
                    "Lucky Catch roll #{0}: {1} (value {2:0}) rolled {3:0.00}, needs below {4:0.##} -> {5} (copies won since the game started: {6} of {7})",
                    rolls, valuable.name, valuable.dollarValueCurrent,
                    roll * 100.0, chance, won ? "COPY" : "no copy", wins, rolls));
            }
            if (!won)
            {
                return;
            }

            // The copy is paid for by the Gold Fish the sender carries.
            IReadOnlyList<ValuableObject> carried = CharmsApi.CarriedBy(sender, this);
            // Example: a valuable now worth 1234.9 gets a copy worth 1234; one worth less than 1
            // gives 0, so no copy is made.
            int copyValue = Domain.LuckyCatchMath.CopyValue(valuable.dollarValueCurrent);
            // Without a carried Gold Fish or a copy worth at least 1, nothing is made and the fish
            // is not worn, but the valuable stays claimed.
            if (carried.Count == 0 || copyValue == 0)
            {
                LogDebug("Lucky Catch: nothing to copy (Gold Fish carried: " + carried.Count
                         + ", copy value " + copyValue + ")");
                return;
            }
            // When the sender carries several Gold Fish, only the first in the list pays.
            ValuableObject goldFish = carried[0];
            // TryCopy sets position even when it fails; on success it is the free spot where the
            // copy's body centre lands, and the effect is shown there.
            ValuableObject copy = ValuableCopier.TryCopy(valuable, copyValue, out Vector3 position);
            if (copy == null)
            {
                LogDebug("Lucky Catch: " + valuable.name + " cannot be copied; the Gold Fish pays nothing");
                return;
            }
            // The copy is never a lucky catch itself.
            rolled.TryClaim(copy.GetInstanceID());

            CopyEffect.Show(position);
            // Example: a copy worth 500, a fish originally worth 2000 and WearPercent 100 give 500
            // * 100 / 2000 = 25% wear; at WearPercent 50 the wear is 12.5%.
            float damage = Domain.LuckyCatchMath.WearForCopy(copyValue, goldFish.dollarValueOriginal, WearPercent);
            LogDebug(string.Format(
                "Lucky Catch: copied {0} (value {1}) at {2}; the Gold Fish (value {3:0} of {4:0}) wears {5:0.##}%",
                valuable.name, copyValue, position,
                goldFish.dollarValueCurrent, goldFish.dollarValueOriginal, damage));
            // Applies the computed percentage through the base charm's WearValuable.
            WearValuable(goldFish, damage);
        }

        /// <summary>
        /// Accepts the two forms that ReportDiscovery sends: the object itself from the host or a
        /// singleplayer game, or a PhotonView id from clients. Anything else, or an id whose view
        /// no longer exists, yields null.
        /// </summary>
        private static ValuableObject Resolve(object argument)
        {
            if (argument is ValuableObject direct)
            {
                return direct;
            }
            if (argument is int viewId)
            {
                PhotonView view = PhotonView.Find(viewId);
                return view == null ? null : view.GetComponent<ValuableObject>();
            }
            return null;
        }
    }

    /// <summary>
    /// Makes the copy on the host: a fresh valuable of the same object, placed in a
    /// free spot beside the original and worth the given value.
    /// </summary>
    internal static class ValuableCopier
    {
        // The asset size folders ValuableDirector picks from.
        private static readonly string[] SizeFolders =
        {
            "01 Tiny", "02 Small", "03 Medium", "04 Big", "05 Wide", "06 Tall", "07 Very Tall"
        };

        /// <summary>
        /// Clearance in world units added beyond the original's size in each direction tried.
        /// </summary>
        private const float Gap = 0.15f;
        /// <summary>
        /// Seconds the original stays indestructible while the copy appears beside it.
        /// </summary>
        private const float ProtectSeconds = 2f;

        /// <summary>
        /// Returns null when no prefab of that name exists in any size folder, or when the spawned
        /// object has no ValuableObject.
        /// </summary>
        internal static ValuableObject TryCopy(ValuableObject original, int value, out Vector3 position)
        {
            position = original.transform.position;

            // Same object, any size folder: the level name carries no size.
            string objectName = original.gameObject.name.Replace("(Clone)", string.Empty).Trim();
            string resource = null;
            GameObject prefab = null;
            // Folders are tried in array order and the first match wins.
            foreach (string folder in SizeFolders)
            {
                string path = "Valuables/" + folder + "/" + objectName;
                prefab = Resources.Load<GameObject>(path);
                if (prefab != null)
                {
                    resource = path;
                    break;
                }
            }
            if (resource == null || prefab == null)
            {
                return null;
            }

            // Example: bounds centred at (0,1,0), 0.5 high, transform at (0,0.8,0), spot above
            // free. The spot is (0,1.65,0), the offset (0,0.65,0), so the copy's transform goes to
            // (0,1.45,0).
            Bounds bounds = BoundsOf(original);
            position = FreeSpot(bounds);
            Vector3 offset = position - bounds.center;
            Vector3 spot = original.transform.position + offset;

            // The original being copied from must not be hurt by its own duplicator.
            original.physGrabObject.OverrideIndestructible(ProtectSeconds);

            // Networked valuables are created by the master client with room
            // instantiation; singleplayer holds the only machine that runs the roll.
            GameObject created = SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject(
                    resource, spot, original.transform.rotation)
                : UnityEngine.Object.Instantiate(
                    prefab, spot, original.transform.rotation);
            // The original stays protected for ProtectSeconds even when creation fails here.
            var copy = created == null ? null : created.GetComponent<ValuableObject>();
            if (copy == null)
            {
                return null;
            }
            // Sets the copy's value to the amount passed in, which is the original's current value
            // rounded down.
            copy.dollarValueOverride = value;
            return copy;
        }

        /// <summary>
        /// Bounds over the valuable's physical colliders only, ignoring the surrounding
        /// blend trigger which extends past the body.
        /// </summary>
        private static Bounds BoundsOf(ValuableObject valuable)
        {
            // If no enabled solid collider exists, the result is a zero-size box at the transform
            // position, and FreeSpot then tries spots just Gap away.
            var bounds = new Bounds(valuable.transform.position, Vector3.zero);
            bool found = false;
            foreach (Collider collider in valuable.GetComponentsInChildren<Collider>())
            {
                if (collider.isTrigger || !collider.enabled)
                {
                    continue;
                }
                if (found)
                {
                    bounds.Encapsulate(collider.bounds);
                }
                else
                {
                    // The first collider's bounds replace the starting box, so the transform
                    // position itself is not folded into the union.
                    bounds = collider.bounds;
                    found = true;
                }
            }
            return bounds;
        }

        /// <summary>
        /// The first direction with a clear sightline back to the original and no other
        /// physics object where the copy would appear.
        /// </summary>
        private static Vector3 FreeSpot(Bounds bounds)
        {
            // Candidates in the order up, right, left, forward, back, each a full size plus Gap
            // away along the world axes, so the copy does not overlap the original.
            Vector3 size = bounds.size;
            Vector3 up = bounds.center + Vector3.up * (size.y + Gap);
            Vector3[] spots =
            {
                up,
                bounds.center + Vector3.right * (size.x + Gap),
                bounds.center + Vector3.left * (size.x + Gap),
                bounds.center + Vector3.forward * (size.z + Gap),
                bounds.center + Vector3.back * (size.z + Gap)
            };

            // World and level geometry only: another valuable is caught by the overlap
            // test below, knocking over the tower that holds the original is not wanted.
            int walls = LayerMask.GetMask("Default");
            // The occupancy test also counts grabbable objects, so a spot holding another valuable
            // is rejected.
            int blocking = LayerMask.GetMask(
                "Default", "PhysGrabObject", "PhysGrabObjectHinge", "StaticGrabObject");
            foreach (Vector3 spot in spots)
            {
                // A wall between the original's centre and the spot rules the spot out, so the
                // copy never appears behind geometry.
                if (Physics.Linecast(bounds.center, spot, walls, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                // The box uses 90% of the original's half-extents, aligned to the world, so
                // something only grazing its outer edge does not block the spot.
                if (Physics.CheckBox(spot, bounds.extents * 0.9f, Quaternion.identity,
                        blocking, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                return spot;
            }
            // When every candidate is blocked, the spot above is used anyway.
            return up;
        }
    }
}
