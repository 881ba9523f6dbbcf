/*
 * Adds this plugin's settings to the Risk of Options in-game menu: a description text, an icon
 * when the embedded image loads, a step slider for each of seven float entries and a checkbox for
 * each of two bool entries. Each option is filed under Plugin.Guid and Plugin.Name. Register takes
 * an already bound Settings. Each slider's bounds repeat that entry's AcceptableValueRange, so a
 * range changed in one file should be changed in the other.
 */
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace ShowForgiveMeTimer
{
    internal static class RiskOfOptionsCompat
    {
        public const string Guid = "com.rune580.riskofoptions";

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining |
            System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        public static void Register(Settings s)
        {
            ModSettingsManager.SetModDescription(
                "Uma barra vertical para cada boneco do Forgive Me Please (máximo de 3), " +
                "acima do ícone do equipamento (Q), com os segundos até ele sumir e " +
                "liberar a vaga para lançar outro. Ligue a Prévia para ajustar a posição.",
                Plugin.Guid, Plugin.Name);

            // A null result from LoadIcon fails the pattern, so no custom icon is set and the menu
            // goes on without one.
            if (LoadIcon() is Sprite icon)
                ModSettingsManager.SetModIcon(icon, Plugin.Guid, Plugin.Name);

            // Floats -> sliders, with the value spelled out as text.
            Step(s.HeightCm, 1f, 10f, 0.1f, "{0:0.0} cm");
            Step(s.GapAboveIconCm, 0f, 5f, 0.1f, "{0:0.0} cm");
            Step(s.GroupWidth, 0.5f, 2f, 0.05f, "{0:0%}");
            Step(s.BarThickness, 0.2f, 1f, 0.05f, "{0:0%}");
            Step(s.HorizontalOffsetCm, -5f, 5f, 0.1f, "{0:0.0} cm");
            Step(s.Opacity, 0.2f, 1f, 0.05f, "{0:0%}");
            Step(s.TextSize, 0.5f, 2f, 0.05f, "{0:0%}");

            ModSettingsManager.AddOption(new CheckBoxOption(s.ShowTenths), Plugin.Guid, Plugin.Name);
            ModSettingsManager.AddOption(new CheckBoxOption(s.Preview), Plugin.Guid, Plugin.Name);
        }

        /// <summary>
        /// Builds a slider bounded by min and max that moves in steps of increment and labels its
        /// value with format, then adds it for this plugin.
        /// </summary>
        private static void Step(ConfigEntry<float> entry, float min, float max,
            float increment, string format)
        {
            var cfg = new StepSliderConfig();
            cfg.min = min;
            cfg.max = max;
            cfg.increment = increment;
            cfg.FormatString = format;
            ModSettingsManager.AddOption(new StepSliderOption(entry, cfg),
                Plugin.Guid, Plugin.Name);
        }

        // Loads the embedded icon.png as a sprite, or null if it is missing or unreadable.
        private static Sprite LoadIcon()
        {
            try
            {
                using var stream = typeof(RiskOfOptionsCompat).Assembly
                    .GetManifestResourceStream("ShowForgiveMeTimer.icon.png");
                if (stream == null)
                    return null;

                var bytes = new byte[stream.Length];
                int total = 0;
                while (total < bytes.Length)
                {
                    // Stream.Read may return fewer bytes than asked for, so the loop keeps reading
                    // until the buffer is full or the stream reports no more data.
                    int read = stream.Read(bytes, total, bytes.Length - total);
                    if (read <= 0)
                        break;
                    total += read;
                }

                // The 2x2 size is only a starting point: LoadImage resizes the texture to the
                // decoded image, and returns false when the bytes are not a readable image.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, bytes))
                    return null;

                return Sprite.Create(texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));
            }
            catch (System.IO.IOException)
            {
                return null;
            }
        }
    }
}
