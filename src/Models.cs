/*
 * Lists the mod's valuables as Def records, each pairing gameplay numbers with a Build callback
 * that constructs its visuals under a given transform. Both builders load an imported model file.
 * The Sun Lamp also adds a point light and a Glow on the first imported part.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OneShotValuables
{
    internal static class Models
    {
        /// <summary>
        /// Builds a new list on each call. The Sun Lamp reads Plugin.SunFragility.Value here, so
        /// that config entry must already be bound when this runs.
        /// </summary>
        public static List<Def> All()
        {
            return new List<Def>
            {
                new Def { Id = "sun_lamp", Name = "Sun Lamp", Size = "medium", Value = 2.2f,
                     Mass = 0.8f, Fragility = Plugin.SunFragility.Value, Durability = 0.6f, Loop = Loop.Hum, LoopVolume = 0.25f, Hit = Hit.Plink,
                     Sun = true, SingleBox = true,
                    Build = SunLamp },
                new Def { Id = "niko_figure", Name = "Niko Figure", Size = "medium", Value = 2.0f, Mass = 0.7f, Fragility = 1.0f,
                    Hit = Hit.Thud, SingleBox = true, Build = NikoFigure },
            };
        }

        private static void AddGlow(Transform t, Color c, float min, float max, float speed, Light l = null, float lightMax = 1.5f)
        {
            var g = t.gameObject.AddComponent<Glow>();
            g.color = c; g.minIntensity = min; g.maxIntensity = max; g.speed = speed;
            g.lightSource = l; g.lightMax = lightMax;
        }

        private static void SunLamp(Transform t)
        {
            var glowColor = new Color(1.0f, 0.82f, 0.35f);
            var parts = ImportedModel.Build(t, "sun.mvm", false);
            var lg = new GameObject("SunLight");
            lg.transform.SetParent(t, false);
            lg.transform.localPosition = new Vector3(0, 0.65f, 0);
            var light = lg.AddComponent<Light>();
            light.type = LightType.Point; light.range = 7f; light.intensity = 1.2f; light.color = glowColor;
            light.shadows = LightShadows.None;
            // The Glow is added only when the import produced at least one part, and it is handed
            // the light with a peak of 1.4.
            if (parts.Count > 0)
                AddGlow(parts[0].Transform, Color.white, 0.35f, 0.9f, 2.5f, light, 1.4f);
        }

        private static void NikoFigure(Transform t)
        {
            ImportedModel.Build(t, "niko.mvm", true);
        }
    }
}
