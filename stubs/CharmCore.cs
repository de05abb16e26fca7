/*
 * Replacement for CharmCore, the maker's charm framework mod, which cannot be had here: the Charm
 * base class with its settings, carrying, requests to the host and wear, and the registry that
 * binds a charm's settings and tells it of host requests and level ends.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Pockets.Api;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CharmCore.Api
{
    public sealed class CharmSetting
    {
        private readonly string key;
        private readonly float defaultValue;
        private readonly float min;
        private readonly float max;
        private ConfigEntry<float> entry;

        internal CharmSetting(string key, float defaultValue, float min, float max, string description)
        {
            this.key = key;
            this.defaultValue = defaultValue;
            this.min = min;
            this.max = max;
            Description = description;
        }

        internal string Description { get; set; }

        /// <summary>The bound value held to [min, max]; the default before the charm is registered.</summary>
        public float Value => entry == null ? defaultValue : Math.Clamp(entry.Value, min, max);

        internal void Bind(ConfigFile config, string section) => entry = config.Bind(section, key, defaultValue, Description);
    }

    public abstract class Charm
    {
        private readonly string description;
        private readonly List<CharmSetting> settings = new List<CharmSetting>();
        private readonly CharmSetting wear;
        private ConfigEntry<bool> debugMode;

        protected Charm(string id, string displayName, float defaultWearPercent, string description, string prefabName)
        {
            Id = id;
            DisplayName = displayName;
            PrefabName = prefabName;
            this.description = description;
            wear = AddSetting("WearPercent", defaultWearPercent, 0f, 100f, null);
        }

        internal string Id { get; }
        internal string DisplayName { get; }
        internal string PrefabName { get; }
        public virtual string Description => description;

        protected string WearDescription
        {
            get => wear.Description;
            set => wear.Description = value;
        }

        protected float WearPercent => wear.Value;
        protected bool DebugMode => debugMode != null && debugMode.Value;

        /// <summary>The local player carries this charm.</summary>
        protected bool IsActive => CharmsApi.CarriedBy(PlayerAvatar.instance, this).Count > 0;

        protected CharmSetting AddSetting(string key, float defaultValue, float min, float max, string description)
        {
            var setting = new CharmSetting(key, defaultValue, min, max, description);
            settings.Add(setting);
            return setting;
        }

        /// <summary>Runs OnHostRequest on the host, from the local player: at once there, by an event from a client.</summary>
        protected void SendToHost(string action, params object[] args)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                OnHostRequest(PlayerAvatar.instance, action, args);
                return;
            }
            PhotonNetwork.RaiseEvent(
                CharmsApi.RequestEventCode,
                new object[] { Id, action, PlayerAvatar.instance.photonView.ViewID, args },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                SendOptions.SendReliable);
        }

        protected internal virtual void OnLevelEnded()
        {
        }

        protected internal abstract void OnHostRequest(PlayerAvatar sender, string action, object[] args);

        protected void LogDebug(string message) => CharmsApi.Log.LogDebug(message);

        /// <summary>The valuable loses that percent of its original value, and breaks when it cannot pay it.</summary>
        protected void WearValuable(ValuableObject valuable, float percent)
        {
            float loss = valuable.dollarValueOriginal * percent / 100f;
            if (valuable.dollarValueCurrent < loss)
            {
                valuable.dollarValueCurrent = 0f;
                valuable.physGrabObject.dead = true;
                return;
            }
            valuable.dollarValueCurrent -= loss;
        }

        internal void Bind(ConfigFile config)
        {
            foreach (CharmSetting setting in settings)
            {
                setting.Bind(config, Id);
            }
            debugMode = config.Bind(Id, "DebugMode", false, "Logs every roll of this charm.");
        }
    }

    public static class CharmsApi
    {
        internal const byte RequestEventCode = 177;
        internal static readonly ManualLogSource Log = new ManualLogSource("CharmCore");
        private static readonly Dictionary<string, Charm> Charms = new Dictionary<string, Charm>();

        static CharmsApi()
        {
            PhotonNetwork.AddCallbackTarget(new HostRequests());
            SemiFunc.LevelEnded += () =>
            {
                foreach (Charm charm in Charms.Values)
                {
                    charm.OnLevelEnded();
                }
            };
        }

        public static void Register(Charm charm, ConfigFile config)
        {
            charm.Bind(config);
            Charms[charm.Id] = charm;
            Log.LogInfo("Registered " + charm.DisplayName + ": " + charm.Description);
        }

        /// <summary>The unbroken valuables of this charm's prefab in the player's pockets, in the order pocketed.</summary>
        public static IReadOnlyList<ValuableObject> CarriedBy(PlayerAvatar player, Charm charm) =>
            PocketsApi.Carried(player)
                .Where(valuable => valuable.name.Replace("(Clone)", string.Empty).Trim() == charm.PrefabName && !valuable.physGrabObject.dead)
                .ToList();

        /// <summary>On the host: a client's request, sent by Charm.SendToHost.</summary>
        private sealed class HostRequests : IOnEventCallback
        {
            public void OnEvent(EventData photonEvent)
            {
                if (photonEvent.Code != RequestEventCode || !(photonEvent.CustomData is object[] request)
                    || !Charms.TryGetValue((string)request[0], out Charm charm))
                {
                    return;
                }
                PlayerAvatar sender = PhotonView.Find((int)request[2]).GetComponent<PlayerAvatar>();
                charm.OnHostRequest(sender, (string)request[1], (object[])request[3]);
            }
        }
    }
}
