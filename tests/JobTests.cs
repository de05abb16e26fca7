/*
 * One test for each job, through CharmGoldFishPlugin as the example loads it, then the branches
 * they rest on. The plugin, Harmony and the loopback room are loaded once; each test plays with a
 * new player and Gold Fish, in its own part of the level.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Pockets.Api;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace CharmGoldFish.Tests
{
    public class JobTests
    {
        /// <summary>
        /// The static constructor points Console at this writer, so the loading test can read the
        /// log lines written while the plugin loads.
        /// </summary>
        private static readonly StringWriter Log = new StringWriter();
        /// <summary>
        /// Holds every Photon event the Recorder receives. The flag is whether the receiving client
        /// was master client at that moment.
        /// </summary>
        private static readonly List<(byte Code, object Data, bool ToHost)> Events = new List<(byte, object, bool)>();
        /// <summary>
        /// Horizontal position of the current test's objects. Valuable moves it 10 units per call,
        /// and the expected copy and effect positions are built from it.
        /// </summary>
        private static float x;

        static JobTests()
        {
            // Removing the old config folder before loading makes the plugin write its settings
            // fresh, so the loading test sees the defaults.
            if (Directory.Exists("BepInEx"))
            {
                Directory.Delete("BepInEx", true);
            }
            // The console has to be redirected before Host.Load, or the load messages would go to
            // the real console.
            Console.SetOut(Log);
            Host.Load();
            PhotonNetwork.AddCallbackTarget(new Recorder());
        }

        /// <summary>Singleplayer, a level, a new player carrying a new Gold Fish, which it returns.</summary>
        private static ValuableObject Play(float chancePercent, float fishValue = 2000f)
        {
            // Binding the existing key returns the same entry, so setting Value changes the chance
            // used by this test only.
            Host.Plugin.Config.Bind("GoldFish", "DuplicateChancePercent", 20f, "").Value = chancePercent;
            PhotonNetwork.InRoom = false;
            SemiFunc.StartLevel();
            // The fish spawns at the current x but 10 units below, apart from the valuables that
            // tests discover.
            ValuableObject fish = Host.Spawn("02 Small", GoldFishCharm.PrefabName, fishValue, new Vector3(x, -10f, 0f));
            // Pocketing the fish on a newly joined player makes that player its carrier.
            PocketsApi.Pocket(Host.Join(), fish);
            return fish;
        }

        private static ValuableObject Valuable(float value) =>
            Host.Spawn("03 Medium", "Valuable Vase", value, new Vector3(x += 10f, 0.8f, 0f));

        [Fact]
        public void LoadingRegistersTheCharmWritesItsSettingsAndLogs()
        {
            string config = File.ReadAllText(Path.Combine("BepInEx", "config", CharmGoldFishPlugin.PluginGuid + ".cfg"));
            Assert.Contains("[GoldFish]", config);
            Assert.Contains("DuplicateChancePercent = 20", config);
            Assert.Contains("WearPercent = 100", config);
            Assert.Contains("DebugMode = false", config);
            Assert.Contains("[Info:CharmCore] Registered Gold Fish - Lucky Catch: 20% chance", Log.ToString());
            Assert.Contains("[Info:CharmGoldFish] CharmGoldFish 1.0.0 loaded!", Log.ToString());
        }

        [Fact]
        public void ALuckyCatchCopiesTheValuableBesideItAndTheFishPays()
        {
            ValuableObject fish = Play(100f);
            ValuableObject vase = Valuable(1234.9f);
            int plays = Host.Effects.Plays;

            ValuableObject copy = Host.Discover(vase);

            // The copy value is truncated from 1234.9 to 1234. The copy sits 0.65 above the vase
            // (0.8 to 1.45) and the effect 0.2 above the copy. With the default 100% wear, the
            // fish pays the full 1234: 2000 − 1234 = 766.
            Assert.Equal(1234f, copy.dollarValueCurrent);
            Assert.Equal(new Vector3(x, 1.45f, 0f).ToString(), copy.transform.position.ToString());
            Assert.Equal(plays + 1, Host.Effects.Plays);
            Assert.Equal(new Vector3(x, 1.65f, 0f).ToString(), Host.Effects.LastPosition.ToString());
            Assert.Equal(766.0, fish.dollarValueCurrent, 2);
            // After one roll, neither the original nor its copy rolls again in this level.
            Assert.Null(Host.Discover(vase));
            Assert.Null(Host.Discover(copy));
        }

        [Fact]
        public void AClientsDiscoveryIsCopiedByTheHostAndShownToTheOthers()
        {
            Play(100f);
            ValuableObject vase = Valuable(500f);
            int viewId = vase.GetComponent<PhotonView>().ViewID;
            Events.Clear();
            // In a room this side acts as a client. It asks the host to copy the vase, whose view
            // ID is the first argument at index 3 of the request. The host then broadcasts the
            // effect position.
            PhotonNetwork.InRoom = true;

            ValuableObject copy = Host.Discover(vase);

            PhotonNetwork.InRoom = false;
            Assert.Contains(Events, e => e.ToHost && e.Data is object[] request && request[3] is object[] args && args[0].Equals(viewId));
            Assert.NotEqual(0, copy.GetComponent<PhotonView>().ViewID);
            Assert.NotEqual(viewId, copy.GetComponent<PhotonView>().ViewID);
            Assert.Contains(Events, e => e.Code == CopyEffect.EventCode && !e.ToHost && e.Data.ToString() == new Vector3(x, 1.65f, 0f).ToString());
        }

        [Fact]
        public void AValuableRolledOnTheLastLevelRollsAgainOnTheNext()
        {
            Play(100f);
            ValuableObject vase = Valuable(300f);
            Assert.NotNull(Host.Discover(vase));

            // Ending the level and starting a new one clears the claims, so the same vase rolls
            // again.
            SemiFunc.EndLevel();
            SemiFunc.StartLevel();

            Assert.NotNull(Host.Discover(vase));
        }

        [Fact]
        public void NoRollWithoutChanceFishLevelOrALooseLiveValuable()
        {
            // Cases in order: zero chance, a second joined player, an ended level, a pocketed
            // valuable, and a dead one.
            Play(0f);
            Assert.Null(Host.Discover(Valuable(500f)));

            Play(100f);
            Host.Join();
            Assert.Null(Host.Discover(Valuable(500f)));

            Play(100f);
            SemiFunc.EndLevel();
            Assert.Null(Host.Discover(Valuable(500f)));

            Play(100f);
            ValuableObject pocketed = Valuable(500f);
            PocketsApi.Pocket(PlayerAvatar.instance, pocketed);
            Assert.Null(Host.Discover(pocketed));

            ValuableObject dead = Valuable(500f);
            dead.physGrabObject.dead = true;
            Assert.Null(Host.Discover(dead));
            dead.physGrabObject.dead = false;
            int valuables = UnityEngine.Object.FindObjectsOfType<ValuableObject>().Length;
            // Once revived, the same valuable reported directly produces one more valuable, so the
            // dead flag alone blocked the copy.
            CharmGoldFishPlugin.Charm.ReportDiscovery(dead);
            Assert.Equal(valuables + 1, UnityEngine.Object.FindObjectsOfType<ValuableObject>().Length);
        }

        [Fact]
        public void ABlockedSpotSendsTheCopyToTheNextDirection()
        {
            Play(100f);
            ValuableObject shelved = Valuable(500f);
            // A shelf around (x, 1.5) blocks the spot above the vase, so the copy moves to x +
            // 0.55 at the vase's height. An existing vase in that spot has the same effect.
            Host.Shelf(new Vector3(x, 1.5f, 0f), new Vector3(1f, 0.1f, 1f));
            Assert.Equal(new Vector3(x + 0.55f, 0.8f, 0f).ToString(), Host.Discover(shelved).transform.position.ToString());

            ValuableObject crowded = Valuable(500f);
            Host.Spawn("03 Medium", "Valuable Vase", 500f, new Vector3(x, 1.45f, 0f));
            Assert.Equal(new Vector3(x + 0.55f, 0.8f, 0f).ToString(), Host.Discover(crowded).transform.position.ToString());
        }

        [Fact]
        public void AFishThatCannotPayBreaksAndIsNoLongerCarried()
        {
            ValuableObject fish = Play(100f, 1000f);
            // The copy (300) costs more than the fish's current 200. The copy is still made, but
            // the fish dies at 0 and later discoveries no longer roll.
            fish.dollarValueCurrent = 200f;

            Assert.NotNull(Host.Discover(Valuable(300f)));

            Assert.True(fish.physGrabObject.dead);
            Assert.Equal(0f, fish.dollarValueCurrent);
            Assert.Null(Host.Discover(Valuable(300f)));
        }

        [Fact]
        public void TheCopyEffectIgnoresOtherEvents()
        {
            int plays = Host.Effects.Plays;
            // Events are ignored if the code is wrong or if the right code carries a payload that
            // is not a position.
            PhotonNetwork.RaiseEvent(1, Vector3.one, new RaiseEventOptions(), SendOptions.SendReliable);
            PhotonNetwork.RaiseEvent(CopyEffect.EventCode, "no position", new RaiseEventOptions(), SendOptions.SendReliable);
            Assert.Equal(plays, Host.Effects.Plays);
        }

        /// <summary>
        /// Registered once in the static constructor and shared by all tests. Tests clear Events
        /// before relying on it.
        /// </summary>
        private sealed class Recorder : IOnEventCallback
        {
            public void OnEvent(EventData photonEvent) =>
                Events.Add((photonEvent.Code, photonEvent.CustomData, PhotonNetwork.IsMasterClient));
        }
    }
}
