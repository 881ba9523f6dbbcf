// Stand-in for the game's own classes (namespaces RoR2, RoR2.UI and RoR2.Projectile), which only
// the game ships: plain holders of what the plug-in reads, with the doll's ageing as the plug-in's
// countdown expects it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TMPro;
using UnityEngine;

namespace RoR2
{
    public class Run : MonoBehaviour
    {
        public static event Action<Run> onRunDestroyGlobal;

        private void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
    }

    public class CharacterBody : MonoBehaviour
    {
        public CharacterMaster master;
    }

    public class Deployable : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public class HGTextMeshProUGUI : TextMeshProUGUI
    {
        public static TMP_FontAsset defaultLanguageFont;
    }
}

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        private static readonly List<HUD> instances = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instances.AsReadOnly();

        public CharacterMaster targetMaster;
        public EquipmentIcon[] equipmentIcons;

        private void Awake()
        {
            instances.Add(this);
        }

        private void OnDestroy()
        {
            instances.Remove(this);
        }
    }

    public class EquipmentIcon : MonoBehaviour
    {
        public TextMeshProUGUI stockText;
        public TextMeshProUGUI cooldownText;
        public bool displayAlternateEquipment;
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
    }

    public class ProjectileStickOnImpact : MonoBehaviour
    {
        public bool stuck;
    }

    public class DeathProjectile : MonoBehaviour
    {
        public float duration;
        public float fixedAge;
        public float removalTime;

        private ProjectileStickOnImpact stick;

        private void Awake()
        {
            stick = GetComponent<ProjectileStickOnImpact>();
        }

        // While stuck, each second of age takes one second off the duration. Once the duration is
        // spent, the doll ages toward removalTime, stuck or not, and then goes away.
        private void FixedUpdate()
        {
            if (duration > 0f)
            {
                if (!stick || !stick.stuck)
                {
                    return;
                }
                fixedAge += Time.fixedDeltaTime;
                if (fixedAge >= 1f)
                {
                    fixedAge = 0f;
                    duration -= 1f;
                }
                return;
            }

            fixedAge += Time.fixedDeltaTime;
            if (fixedAge >= removalTime)
            {
                Destroy(gameObject);
            }
        }
    }
}
