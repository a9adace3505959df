// Stand-in for the tab host plugin (BRATAVIK.Highseat) and its shared theme
// (BRATAVIK.Shared.Theme): a plugin that keeps registered tabs, and a window that selects one and
// draws it about 1000 x 640. The theme's styles are plain named styles; its fills draw nothing.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace BRATAVIK.Highseat
{
    public class HighseatTab
    {
        public string Id;
        public string Label;
        public int Order;
        public Action<Rect> Draw;
        public Action OnSelected;
    }

    public static class HighseatTabs
    {
        static readonly List<HighseatTab> _tabs = new List<HighseatTab>();

        public static HighseatTab Selected { get; private set; }

        public static void Register(HighseatTab tab)
        {
            _tabs.Add(tab);
            _tabs.Sort((a, b) => a.Order.CompareTo(b.Order));
        }

        /// <summary>Opens the window on the first tab, or the one with this id.</summary>
        public static void Open(string id = null)
        {
            Selected = _tabs.Find(t => id == null || t.Id == id);
            Selected?.OnSelected?.Invoke();
        }
    }

    [BepInPlugin("bratavik.valheim.highseat", "Highseat", "0.11.0")]
    public class HighseatPlugin : BaseUnityPlugin
    {
        void OnGUI()
        {
            HighseatTab tab = HighseatTabs.Selected;
            if (tab == null) return;
            GUI.Label(new Rect(0f, -30f, 1000f, 24f), "[ " + tab.Label + " ]", null);
            tab.Draw(new Rect(0f, 0f, 1000f, 640f));
        }
    }
}

namespace BRATAVIK.Shared
{
    public static class Theme
    {
        public static GUIStyle Heading, Body, BodyHi, Dim, Small, Mono, Btn, BtnOn, BtnPrimary, Link, LinkOn, Search, Field, ScrollbarV;
        public static Color Carve = new Color(0.1f, 0.08f, 0.06f);

        public static void EnsureBuilt()
        {
            if (Heading != null) return;
            Heading = new GUIStyle("Heading"); Body = new GUIStyle("Body"); BodyHi = new GUIStyle("BodyHi");
            Dim = new GUIStyle("Dim"); Small = new GUIStyle("Small"); Mono = new GUIStyle("Mono");
            Btn = new GUIStyle("Btn"); BtnOn = new GUIStyle("BtnOn"); BtnPrimary = new GUIStyle("BtnPrimary");
            Link = new GUIStyle("Link"); LinkOn = new GUIStyle("LinkOn"); Search = new GUIStyle("Search");
            Field = new GUIStyle("Field"); ScrollbarV = new GUIStyle("ScrollbarV");
        }

        public static string Spaced(string label) { return label.ToUpperInvariant(); }

        public static void Fill(Rect r, Color c) { }

        public static void Hairline(Rect r, float alpha) { }
    }
}
