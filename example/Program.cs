// The start: does the BepInEx loader's part and the game's part on the stand-ins in stubs/.
using System;
using System.Linq;
using OneShotValuables;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    internal static class Program
    {
        private static void Main()
        {
            GameContent.Load(ValuableVolume.Type.Small, ValuableVolume.Type.Medium, ValuableVolume.Type.Big);
            // The loader: the plug-in goes on a new GameObject, then frames play at 60 a second.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Play(0.5f);
            BundleLoader.AllBundlesLoaded = true;
            Play(3f);

            // The game: each registered valuable is spawned, held, dropped, hit and broken.
            var ring = Resources.FindObjectsOfTypeAll<AudioSource>().First(s => s.gameObject.name == "MV_BlindOverlay");
            foreach (var prefab in Valuables.RegisteredValuables.ToList())
            {
                var item = Object.Instantiate(prefab);
                item.transform.position = GameContent.Camera.transform.position + GameContent.Camera.transform.forward * 3f;
                var pgo = item.GetComponent<PhysGrabObject>();
                var sources = item.GetComponentsInChildren<AudioSource>(true);
                var loop = sources.FirstOrDefault(s => s.loop);
                var impact = sources.First(s => !s.loop);

                pgo.grabbed = true;
                pgo.playerGrabbing.Add(GameContent.LocalGrabber);
                Play(1f);
                Report(prefab.name, "held 1 s", loop, impact);
                pgo.grabbed = false;
                pgo.playerGrabbing.Clear();
                Play(1f / 60f);
                Report(prefab.name, "let go", loop, impact);
                item.SendMessage("OnCollisionEnter", new Collision { relativeVelocity = new Vector3(0, -8f, 0) });
                Play(1f / 60f);
                Report(prefab.name, "hit at 8 m/s", loop, impact);
                item.GetComponent<PhysGrabObjectImpactDetector>().DestroyObjectRPC();
                Play(1f);
                Report(prefab.name, "broken, 1 s later", loop, ring);
            }
        }

        private static void Play(float seconds)
        {
            for (int i = 0; i < Math.Round(seconds * 60f); i++) EngineLoop.Frame(1f / 60f);
        }

        private static void Report(string item, string step, AudioSource loop, AudioSource oneShot)
        {
            var c = GUI.lastDrawnColor;
            Console.WriteLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0} | {1} | loop: {2} | one-shot: {3} at {4:F2} | overlay: rgb({5:F2}, {6:F2}, {7:F2}) alpha {8:F2}",
                item, step, loop == null ? "none" : string.Format(System.Globalization.CultureInfo.InvariantCulture, "volume {0:F2}, playing {1}", loop.volume, loop.isPlaying),
                oneShot.lastOneShot == null ? "none" : oneShot.lastOneShot.name, oneShot.lastOneShotVolume, c.r, c.g, c.b, c.a));
        }
    }
}
