using System;
using BepInEx.Logging;
using UnityEngine;

namespace OneShotValuables
{
    // Собирает префаб ценности из ванильного образца.
    internal static class ValuableFactory
    {
        /// <summary>
        /// Prefabs wait under this inactive holder, so nothing in them wakes before the game
        /// spawns a copy. It is kept across scene loads.
        /// </summary>
        private static Transform holder;

        public static bool IsCleanSource(GameObject g)
        {
            if (g == null) return false;
            var root = g.transform.root.gameObject;
            // The sun flash hooks the impact detector, so a sample without one is of no use.
            return root.GetComponent<ValuableObject>() != null && root.GetComponent<PhysGrabObject>() != null
                && root.GetComponent<PhysGrabObjectImpactDetector>() != null;
        }

        public static GameObject Build(Def def, GameObject src, ManualLogSource log)
        {
            var renderers = src.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length > 0) MeshKit.BaseMaterial = renderers[0].sharedMaterial;
            if (holder == null)
            {
                var h = new GameObject("MV_Prefabs");
                h.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(h);
                holder = h.transform;
            }

            var go = UnityEngine.Object.Instantiate(src, holder);
            go.name = "Valuable " + def.Name;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.Destroy(r);
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.Destroy(mf);
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);

            var model = MeshKit.Group(go.transform, "Model", Vector3.zero, Vector3.zero);
            def.Build(model);
            // The model sits at the root's origin, so its bounds are also in the root's space.
            Bounds bounds;
            if (!MeshKit.GetModelBounds(model, out bounds))
            {
                log.LogWarning("[" + def.Id + "] у модели нет мешей, ценность пропущена.");
                UnityEngine.Object.Destroy(go);
                return null;
            }
            if (def.SingleBox) AddBox(go, bounds);
            else
            {
                foreach (var mf in model.GetComponentsInChildren<MeshFilter>(true))
                    if (MeshKit.GetModelBounds(mf.transform, out bounds)) AddBox(mf.gameObject, bounds);
            }

            // Own copies of the presets: the sample's stay as they were.
            var vo = go.GetComponent<ValuableObject>();
            vo.valuePreset = UnityEngine.Object.Instantiate(vo.valuePreset);
            vo.valuePreset.valueMin *= def.Value * Plugin.ValueMultiplier.Value;
            vo.valuePreset.valueMax *= def.Value * Plugin.ValueMultiplier.Value;
            vo.durabilityPreset = UnityEngine.Object.Instantiate(vo.durabilityPreset);
            vo.durabilityPreset.fragility *= def.Fragility;
            vo.durabilityPreset.durability *= def.Durability;
            vo.physAttributePreset = UnityEngine.Object.Instantiate(vo.physAttributePreset);
            vo.physAttributePreset.mass *= def.Mass;
            ValuableVolume.Type size;
            if (Enum.TryParse(def.Size, true, out size)) vo.volumeType = size;

            go.AddComponent<ImpactSound>().clip = SoundKit.Clip(def.Hit);
            if (def.Loop != Loop.None)
            {
                var loop = go.AddComponent<HeldLoop>();
                loop.clip = SoundKit.Clip(def.Loop);
                loop.volume = def.LoopVolume;
            }
            if (def.Blind != Blind.None) go.AddComponent<BlindOnHold>().kind = def.Blind;
            // The impact detector is on the root (IsCleanSource), and OnDestroying looks upward from it.
            if (def.Sun) go.AddComponent<SunBurst>();
            return go;
        }

        private static void AddBox(GameObject go, Bounds bounds)
        {
            var box = go.AddComponent<BoxCollider>();
            box.center = bounds.center;
            box.size = bounds.size;
        }
    }
}
