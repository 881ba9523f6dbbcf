// The host's part, which BepInEx, the game and Unity do in play: it loads the plug-in, builds a
// HUD on a canvas, throws dolls and runs the frames. The start and the tests both go through it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ShowForgiveMeTimer.Example
{
    public sealed class Host : IDisposable
    {
        // Unity draws 60 frames a second here; FixedUpdate keeps its own 0.02 s step.
        public const float FrameTime = 1f / 60f;

        // How long a thrown doll flies before it sticks.
        public const float AirTime = 0.5f;

        // How long every doll stays once its duration is spent.
        public const float RemovalTime = 2f;

        public readonly Run Run;
        public readonly Canvas Canvas;
        public readonly HUD Hud;
        public readonly EquipmentIcon Icon;
        public readonly CharacterBody Body;

        private readonly List<(DeathProjectile Doll, float StickAt)> flying = new List<(DeathProjectile, float)>();

        public Host(bool optionsMod = true)
        {
            Time.time = Time.fixedTime = Time.unscaledTime = 0f;
            Time.fixedDeltaTime = 0.02f;
            Screen.dpi = 0f;

            // BepInEx's part: the options mod is loaded or not, then this plug-in.
            Chainloader.PluginInfos.Remove("com.rune580.riskofoptions");
            if (optionsMod)
            {
                Chainloader.PluginInfos.Add("com.rune580.riskofoptions", new PluginInfo());
            }
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();

            // The game's part: a run, a player, and a HUD on a full-screen overlay canvas.
            Run = new GameObject("Run").AddComponent<Run>();
            Body = NewPlayer();
            RectTransform canvasRect = NewRect("HUDSimple", null, 1920f, 1080f, 960f, 540f);
            Canvas = canvasRect.gameObject.AddComponent<Canvas>();
            Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            RectTransform hudRect = NewRect("MainContainer", canvasRect, 1920f, 1080f, 0f, 0f);

            // The equipment icon is 64 x 64, its centre at (1760, 100) on the screen.
            RectTransform iconRect = NewRect("EquipmentSlot", hudRect, 64f, 64f, 800f, -440f);
            // The stock number stands on the icon's top-right corner and reaches 2 px above it.
            RectTransform stockRect = NewRect("StockText", iconRect, 16f, 16f, 24f, 24f);
            TextMeshProUGUI stock = stockRect.gameObject.AddComponent<TextMeshProUGUI>();
            stock.text = "1";
            stock.textBounds = new Bounds(new Vector3(0f, 2f, 0f), new Vector3(8f, 16f, 0f));
            Icon = iconRect.gameObject.AddComponent<EquipmentIcon>();
            Icon.stockText = stock;

            Hud = hudRect.gameObject.AddComponent<HUD>();
            Hud.targetMaster = Body.master;
            Hud.equipmentIcons = new[] { Icon };
        }

        public CharacterBody NewPlayer()
        {
            CharacterBody body = new GameObject("PlayerBody").AddComponent<CharacterBody>();
            body.master = new GameObject("PlayerMaster").AddComponent<CharacterMaster>();
            return body;
        }

        /// <summary>A doll with this duration, thrown by owner; it sticks after AirTime.</summary>
        public DeathProjectile Throw(float duration, GameObject owner)
        {
            GameObject go = new GameObject("DeathProjectile");
            go.AddComponent<ProjectileController>().owner = owner;
            go.AddComponent<ProjectileStickOnImpact>();
            DeathProjectile doll = go.AddComponent<DeathProjectile>();
            doll.duration = duration;
            doll.removalTime = RemovalTime;
            flying.Add((doll, Time.time + AirTime));
            return doll;
        }

        /// <summary>One frame as Unity runs it: the fixed steps due, then Update, then LateUpdate.</summary>
        public void Frame()
        {
            Time.time += FrameTime;
            Time.unscaledTime = Time.time;

            for (int i = flying.Count - 1; i >= 0; i--)
            {
                if (Time.time >= flying[i].StickAt)
                {
                    if (flying[i].Doll)
                    {
                        flying[i].Doll.GetComponent<ProjectileStickOnImpact>().stuck = true;
                    }
                    flying.RemoveAt(i);
                }
            }

            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Send("FixedUpdate");
            }
            Send("Update");
            Send("LateUpdate");
        }

        public void Advance(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                Frame();
            }
        }

        /// <summary>The plug-in's panel on the canvas, or null before it is built.</summary>
        public RectTransform Panel => (RectTransform)Child(Canvas.transform, "ShowForgiveMeTimer");

        /// <summary>Number, fill share and colour of each column the screen shows, left to right.</summary>
        public List<(string Text, float Fill, Color Color)> VisibleColumns()
        {
            var shown = new List<(string, float, Color)>();
            RectTransform panel = Panel;
            for (int i = 0; panel != null && i < panel.childCount; i++)
            {
                Transform column = panel.GetChild(i);
                if (column.gameObject.activeInHierarchy)
                {
                    var fill = (RectTransform)Child(Child(Child(column, "Barra"), "Fundo"), "Tempo");
                    string text = Child(column, "Segundos").GetComponent<TextMeshProUGUI>().text;
                    shown.Add((text, fill.anchorMax.y, fill.GetComponent<Image>().color));
                }
            }
            return shown;
        }

        public string Describe()
        {
            var line = new StringBuilder(string.Format(CultureInfo.InvariantCulture, "[{0,4:0.0} s] ", Time.time));
            RectTransform panel = Panel;
            if (panel == null || !panel.gameObject.activeInHierarchy)
            {
                return line.Append("barras escondidas").ToString();
            }
            line.AppendFormat(CultureInfo.InvariantCulture, "painel em ({0:0}, {1:0}), {2:0} x {3:0} px, opacidade {4:0%}",
                panel.position.x, panel.position.y, panel.sizeDelta.x, panel.sizeDelta.y,
                panel.GetComponent<CanvasGroup>().alpha);
            foreach ((string text, float fill, Color color) in VisibleColumns())
            {
                line.AppendFormat(CultureInfo.InvariantCulture, " | {0,4} {1,4:0%} #{2:X2}{3:X2}{4:X2}", text, fill,
                    (int)Math.Round(color.r * 255f), (int)Math.Round(color.g * 255f), (int)Math.Round(color.b * 255f));
            }
            return line.ToString();
        }

        /// <summary>Ends the scene: every object is destroyed, so that none outlives the host.</summary>
        public void Dispose()
        {
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>())
            {
                if (go.transform.parent == null)
                {
                    Object.Destroy(go);
                }
            }
        }

        private static void Send(string message)
        {
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>())
            {
                if (go.activeInHierarchy)
                {
                    go.SendMessage(message);
                }
            }
        }

        private static Transform Child(Transform parent, string name)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                if (parent.GetChild(i).gameObject.name == name)
                {
                    return parent.GetChild(i);
                }
            }
            return null;
        }

        private static RectTransform NewRect(string name, Transform parent, float width, float height, float x, float y)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.sizeDelta = new Vector2(width, height);
            rect.localPosition = new Vector3(x, y, 0f);
            return rect;
        }
    }
}
