// Stand-in for the REPOLib library: the bundle-loaded flag the host sets and the registration of
// a valuable prefab into the levels' valuable lists.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib
{
    public static class BundleLoader
    {
        public static bool AllBundlesLoaded { get; set; }
    }
}

namespace REPOLib.Modules
{
    public static class Valuables
    {
        public static List<GameObject> RegisteredValuables { get; } = new List<GameObject>();

        // Adds the prefab to the list of its size in every level's valuable presets.
        public static void RegisterValuable(GameObject prefab)
        {
            var size = prefab.GetComponent<ValuableObject>().volumeType;
            foreach (var level in RunManager.instance.levels)
                foreach (var preset in level.ValuablePresets)
                    preset.ListOf(size).Add(new PrefabRef { Prefab = prefab });
            RegisteredValuables.Add(prefab);
        }
    }
}
