/*
 * End-to-end tests drive the plug-in through a Host that builds the game objects, throws dolls and
 * runs frames and time, then read back the columns, the panel's rect and what the console printed.
 * Each test gets a fresh temporary working folder and a captured Console; the constructor switches
 * both, and Dispose restores them and deletes the folder. Start may write a settings file, and it
 * does so before building the Host, because ConfigFile reads its file only when it is constructed.
 * Much of what the tests touch is static (GameObject.All, DollTracker.All, Plugin.Settings,
 * Console.Out, the current directory), which is why the assembly attribute turns off parallel
 * runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using ShowForgiveMeTimer.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The host's objects, the tracker and the working folder are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShowForgiveMeTimer.Tests
{
    /// <summary>
    /// Each job through Plugin, as example/'s host joins it. Every test runs in a folder of its
    /// own, where BepInEx/config may hold a settings file, and reads what the console got.
    /// </summary>
    public sealed class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own empty folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly string previousFolder = Directory.GetCurrentDirectory();
        private readonly StringWriter console = new StringWriter();
        private readonly TextWriter previousConsole = Console.Out;
        private Host host;

        public JobTests()
        {
            // The config path that the BaseUnityPlugin stub builds is relative, so it resolves
            // inside this test's folder.
            Directory.SetCurrentDirectory(folder);
            Console.SetOut(console);
        }

        public void Dispose()
        {
            host?.Dispose();
            Console.SetOut(previousConsole);
            // The old working directory comes back before the delete, because Windows cannot
            // delete a folder that is the process's current directory.
            Directory.SetCurrentDirectory(previousFolder);
            Directory.Delete(folder, true);
        }

        private void Start(string settings = null, bool optionsMod = true)
        {
            // A test may start twice, as the settings test does, and the earlier host is disposed
            // before the next one is built.
            host?.Dispose();
            if (settings != null)
            {
                Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
                // The name must match the path the plug-in builds from its GUID; with any other
                // name the file is never read and every setting silently keeps its default.
                File.WriteAllText(Path.Combine("BepInEx", "config", "com.evleno.showforgivemetimer.cfg"), settings);
            }
            host = new Host(optionsMod);
        }

        /// <summary>
        /// The text of each column the host reports as visible, in the host's order.
        /// </summary>
        private string[] Texts => host.VisibleColumns().Select(c => c.Text).ToArray();

        private static Color ColorOf(string name)
        {
            // These are private static colours read by reflection, so the tests follow whatever
            // values the display defines; a renamed field makes GetField return null and the test
            // throw.
            return (Color)typeof(BarsDisplay).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        private static float Seconds(string text)
        {
            // The display prints a dot as the decimal mark, and under a culture that uses the dot
            // as a group separator "5.0" could parse as 50.
            return float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LoadingPatchesAwakeAndRegistersOptionsOnlyWithTheOptionsMod(bool optionsMod)
        {
            Start(optionsMod: optionsMod);

            // The postfix on DeathProjectile.Awake must be there in both cases; only the menu
            // registration depends on the options mod.
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(DeathProjectile), "Awake"));
            Assert.Contains(patches.Postfixes, p => p.owner == Plugin.Guid);
            // That bracketed prefix is what the options-menu stub prints before every line, so its
            // presence means something was registered.
            Assert.Equal(optionsMod, console.ToString().Contains("[Menu de opções]"));
            // The logger pads the level to seven characters, which is why "Info" is followed by
            // three spaces.
            Assert.Contains("[Info   :Show Forgive Me Timer] Show Forgive Me Timer 1.0.2 carregado.", console.ToString());
        }

        [Fact]
        public void SettingsFileIsReadAndHeldToItsRangesElseTheDefaults()
        {
            Start();
            Assert.Equal(3.2f, Plugin.Settings.HeightCm.Value);
            Assert.True(Plugin.Settings.ShowTenths.Value);

            // The # line is skipped, so Opacidade is 0.5 and not 0.9, and a blank line before
            // [Texto] does no harm.
            Start("[Barras]\nAlturaCm = 50\n# Opacidade = 0.9\nOpacidade = 0.5\n\n[Texto]\nMostrarDecimos = false\n");
            // 50 cm is clamped by the entry's range to the maximum of 10, and DistanciaAcimaDoQCm,
            // which is missing from the file, keeps its 0.1 default.
            Assert.Equal(10f, Plugin.Settings.HeightCm.Value);
            Assert.Equal(0.5f, Plugin.Settings.Opacity.Value);
            Assert.False(Plugin.Settings.ShowTenths.Value);
            Assert.Equal(0.1f, Plugin.Settings.GapAboveIconCm.Value);
        }

        [Fact]
        public void OptionsMenuShowsTheDescriptionTheIconSevenSlidersAndTwoCheckboxes()
        {
            // The menu shows the value read from the file, so 0.45 comes out through the slider's
            // format string as 45%.
            Start("[Barras]\nOpacidade = 0.45\n");

            // TrimEnd strips the carriage return that remains where Console.WriteLine ends lines
            // with "\r\n", since the split is on '\n' alone.
            string[] menu = console.ToString().Split('\n')
                .Where(l => l.StartsWith("[Menu de opções] Show Forgive Me Timer - "))
                .Select(l => l.Substring("[Menu de opções] Show Forgive Me Timer - ".Length).TrimEnd())
                .ToArray();
            Assert.StartsWith("descrição: Uma barra vertical para cada boneco", menu[0]);
            // The order of these lines is the order in which the plug-in registers them, and the
            // icon line reports the sprite's rect.
            Assert.Equal(new[]
            {
                "ícone de 256 x 256",
                "Barras / AlturaCm = 3.2 cm (controle deslizante de 1 a 10, passo 0.1)",
                "Barras / DistanciaAcimaDoQCm = 0.1 cm (controle deslizante de 0 a 5, passo 0.1)",
                "Barras / LarguraDoConjunto = 100% (controle deslizante de 0.5 a 2, passo 0.05)",
                "Barras / GrossuraDasBarras = 60% (controle deslizante de 0.2 a 1, passo 0.05)",
                "Barras / DeslocamentoHorizontalCm = 0.0 cm (controle deslizante de -5 a 5, passo 0.1)",
                "Barras / Opacidade = 45% (controle deslizante de 0.2 a 1, passo 0.05)",
                "Texto / TamanhoDoTexto = 100% (controle deslizante de 0.5 a 2, passo 0.05)",
                "Texto / MostrarDecimos = True (caixa de seleção)",
                "Teste / Previa = False (caixa de seleção)",
            }, menu.Skip(1));
        }

        [Fact]
        public void EachDollIsRegisteredOnceWithItsOwner()
        {
            Start();
            // A second player with a master of its own, so that ownership can be told apart.
            CharacterBody other = host.NewPlayer();
            host.Throw(5f, host.Body.gameObject);
            // The owner can be given either as a body's GameObject or as a master's GameObject,
            // and both resolve to the master.
            host.Throw(5f, other.master.gameObject);
            // Thrown with no owner: only the doll's Deployable tells who threw it.
            DeathProjectile loose = host.Throw(5f, null);
            // The Deployable arrives after the doll's Awake has already run, yet the expected
            // owner is the other player, so ownership must be settled during the frames that
            // Advance runs and not in Awake.
            loose.gameObject.AddComponent<Deployable>().ownerMaster = other.master;
            host.Advance(1f);

            // Dolls appear in throw order and each appears once, even after a second of frames.
            Assert.Equal(new[] { host.Body.master, other.master, other.master },
                DollTracker.All.Select(d => d.OwnerMaster));
        }

        [Fact]
        public void CountdownWaitsInTheAirCountsWhileStuckFreezesWhenLooseAndLeavesWithTheDoll()
        {
            Start();
            DeathProjectile doll = host.Throw(5f, host.Body.gameObject);
            DeathProjectile other = host.Throw(8f, host.Body.gameObject);
            host.Advance(0.25f);
            // At 0.25 s the doll is still in the air: the column shows "...", a full bar and the
            // waiting colour.
            Assert.Equal(("...", 1f, ColorOf("WaitingColor")), host.VisibleColumns()[0]);

            // Stuck at 0.5 s: 5 s of duration and 2 s of removal, each second 51 fixed steps long.
            host.Advance(1.25f);
            (string text, float fill, Color color) = host.VisibleColumns()[0];
            // At 1.5 s, a second after sticking, 7.14 − 1 = 6.14 s are left, and the fill is the
            // share left, 6.14 / 7.14 ≈ 0.86.
            Assert.Equal(7.14f - 1f, Seconds(text), 0.15f);
            Assert.Equal(ColorOf("CalmColor"), color);
            Assert.Equal(6.14f / 7.14f, fill, 0.02f);

            // Once the doll is loose again, its countdown must stop.
            doll.GetComponent<ProjectileStickOnImpact>().stuck = false;
            host.Frame();
            string frozen = Texts[0];
            host.Advance(1f);
            // After a further second loose, the text is unchanged and the colour is back to
            // waiting.
            Assert.Equal((frozen, ColorOf("WaitingColor")), (Texts[0], host.VisibleColumns()[0].Color));

            // The stub destroys at once, so the very next frame no longer finds this doll.
            Object.Destroy(doll.gameObject);
            host.Frame();
            Assert.Single(host.VisibleColumns());
            // The 8 s doll has 8 × 1.02 + 2.02 = 10.18 s in all and has been stuck for 2 s, having
            // kept counting while the other doll was loose.
            Assert.Equal(10.18f - 2f, Seconds(Texts[0]), 0.15f);
        }
        [Fact]
        public void BarsShowUpToThreeOfTheTargetsDollsOnOneDisplayPerHud()
        {
            Start();
            host.Throw(8f, host.Body.gameObject);
            host.Throw(0f, host.Body.gameObject);
            host.Throw(8f, host.Body.gameObject);
            host.Throw(6f, host.Body.gameObject);
            host.Throw(20f, host.NewPlayer().gameObject);
            host.Advance(1f);
            // The player has four dolls but only three columns show, and the other player's doll
            // shows none.
            Assert.Equal(3, Texts.Length);
            Assert.Equal(8f * 1.02f + 2.02f - 0.5f, Seconds(Texts[0]), 0.15f);
            // Texts[1] is the 0 s doll, so the columns keep throw order instead of sorting by time
            // left.
            Assert.Equal(2.02f - 1f, Seconds(Texts[1]), 0.15f);

            // The spent doll leaves at about 2 s, and the fourth takes its column.
            host.Advance(2f);
            // At 3 s the 6 s doll, stuck for 2.5 s, has moved into the freed second column.
            Assert.Equal(6f * 1.02f + 2.02f - 2.5f, Seconds(Texts[1]), 0.15f);

            // Once the player's dolls are gone, the other player's doll shows nothing.
            host.Advance(10f);
            Assert.Empty(host.VisibleColumns());
            // The other player's 20 s doll still exists but gets no column, and a single display
            // served the whole test.
            Assert.Single(Object.FindObjectsOfType<DeathProjectile>());
            Assert.Single(Object.FindObjectsOfType<BarsDisplay>());
        }

        [Fact]
        public void ColoursFollowTheTimeLeftAndNumbersTheTenthsSetting()
        {
            Start();
            // Stuck at 0.5 s with about 5.1 s to go.
            host.Throw(3f, host.Body.gameObject);
            // At 1 s about 4.58 s are left (3 × 1.02 + 2.02 − 0.5).
            host.Advance(1f);
            Assert.Equal(ColorOf("CalmColor"), host.VisibleColumns()[0].Color);
            // At 3.5 s about 2.08 s are left.
            host.Advance(2.5f);
            Assert.Equal(ColorOf("ShortColor"), host.VisibleColumns()[0].Color);
            // At 5 s about 0.58 s are left, shown with one decimal while tenths are on.
            host.Advance(1.5f);
            Assert.Equal(ColorOf("LastColor"), host.VisibleColumns()[0].Color);
            Assert.Matches(@"^0\.\d$", Texts[0]);

            // The change takes effect on the next frame, without a restart, and 0.58 s then reads
            // "1".
            Plugin.Settings.ShowTenths.Value = false;
            host.Frame();
            Assert.Equal("1", Texts[0]);
        }

        [Fact]
        public void BarsHideWithNoDollNorPreviewAndWhenTheIconIsHidden()
        {
            Start();
            // With no doll and no preview, the panel stays inactive.
            host.Advance(1f);
            Assert.False(host.Panel.gameObject.activeInHierarchy);

            host.Throw(5f, host.Body.gameObject);
            host.Frame();
            Assert.True(host.Panel.gameObject.activeInHierarchy);

            // The hidden icon wins over the preview, and the panel hides even though the preview
            // is now on.
            Plugin.Settings.Preview.Value = true;
            host.Icon.gameObject.SetActive(false);
            host.Frame();
            Assert.False(host.Panel.gameObject.activeInHierarchy);
        }

        [Fact]
        public void PanelStandsAboveTheStockNumberOrTheIconSizedFromTheSettings()
        {
            Start();
            host.Throw(5f, host.Body.gameObject);
            host.Frame();
            // The stock number reaches y 134, over the icon's top at 132; at 96 DPI 0.1 cm is
            // 3.78 px, and 3.2 cm of bar plus a 16 px band for the number is 136.94 px.
            AssertPanel(1728f, 137.78f, 64f, 136.94f, 0.3f);
            var bar = (RectTransform)host.Panel.GetChild(0).GetChild(0);
            // At 60% thickness the bar is centred: (1 − 0.6) / 2 = 0.2.
            Assert.Equal(0.2f, bar.anchorMin.x, 0.001f);

            // At 100 px a centimetre, with the stock number empty: half the icon's width moved 1 cm
            // left, 0.5 cm over the icon, 2 cm of bar and a 10 px font doubled.
            host.Icon.stockText.text = "";
            // 254 DPI is 254 / 2.54 = 100 px per centimetre.
            Screen.dpi = 254f;
            Settings s = Plugin.Settings;
            (s.HeightCm.Value, s.GapAboveIconCm.Value, s.GroupWidth.Value) = (2f, 0.5f, 0.5f);
            (s.HorizontalOffsetCm.Value, s.Opacity.Value, s.TextSize.Value, s.BarThickness.Value) = (-1f, 1f, 2f, 1f);
            host.Frame();
            // x = 1728 + 16 − 100, since halving the width to 32 keeps the panel centred and −1 cm
            // is 100 px; y = 132 + 50, and height = 200 + 20.
            AssertPanel(1644f, 182f, 32f, 220f, 1f);
            // At full thickness the bar fills the whole width and starts at 0.
            Assert.Equal(0f, bar.anchorMin.x, 0.001f);
        }

        private void AssertPanel(float x, float y, float width, float height, float alpha)
        {
            RectTransform panel = host.Panel;
            Assert.Equal(x, panel.position.x, 0.01f);
            Assert.Equal(y, panel.position.y, 0.01f);
            Assert.Equal(width, panel.sizeDelta.x, 0.01f);
            Assert.Equal(height, panel.sizeDelta.y, 0.01f);
            // The alpha is compared exactly, as the display sets it on the panel's CanvasGroup.
            Assert.Equal(alpha, panel.GetComponent<CanvasGroup>().alpha);
        }

        [Fact]
        public void BarsFollowThePrimaryEquipmentIconAndAreRebuiltWhenItGoes()
        {
            Start();
            var slot = (RectTransform)new GameObject("AltEquipmentSlot", typeof(RectTransform)).transform;
            slot.SetParent(host.Icon.transform.parent, false);
            slot.sizeDelta = new Vector2(64f, 64f);
            slot.localPosition = new Vector3(700f, -440f, 0f);
            EquipmentIcon alternate = slot.gameObject.AddComponent<EquipmentIcon>();
            // The alternate icon is listed first, so the panel staying at 1728 shows that the
            // display skips icons flagged as alternate.
            alternate.displayAlternateEquipment = true;
            host.Hud.equipmentIcons = new[] { alternate, host.Icon };
            host.Throw(5f, host.Body.gameObject);
            host.Frame();
            Assert.Equal(1728f, host.Panel.position.x, 0.01f);

            Object.Destroy(host.Icon.gameObject);
            host.Frame();
            // With the primary icon destroyed, the panel moves and still shows the doll's single
            // column, so the display rebuilt itself instead of holding on to a dead icon.
            Assert.Equal(1628f, host.Panel.position.x, 0.01f);
            Assert.Single(host.VisibleColumns());
        }

        [Fact]
        public void PreviewShowsThreeSampleColumnsCyclingEveryNineSeconds()
        {
            Start("[Teste]\nPrevia = true\n");
            host.Frame();
            // The first frame shows three sample columns at 9, 6 and 3 s.
            Assert.Equal(new[] { "9.0", "6.0", "3.0" }, Texts);
            host.Advance(4f);
            // After 4 s each sample has dropped by 4, and 3 wraps around the nine-second cycle to
            // −1 + 9 = 8.
            Assert.Equal(new[] { "5.0", "2.0", "8.0" }, Texts);
            host.Advance(5f);
            // At 9 s the cycle has come back to where it began.
            Assert.Equal(new[] { "9.0", "6.0", "3.0" }, Texts);
        }

        [Fact]
        public void DestroyingTheRunDropsEveryTrackedDoll()
        {
            Start();
            host.Throw(5f, host.Body.gameObject);
            host.Frame();
            Assert.Single(DollTracker.All);

            Object.Destroy(host.Run.gameObject);
            // No frame runs after the Destroy call, so the tracker is emptied within that call,
            // where the stub sends OnDisable and OnDestroy.
            Assert.Empty(DollTracker.All);
        }
    }
}
