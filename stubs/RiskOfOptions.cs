// Stand-in for the options mod (namespace RiskOfOptions) and its in-game options menu: instead of
// drawing the menu, ModSettingsManager writes to the console what the menu would show.
using System;
using System.Globalization;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        /// <summary>
        /// Every method here ignores modGuid, which RiskOfOptions uses to file the option under its
        /// mod, and labels each line by modName alone.
        /// </summary>
        public static void SetModDescription(string description, string modGuid, string modName)
        {
            Show(modName, "descrição: " + description);
        }

        public static void SetModIcon(Sprite iconSprite, string modGuid, string modName)
        {
            Show(modName, "ícone de " + iconSprite.rect.width + " x " + iconSprite.rect.height);
        }

        public static void AddOption(StepSliderOption option, string modGuid, string modName)
        {
            StepSliderConfig c = option.Config;
            string value = string.Format(CultureInfo.InvariantCulture, c.FormatString, option.Entry.Value);
            Show(modName, string.Format(CultureInfo.InvariantCulture,
                "{0} / {1} = {2} (controle deslizante de {3} a {4}, passo {5})",
                option.Entry.Section, option.Entry.Key, value, c.min, c.max, c.increment));
        }

        public static void AddOption(CheckBoxOption option, string modGuid, string modName)
        {
            Show(modName, option.Entry.Section + " / " + option.Entry.Key + " = " + option.Entry.Value
                + " (caixa de seleção)");
        }

        private static void Show(string modName, string line)
        {
            Console.WriteLine("[Menu de opções] " + modName + " - " + line);
        }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class StepSliderConfig
    {
        public float min;
        public float max;
        public float increment;
        public string FormatString = "{0}";
    }
}

namespace RiskOfOptions.Options
{
    public class StepSliderOption
    {
        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config)
        {
            Entry = configEntry;
            Config = config;
        }

        public ConfigEntry<float> Entry { get; }
        public StepSliderConfig Config { get; }
    }

    public class CheckBoxOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry)
        {
            Entry = configEntry;
        }

        public ConfigEntry<bool> Entry { get; }
    }
}
