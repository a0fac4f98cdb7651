using System;
using System.Collections;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FastLoad
{
    // The start: BepInEx creates this component. It binds the settings, patches SideLoader and the
    // game's level load, starts the prefetch and passes Unity's frames on to the boosts.
    [BepInPlugin("fastload", "FastLoad", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> SlTextures, SlXml, SlBundles, SlVerify;

        private static readonly AccessTools.FieldRef<WaitForSeconds, float> s_seconds = AccessTools.FieldRefAccess<WaitForSeconds, float>("m_Seconds");

        /// <summary>
        /// The entry's value, unless the short name is listed in FASTLOAD_OFF (comma-separated),
        /// which switches a boost off for one launch without editing the config.
        /// </summary>
        internal static bool On(ConfigEntry<bool> entry, string name)
        {
            string off = Environment.GetEnvironmentVariable("FASTLOAD_OFF") ?? "";
            return entry.Value && !off.Split(',').Any(x => x.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        private void Awake()
        {
            Log = Logger;
            SlTextures = Config.Bind("SideLoader", "Textures", true, "Decode pack PNGs on background threads and keep a DXT5 cache of them (off: sltex)");
            SlXml = Config.Bind("SideLoader", "Serializers", true, "Pre-build the XmlSerializers recorded on the last launch (off: slxml)");
            SlBundles = Config.Bind("SideLoader", "AssetBundles", true, "Open pack asset bundles asynchronously at start (off: slbundle)");
            SlVerify = Config.Bind("SideLoader", "Verify", false, "Compare each served texture with Unity's LoadImage; decodes each PNG three more times on the main thread (off: slverify)");
            Harmony harmony = new Harmony("fastload");
            SideLoaderBoost.Init(harmony);
            // SideLoader raises this once its start-up loading is over.
            Type sl = AccessTools.TypeByName("SideLoader.SL");
            if (sl != null) sl.GetEvent("OnPacksLoaded").AddEventHandler(null, new Action(SideLoaderBoost.SetupFinished));
            harmony.Patch(AccessTools.Method(typeof(NetworkLevelLoader), "FinishLoadLevel"), postfix: new HarmonyMethod(AccessTools.Method(typeof(Plugin), nameof(FinishLoadLevelPostfix))));
            SideLoaderBoost.StartPrefetch();
        }

        private void Update() { SideLoaderBoost.Tick(); }

        private static void FinishLoadLevelPostfix(ref IEnumerator __result) { __result = WaitForLevel(__result); }

        // Each fixed wait of the level load becomes a wait for ground, then for the defeat
        // scenario's set-up in what is left of it, so together they never wait longer.
        private static IEnumerator WaitForLevel(IEnumerator load)
        {
            while (load.MoveNext())
            {
                WaitForSeconds wait = load.Current as WaitForSeconds;
                if (wait == null) { yield return load.Current; continue; }
                float start = Time.realtimeSinceStartup, seconds = s_seconds(wait);
                yield return new WaitForGround(seconds);
                yield return new WaitForDefeatSetup(seconds - (Time.realtimeSinceStartup - start));
            }
        }
    }
}
