using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OneShotValuables.Tests
{
    // Does the loader's and the game's part, as the example does.
    internal static class Host
    {
        public static readonly StringWriter Log = new StringWriter();
        private static readonly List<GameObject> Spawned = new List<GameObject>();

        // Writes the cfg file, loads a level with small, medium and big samples (changed by
        // samples), adds Plugin to a GameObject and plays frames until registration is over.
        public static string Start(string config = "", Action<LevelValuables> samples = null)
        {
            foreach (var go in Spawned) Object.Destroy(go);
            Spawned.Clear();
            var level = GameContent.Load(ValuableVolume.Type.Small, ValuableVolume.Type.Medium, ValuableVolume.Type.Big);
            GameContent.Camera.transform.localEulerAngles = Vector3.zero;
            samples?.Invoke(level.ValuablePresets[0]);
            var path = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", "oneshot.valuables.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, config);
            BundleLoader.AllBundlesLoaded = false;
            Valuables.RegisteredValuables.Clear();
            Log.GetStringBuilder().Clear();
            Console.SetOut(Log);
            var manager = new GameObject("BepInEx_Manager");
            Spawned.Add(manager);
            manager.AddComponent<Plugin>();
            Play(0.1f);
            BundleLoader.AllBundlesLoaded = true;
            Play(0.5f);
            return Log.ToString();
        }

        public static void Play(float seconds, float dt = 1f / 60f)
        {
            for (int i = 0; i < Math.Round(seconds / dt); i++) EngineLoop.Frame(dt);
        }

        // Spawns a registered valuable the given distance in front of the camera.
        public static GameObject Spawn(string name, float distance = 3f)
        {
            var item = Object.Instantiate(Valuables.RegisteredValuables.First(p => p.name == "Valuable " + name));
            item.transform.position = GameContent.Camera.transform.forward * distance;
            Spawned.Add(item);
            return item;
        }

        public static void Hold(GameObject item, bool held, PhysGrabber by = null)
        {
            var pgo = item.GetComponent<PhysGrabObject>();
            pgo.grabbed = held;
            pgo.playerGrabbing.Clear();
            if (held) pgo.playerGrabbing.Add(by ?? GameContent.LocalGrabber);
        }

        public static void Hit(GameObject item, float speed) =>
            item.SendMessage("OnCollisionEnter", new Collision { relativeVelocity = new Vector3(0, -speed, 0) });

        public static AudioSource ImpactSource(GameObject item) => item.GetComponentsInChildren<AudioSource>(true).First(s => !s.loop);

        // Lets any flash die out; after this the overlay's last drawn alpha is close to zero.
        public static float Settle()
        {
            Play(10f);
            return GUI.lastDrawnColor.a;
        }
    }
}
