/*
 * Registers the mod's valuables with the game through REPOLib once the game's valuable prefabs can
 * be read. Awake binds config, builds the Def list, initializes the sound and overlay helpers and
 * applies Harmony patches. It then starts a coroutine that waits for bundles and collects one
 * vanilla prefab per size class as a template. The coroutine passes each enabled Def and its
 * template to ValuableFactory and registers the result. A Harmony prefix on the game's
 * object-destruction RPC forwards to SunBurst.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using REPOLib;
using REPOLib.Modules;

namespace OneShotValuables
{
    /// <summary>
    /// Size selects the template through Pick: an unknown size still works, but it only matches
    /// itself.
    /// </summary>
    internal class Def
    {
        public string Id, Name, Size;
        public float Value = 1f, Mass = 1f, Fragility = 1f, Durability = 1f, LoopVolume = 0.5f;
        public Loop Loop = Loop.None;
        public Hit Hit = Hit.Plink;
        public Blind Blind = Blind.None;
        public bool Sun;
        public bool SingleBox;
        public bool AllowTilt;
        public Action<Transform> Build;
    }

    internal enum Loop { None, Hum }
    internal enum Hit { Plink, Thud }
    internal enum Blind { None, White }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "DestroyObjectRPC")]
    internal static class DestroyObjectRpcPatch
    {
        [HarmonyPrefix]
        private static void Prefix(PhysGrabObjectImpactDetector __instance)
        {
            try { SunBurst.OnDestroying(__instance); }
            catch (Exception ex) { Plugin.Log.LogError("SunBurst: " + ex); }
        }
    }

    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "oneshot.valuables";
        public const string PluginName = "OneShotValuables";
        public const string PluginVersion = "0.1.2";
        internal static ManualLogSource Log;
        internal static ConfigEntry<float> ValueMultiplier;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<float> SunFragility;
        internal static ConfigEntry<bool> DebugSunOnGrab;

        private readonly Dictionary<string, ConfigEntry<bool>> enabledMap = new Dictionary<string, ConfigEntry<bool>>();
        private List<Def> defs;

        private static readonly string[] Sizes = { "tiny", "small", "medium", "big", "wide", "tall", "veryTall" };
        // цепочка поиска образца: сначала того же размера, потом соседних
        private static readonly Dictionary<string, string[]> Fallback = new Dictionary<string, string[]>
        {
            { "tiny", new[] { "tiny", "small" } },
            { "small", new[] { "small", "medium", "tiny" } },
            { "medium", new[] { "medium", "small", "big" } },
            { "big", new[] { "big", "medium" } },
            { "wide", new[] { "wide", "big", "medium" } },
            { "tall", new[] { "tall", "medium" } },
            { "veryTall", new[] { "veryTall", "tall", "big" } },
        };

        void Awake()
        {
            // Assigned first because later steps, including the Harmony failure path, write to it.
            Log = Logger;
            ValueMultiplier = Config.Bind("General", "ValueMultiplier", 1f, "Общий множитель цены всех ценностей мода (1 = как рассчитано, 2 = в два раза дороже).");
            SoundVolume = Config.Bind("General", "SoundVolume", 1f, new ConfigDescription("Громкость звуков мода (в руках и при ударе).", new AcceptableValueRange<float>(0f, 2f)));
            SunFragility = Config.Bind("Valuables", "SunLampFragility", 4f, new ConfigDescription("Насколько хрупкая Sun Lamp (1 = как обычная ценность, 4 = очень хрупкая, ломается от лёгких ударов). Применяется при запуске игры.", new AcceptableValueRange<float>(0.5f, 10f)));
            DebugSunOnGrab = Config.Bind("Debug", "SunFlashOnGrab", false, "Тест: Sun Lamp даёт вспышку, когда её берут в руки (чтобы проверить эффект, не ломая лампу).");

            // Must follow the SunFragility binding, since Models.All reads its value. Each Def
            // also gets its own on/off entry keyed by Id.
            defs = Models.All();
            foreach (var d in defs)
                enabledMap[d.Id] = Config.Bind("Valuables", d.Id, true, "Включить: " + d.Name);

            SoundKit.Init();
            BlindOverlay.Create();
            // A patch failure is logged and loading continues; only the destroy hook is lost.
            try { new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly); }
            catch (Exception ex) { Log.LogError("Harmony-патчи не применились (Sun Lamp не будет слепить при разрушении): " + ex); }
            StartCoroutine(RegisterRoutine());
            Log.LogInfo("OneShotValuables v" + PluginVersion + " загружен, жду готовности игры и REPOLib...");
        }

        private IEnumerator RegisterRoutine()
        {
            Dictionary<string, GameObject> sources = null;
            float waited = 0f;
            // Polls once per frame for up to 180 seconds of unscaled time, so a zero timeScale
            // does not stall the count. Sources are collected only after bundles report ready, and
            // the loop ends once at least one size class has a template.
            while (waited < 180f)
            {
                if (BundlesReady(waited))
                {
                    sources = CollectSources();
                    if (sources.Count > 0) break;
                }
                waited += Time.unscaledDeltaTime;
                yield return null;
            }

            if (sources == null || sources.Count == 0)
            {
                Log.LogError("Не нашёл ни одной ванильной ценности для образца. Регистрация отменена.");
                yield break;
            }
            Log.LogInfo("Образцы найдены: " + string.Join(", ", sources.Keys));

            int ok = 0;
            foreach (var def in defs)
            {
                // Disabled entries are skipped without counting, so the summary reports registered
                // valuables out of all Defs.
                if (!enabledMap[def.Id].Value) continue;

                GameObject src = Pick(sources, def.Size);
                if (src == null)
                {
                    Log.LogWarning("[" + def.Id + "] нет подходящего образца размера " + def.Size + ".");
                    continue;
                }

                GameObject prefab = null;
                try
                {
                    prefab = ValuableFactory.Build(def, src, Log);
                    if (prefab != null)
                    {
                        Valuables.RegisterValuable(prefab);
                        ok++;
                        Log.LogInfo("Зарегистрирована ценность: " + def.Name + " (" + def.Size + ", образец " + src.name + ")");
                    }
                }
                catch (Exception ex) { Log.LogError(string.Format("[{0}] ошибка: {1}", def.Id, ex)); }
                // Sits outside the try because C# forbids yield return inside a try with a catch.
                // It spreads one build per frame, and an exception in one Def is logged without
                // stopping the rest.
                yield return null;
            }
            Log.LogInfo(string.Format("Готово: зарегистрировано ценностей {0} из {1}.", ok, defs.Count));
        }

        /// <summary>
        /// Reads BundleLoader.AllBundlesLoaded through reflection, public or not. If the property
        /// is missing or reading it throws, readiness is assumed after 15 seconds; if it exists,
        /// its value alone decides.
        /// </summary>
        private static bool BundlesReady(float waited)
        {
            try
            {
                var prop = typeof(BundleLoader).GetProperty("AllBundlesLoaded", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                if (prop != null) return (bool)prop.GetValue(null, null);
            }
            catch { }
            return waited > 15f; // фолбэк, если свойства нет
        }

        /// <summary>
        /// Walks the size's fallback chain and returns the first template present: medium tries
        /// medium, then small, then big. Sizes without a chain try only themselves. Null means
        /// nothing matched.
        /// </summary>
        private static GameObject Pick(Dictionary<string, GameObject> map, string size)
        {
            string[] chain;
            if (!Fallback.TryGetValue(size, out chain)) chain = new[] { size };
            foreach (var s in chain)
            {
                GameObject g;
                if (map.TryGetValue(s, out g) && g != null) return g;
            }
            return null;
        }

        /// <summary>
        /// Returns an empty map while RunManager or its level list is missing, which keeps the
        /// coroutine polling.
        /// </summary>
        private static Dictionary<string, GameObject> CollectSources()
        {
            var map = new Dictionary<string, GameObject>();
            var run = RunManager.instance;
            if (run == null || run.levels == null) return map;
            foreach (var level in run.levels)
            {
                if (level == null || level.ValuablePresets == null) continue;
                foreach (var preset in level.ValuablePresets)
                {
                    if (preset == null) continue;
                    TryAdd(map, "tiny", preset.tiny);
                    TryAdd(map, "small", preset.small);
                    TryAdd(map, "medium", preset.medium);
                    TryAdd(map, "big", preset.big);
                    TryAdd(map, "wide", preset.wide);
                    TryAdd(map, "tall", preset.tall);
                    TryAdd(map, "veryTall", preset.veryTall);
                }
            }
            return map;
        }

        /// <summary>
        /// The first preset that yields a size wins, since later calls return early once the key
        /// exists. Within a list, the first prefab accepted by IsCleanSource is taken, and an
        /// exception reading Prefab counts as null.
        /// </summary>
        private static void TryAdd(Dictionary<string, GameObject> map, string size, IEnumerable<PrefabRef> list)
        {
            if (list == null || map.ContainsKey(size)) return;
            foreach (var pref in list)
            {
                GameObject g = null;
                try { g = pref != null ? pref.Prefab : null; } catch { }
                if (ValuableFactory.IsCleanSource(g)) { map[size] = g; break; }
            }
        }
    }
}
