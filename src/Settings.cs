/*
 * Binds nine configuration entries in three sections to the given ConfigFile and keeps them as
 * read-only fields, which only the constructor assigns. Each float entry carries an
 * AcceptableValueRange. Other code reads and changes the live values through these ConfigEntry
 * objects, for example when it turns them into menu options.
 */
using BepInEx.Configuration;

namespace ShowForgiveMeTimer
{
    internal sealed class Settings
    {
        internal const string SectionBars = "Barras";
        internal const string SectionText = "Texto";
        internal const string SectionTest = "Teste";

        /// <summary>
        /// Height, gap and horizontal offset are measured in centimetres; group width, thickness,
        /// opacity and text size are plain factors.
        /// </summary>
        public readonly ConfigEntry<float> HeightCm;
        public readonly ConfigEntry<float> GapAboveIconCm;
        public readonly ConfigEntry<float> GroupWidth;
        public readonly ConfigEntry<float> BarThickness;
        public readonly ConfigEntry<float> HorizontalOffsetCm;
        public readonly ConfigEntry<float> Opacity;
        public readonly ConfigEntry<float> TextSize;
        public readonly ConfigEntry<bool> ShowTenths;
        public readonly ConfigEntry<bool> Preview;

        public Settings(ConfigFile config)
        {
            // Bind returns the value already saved under this section and key when the file has
            // one, so the default applies only when the key is absent. Renaming a key starts that
            // setting again from its default.
            HeightCm = config.Bind(SectionBars, "AlturaCm", 3.2f,
                new ConfigDescription(
                    "Altura das barras, em centímetros (aproximado: usa o DPI do Windows).",
                    new AcceptableValueRange<float>(1f, 10f)));

            GapAboveIconCm = config.Bind(SectionBars, "DistanciaAcimaDoQCm", 0.1f,
                new ConfigDescription(
                    "Espaço entre o topo do ícone do Q (ou do número de cargas) e o pé das barras, em centímetros.",
                    new AcceptableValueRange<float>(0f, 5f)));

            // Measured against the icon width: 1 spans the same width as the icon, and 0.5 spans
            // half of it.
            GroupWidth = config.Bind(SectionBars, "LarguraDoConjunto", 1.0f,
                new ConfigDescription(
                    "Largura das três barras juntas, comparada com o ícone do Q. 1 = mesma largura do ícone.",
                    new AcceptableValueRange<float>(0.5f, 2f)));

            BarThickness = config.Bind(SectionBars, "GrossuraDasBarras", 0.6f,
                new ConfigDescription(
                    "Quanto de cada coluna a barra ocupa. 1 = barras encostadas umas nas outras.",
                    new AcceptableValueRange<float>(0.2f, 1f)));

            // This is the only range that goes below zero, and the sign picks the direction.
            HorizontalOffsetCm = config.Bind(SectionBars, "DeslocamentoHorizontalCm", 0f,
                new ConfigDescription(
                    "Empurra as barras para a esquerda (negativo) ou para a direita (positivo), em centímetros.",
                    new AcceptableValueRange<float>(-5f, 5f)));

            Opacity = config.Bind(SectionBars, "Opacidade", 0.3f,
                new ConfigDescription(
                    "Opacidade das barras e dos números. 1 = totalmente sólido.",
                    new AcceptableValueRange<float>(0.2f, 1f)));

            TextSize = config.Bind(SectionText, "TamanhoDoTexto", 1f,
                new ConfigDescription(
                    "Tamanho dos números acima das barras (1 = padrão).",
                    new AcceptableValueRange<float>(0.5f, 2f)));

            // A plain string description adds no range, which a bool entry does not need.
            ShowTenths = config.Bind(SectionText, "MostrarDecimos", true,
                "Mostra os segundos com uma casa decimal (6.4). Desligado, mostra só segundos inteiros (7).");

            // Starts switched off, so the sample bars only appear once the user turns them on.
            Preview = config.Bind(SectionTest, "Previa", false,
                "Mostra três barras de exemplo durante a partida, sem precisar lançar bonecos. " +
                "Serve para ajustar a posição e o tamanho. Lembre de desligar depois.");
        }
    }
}
