// Stand-in for Jotunn (namespaces Jotunn, Jotunn.Utils, Jotunn.Managers, Jotunn.GUI): the map
// overlay panel under the large map with a toggle for each overlay, and the GUI slider style. It
// is not Jotunn: it does only what src/ and example/ call; the overlays draw nothing themselves.
using System;
using System.Collections.Generic;
using Jotunn.GUI;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { VersionCheckOnly }
    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel Level { get; }
        public VersionStrictness Strictness { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { Level = level; Strictness = strictness; }
    }
}

namespace Jotunn.Managers
{
    public class MinimapManager
    {
        public static MinimapManager Instance { get; } = new MinimapManager();
        /// <summary>Raised once the game's map is up and its overlay panel exists.</summary>
        public static event Action OnVanillaMapAvailable;
        private MinimapOverlayPanel OverlayPanel;
        private readonly Dictionary<string, MapOverlay> overlays = new Dictionary<string, MapOverlay>();

        /// <summary>Called when the game's map starts: builds the overlay panel under the large map.</summary>
        public void MapStarted(Minimap map)
        {
            OverlayPanel = new MinimapOverlayPanel(map.m_largeRoot.transform);
            overlays.Clear();
            OnVanillaMapAvailable?.Invoke();
        }

        /// <summary>An overlay named once per map; its toggle on the overlay panel switches it.</summary>
        public MapOverlay GetMapOverlay(string name, bool option)
        {
            MapOverlay overlay;
            if (!overlays.TryGetValue(name, out overlay))
                overlays.Add(name, overlay = new MapOverlay { Name = name, Toggle = OverlayPanel.AddOverlayToggle("Overlays", name) });
            return overlay;
        }

        public class OverlayBase
        {
            public string Name;
            public Toggle Toggle;
        }

        public class MapOverlay : OverlayBase
        {
            public bool Enabled { get { return Toggle.isOn; } set { Toggle.isOn = value; } }
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        private readonly Sprite sliderSprite = new Sprite { name = "SliderStyle" };

        /// <summary>Gives the slider's fill the style's sprite and its handle the given size.</summary>
        public void ApplySliderStyle(Slider slider, Vector2 handleSize)
        {
            if (slider.fillRect != null && slider.fillRect.GetComponent<Image>() is Image fill) fill.sprite = sliderSprite;
            if (slider.handleRect != null) slider.handleRect.sizeDelta = handleSize;
        }
    }
}

namespace Jotunn.GUI
{
    /// <summary>A button and, below it, a list of labelled toggles in the large map's top right corner.</summary>
    public class MinimapOverlayPanel
    {
        public Button Button;
        public GameObject OverlayGroup;

        public MinimapOverlayPanel(Transform largeMap)
        {
            GameObject button = Place("OverlayButton", largeMap, new Vector2(40f, 40f), new Vector2(-10f, -10f), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            Button = button.GetComponent<Button>();
            Button.targetGraphic = button.GetComponent<Image>();
            OverlayGroup = Place("OverlayGroup", largeMap, new Vector2(220f, 0f), new Vector2(-10f, -60f));
        }

        private static GameObject Place(string name, Transform parent, Vector2 size, Vector2 position, params Type[] components)
        {
            List<Type> types = new List<Type>(components) { typeof(RectTransform) };
            GameObject o = new GameObject(name, types.ToArray());
            RectTransform rect = (RectTransform)o.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one;
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            return o;
        }

        public Toggle AddOverlayToggle(string group, string name)
        {
            RectTransform list = (RectTransform)OverlayGroup.transform;
            GameObject row = new GameObject(name, typeof(RectTransform), typeof(Toggle));
            RectTransform rect = (RectTransform)row.transform;
            rect.SetParent(list, false);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = rect.pivot = Vector2.one;
            rect.sizeDelta = new Vector2(0f, 28f);
            rect.anchoredPosition = new Vector2(0f, -list.sizeDelta.y);
            list.sizeDelta += new Vector2(0f, 30f);
            GameObject box = new GameObject("Background", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform boxRect = (RectTransform)box.transform;
            boxRect.SetParent(rect, false);
            boxRect.anchorMin = boxRect.anchorMax = boxRect.pivot = new Vector2(0f, 0.5f);
            boxRect.sizeDelta = new Vector2(20f, 20f);
            GameObject label = new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            RectTransform labelRect = (RectTransform)label.transform;
            labelRect.SetParent(rect, false);
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(26f, 0f);
            labelRect.offsetMax = Vector2.zero;
            label.GetComponent<Text>().text = name;
            Toggle toggle = row.GetComponent<Toggle>();
            toggle.targetGraphic = box.GetComponent<Image>();
            toggle.SetIsOnWithoutNotify(true);
            return toggle;
        }
    }
}
