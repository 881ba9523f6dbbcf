/*
 * Plugin entry point. On load it creates the settings and resolves the doll countdown fields, and
 * only if that works does it patch DeathProjectile.Awake so new dolls get registered. Every frame
 * it advances DollTracker.Tick, and every half second it gives each HUD without a BarsDisplay one.
 * When a run is destroyed, the tracked dolls are cleared.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace ShowForgiveMeTimer
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(RiskOfOptionsCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.evleno.showforgivemetimer";
        public const string Name = "Show Forgive Me Timer";
        public const string Version = "1.0.2";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Settings Settings;

        private Harmony harmony;
        private float nextHudScan;

        private void Awake()
        {
            Log = Logger;
            Settings = new Settings(Config);

            // Without these fields there is no countdown to show, so the Awake patch is skipped
            // and no doll is ever registered.
            bool timed = DollTracker.Init();
            if (timed)
            {
                harmony = new Harmony(Guid);
                harmony.CreateClassProcessor(typeof(DeathProjectileAwakePatch)).Patch();
            }

            // The options menu hookup runs only when Risk of Options is loaded, matching the soft
            // dependency declared on the class.
            if (Chainloader.PluginInfos.ContainsKey(RiskOfOptionsCompat.Guid))
            {
                try
                {
                    RiskOfOptionsCompat.Register(Settings);
                }
                catch (System.Exception ex)
                {
                    // Best-effort: a version skew must never keep the whole
                    // plugin off.
                    Log.LogWarning("Não foi possível colocar as opções no menu do Risk of Options: " + ex.Message);
                }
            }

            // Doll instances never live past a run; drop the references then.
            Run.onRunDestroyGlobal += _ => DollTracker.Clear();

            Log.LogInfo(Name + " " + Version + " carregado.");
        }

        private void Update()
        {
            // Keep every doll's countdown current, even when no HUD is up yet.
            DollTracker.Tick();

            // Look for new HUDs twice a second.
            if (Time.unscaledTime < nextHudScan)
            {
                return;
            }
            // Unscaled time keeps the scan running while the game is paused or slowed.
            nextHudScan = Time.unscaledTime + 0.5f;

            System.Collections.ObjectModel.ReadOnlyCollection<HUD> huds = HUD.readOnlyInstanceList;
            for (int i = 0; i < huds.Count; i++)
            {
                HUD hud = huds[i];
                // This check keeps each HUD at one BarsDisplay, in line with its
                // DisallowMultipleComponent attribute.
                if (hud && !hud.GetComponent<BarsDisplay>())
                {
                    hud.gameObject.AddComponent<BarsDisplay>();
                }
            }
        }
    }
}
