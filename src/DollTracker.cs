using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace ShowForgiveMeTimer
{
    /// <summary>
    /// One "Forgive Me Please" doll, as seen by the HUD.
    /// </summary>
    internal sealed class TrackedDoll
    {
        public readonly DeathProjectile Doll;
        public readonly ProjectileController Controller;
        public readonly ProjectileStickOnImpact Stick;
        /// <summary>
        /// Order comes from nextOrder, which Clear never resets.
        /// </summary>
        public readonly int Order;

        public CharacterMaster OwnerMaster;

        /// <summary>True once the doll has been stuck at least once. Never resets.</summary>
        public bool EverStuck;

        /// <summary>The duration the countdown measures against: the time left when the doll was first stuck.</summary>
        public float FullLifetime;

        /// <summary>Seconds left.</summary>
        public float Remaining;

        /// <summary>True while a doll that was stuck is no longer stuck. The number freezes.</summary>
        public bool Paused;

        public TrackedDoll(DeathProjectile doll, int order)
        {
            Doll = doll;
            Order = order;
            Controller = doll.GetComponent<ProjectileController>();
            Stick = doll.GetComponent<ProjectileStickOnImpact>();
        }

        /// <summary>
        /// Unity's bool conversion is false once the doll object is destroyed.
        /// </summary>
        public bool Alive => Doll;
    }

    /// <summary>
    /// Everything the plugin knows about "Forgive Me Please" dolls:
    /// which ones exist, who threw them and how long each has left.
    /// </summary>
    internal static class DollTracker
    {
        private static readonly List<TrackedDoll> dolls = new List<TrackedDoll>();
        private static int nextOrder;

        // Found in Init(); read every tick to compute the time left.
        private static AccessTools.FieldRef<DeathProjectile, float> durationRef;
        private static AccessTools.FieldRef<DeathProjectile, float> fixedAgeRef;

        /// <summary>True when the countdown fields were found.</summary>
        public static bool Ready { get; private set; }

        /// <summary>Every tracked doll. Caller must be on the main thread.</summary>
        public static IReadOnlyList<TrackedDoll> All => dolls;

        /// <summary>
        /// Resolves the duration/fixedAge fields. On failure the countdown
        /// stays off.
        /// </summary>
        public static bool Init()
        {
            try
            {
                FieldInfo duration = AccessTools.Field(typeof(DeathProjectile), "duration");
                FieldInfo fixedAge = AccessTools.Field(typeof(DeathProjectile), "fixedAge");

                // The type check is needed because FieldRefAccess is typed as float and would fail
                // on any other field type.
                if (duration == null || fixedAge == null
                    || duration.FieldType != typeof(float)
                    || fixedAge.FieldType != typeof(float))
                {
                    Plugin.Log.LogError("Não achei os campos 'duration'/'fixedAge' do Forgive Me Please. O jogo pode ter mudado; o cronômetro ficará desligado.");
                    // When Ready is false, Tick only prunes dead dolls, and Plugin does not
                    // install the Awake patch.
                    return Ready = false;
                }

                durationRef = AccessTools.FieldRefAccess<DeathProjectile, float>(duration);
                fixedAgeRef = AccessTools.FieldRefAccess<DeathProjectile, float>(fixedAge);
                return Ready = true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("Falha ao preparar o cronômetro: " + ex);
                return Ready = false;
            }
        }

        public static void Register(DeathProjectile doll)
        {
            if (!doll)
            {
                return;
            }

            // Never track a doll twice.
            for (int i = 0; i < dolls.Count; i++)
            {
                if (dolls[i].Doll == doll)
                {
                    return;
                }
            }

            dolls.Add(new TrackedDoll(doll, nextOrder++));
        }

        /// <summary>
        /// Refreshes every tracked doll. Caller must be on the main thread.
        /// </summary>
        public static void Tick()
        {
            // Walking backwards keeps RemoveAt from skipping the next element.
            for (int i = dolls.Count - 1; i >= 0; i--)
            {
                if (!dolls[i].Alive)
                {
                    dolls.RemoveAt(i);
                }
            }

            if (!Ready)
            {
                return;
            }

            // Tick runs from Update but passes the physics step, because the countdown fields
            // advance in fixed steps.
            float dt = Time.fixedDeltaTime;

            for (int i = 0; i < dolls.Count; i++)
            {
                TrackedDoll d = dolls[i];

                // The owner is searched again every tick until one is found, in case it is not set
                // when Awake runs.
                if (!d.OwnerMaster)
                {
                    d.OwnerMaster = FindOwner(d);
                }

                float fullLifetime = durationRef(d.Doll);
                float age = fixedAgeRef(d.Doll);
                float removalTime = d.Doll.removalTime;
                // A doll without ProjectileStickOnImpact counts as not stuck.
                bool stuck = d.Stick && d.Stick.stuck;

                if (fullLifetime <= 0f)
                {
                    d.Remaining = TimerMath.Remaining(fullLifetime, age, removalTime, dt);

                    if (!d.EverStuck)
                    {
                        d.EverStuck = true;
                        // FullLifetime stays at least 0.01 s even if the doll is first seen with
                        // nothing left.
                        d.FullLifetime = Mathf.Max(d.Remaining, 0.01f);
                    }
                    d.Paused = false;
                }
                else if (stuck)
                {
                    d.Remaining = TimerMath.Remaining(fullLifetime, age, removalTime, dt);

                    if (!d.EverStuck)
                    {
                        d.EverStuck = true;      // the first planting is the full lifetime
                        d.FullLifetime = Mathf.Max(d.Remaining, 0.01f);
                    }
                    d.Paused = false;
                }
                else if (d.EverStuck)
                {
                    // No longer stuck: freeze the number.
                    d.Paused = true;
                }
            }
        }

        public static void Clear()
        {
            dolls.Clear();
        }

        // ----------------------------------------------------------- helpers

        /// <summary>
        /// Which master threw this doll. The projectile's owner GameObject
        /// normally carries the body or the master. Falls back to any
        /// Deployable the projectile carries.
        /// </summary>
        private static CharacterMaster FindOwner(TrackedDoll d)
        {
            // The body's master is tried first, then a master on the owner itself, then the doll's
            // Deployable.
            GameObject owner = d.Controller ? d.Controller.owner : null;
            if (owner)
            {
                CharacterBody body = owner.GetComponent<CharacterBody>();
                if (body && body.master)
                {
                    return body.master;
                }

                CharacterMaster master = owner.GetComponent<CharacterMaster>();
                if (master)
                {
                    return master;
                }
            }

            Deployable dep = d.Doll.GetComponent<Deployable>();
            if (dep && dep.ownerMaster)
            {
                return dep.ownerMaster;
            }

            return null;
        }
    }

    /// <summary>
    /// Records every Forgive Me Please doll right after its own Awake.
    /// </summary>
    [HarmonyPatch(typeof(DeathProjectile), "Awake")]
    internal static class DeathProjectileAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(DeathProjectile __instance)
        {
            try
            {
                // A failure here must not escape into the doll's own Awake.
                DollTracker.Register(__instance);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(ex);
            }
        }
    }
}
