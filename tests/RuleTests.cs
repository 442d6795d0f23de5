/*
 * Checks the config switches, sample fallbacks, the registration timeout and the flash rules that
 * the job tests rely on. Each test boots through Host.Start, whose optional samples callback edits
 * the level's preset lists before registration picks its template prefabs.
 */
using System.Linq;
using REPOLib.Modules;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace OneShotValuables.Tests
{
    // The rules, branches and error paths the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void SwitchedOffValuableIsNotRegistered()
        {
            // Switching off niko_figure registers one of two, leaving only the lamp in the list.
            var log = Host.Start("[Valuables]\nniko_figure = false\n");

            Assert.Contains("зарегистрировано ценностей 1 из 2", log);
            Assert.Equal(new[] { "Valuable Sun Lamp" }, Valuables.RegisteredValuables.Select(p => p.name));
        }

        [Fact]
        public void MissingSizeFallsBackAlongItsChainOrIsWarnedAbout()
        {
            // With the medium list empty, the medium-sized lamp falls back to the small sample.
            var log = Host.Start(samples: p => p.medium.Clear());
            Assert.Contains("Sun Lamp (medium, образец Valuable Sample Small)", log);

            // When only a tiny sample remains, the medium chain never reaches tiny, so the lamp is
            // warned about and none of the two is registered.
            log = Host.Start(samples: p =>
            {
                p.small.Clear(); p.medium.Clear(); p.big.Clear();
                p.tiny.Add(new PrefabRef { Prefab = GameContent.Sample(ValuableVolume.Type.Tiny) });
            });
            Assert.Contains("[sun_lamp] нет подходящего образца размера medium.", log);
            Assert.Contains("зарегистрировано ценностей 0 из 2", log);
        }

        [Fact]
        public void NoSampleAtAllIsAnErrorAfter180Seconds()
        {
            // With no small, medium or big samples, registration keeps waiting. 170 s in 1 s steps
            // produce no error, and 11 more (181 s total) pass the 180 s limit, so the error is
            // logged and nothing is registered.
            Host.Start(samples: p => { p.small.Clear(); p.medium.Clear(); p.big.Clear(); });
            Host.Play(170f, 1f);
            Assert.DoesNotContain("Не нашёл", Host.Log.ToString());
            Host.Play(11f, 1f);

            Assert.Contains("Не нашёл ни одной ванильной ценности для образца. Регистрация отменена.", Host.Log.ToString());
            Assert.Empty(Valuables.RegisteredValuables);
        }

        [Fact]
        public void SampleWithoutImpactDetectorIsPassedOver()
        {
            // A medium sample without PhysGrabObjectImpactDetector is placed first, and selection
            // must skip it for the next medium sample.
            var log = Host.Start(samples: p =>
            {
                var bad = GameContent.Sample(ValuableVolume.Type.Medium);
                bad.name = "Bad";
                Object.Destroy(bad.GetComponent<PhysGrabObjectImpactDetector>());
                p.medium.Insert(0, new PrefabRef { Prefab = bad });
            });

            Assert.Contains("Sun Lamp (medium, образец Valuable Sample Medium)", log);
        }

        [Fact]
        public void FlashWeakensOffAimAndSparesAPlayerLookingAwayFarOrBehindCover()
        {
            Host.Start();
            var cam = GameContent.Camera.transform;
            // Spawns the lamp at the given distance and, if asked, puts a 2×2 box collider 2 m
            // ahead. It turns the camera by the yaw, breaks the lamp, and returns the overlay
            // alpha one frame later, restoring the camera first.
            float FlashAfterBreak(float distance, float yaw, bool cover)
            {
                var item = Host.Spawn("Sun Lamp", distance);
                var wall = new GameObject("Wall");
                wall.transform.position = new Vector3(0, 0, 2);
                if (cover) wall.AddComponent<BoxCollider>().size = new Vector3(2, 2, 0.2f);
                cam.localEulerAngles = new Vector3(0, yaw, 0);
                Host.Settle();
                item.GetComponent<PhysGrabObjectImpactDetector>().DestroyObjectRPC();
                Host.Play(1f / 60f);
                Object.Destroy(wall);
                cam.localEulerAngles = Vector3.zero;
                return GUI.lastDrawnColor.a;
            }

            // At 60 degrees off aim the flash weakens to 0.6 to 0.8. At 100 degrees, at 46 m, or
            // behind the wall, it stays below 0.05.
            Assert.InRange(FlashAfterBreak(3f, 60f, false), 0.6f, 0.8f);
            Assert.True(FlashAfterBreak(3f, 100f, false) < 0.05f);
            Assert.True(FlashAfterBreak(46f, 0f, false) < 0.05f);
            Assert.True(FlashAfterBreak(3f, 0f, true) < 0.05f);
        }

        [Fact]
        public void FlashFiresOnceExceptOnEveryGrabInDebug()
        {
            Host.Start();
            var item = Host.Spawn("Sun Lamp");
            // Neither direct OnDestroying call leaves a visible overlay: the value Settle returns
            // and the next frame's alpha both stay below 0.05.
            SunBurst.OnDestroying(item.GetComponent<PhysGrabObjectImpactDetector>());
            Assert.True(Host.Settle() < 0.05f);
            SunBurst.OnDestroying(item.GetComponent<PhysGrabObjectImpactDetector>());
            Host.Play(1f / 60f);
            Assert.True(GUI.lastDrawnColor.a < 0.05f);

            // With SunFlashOnGrab on, each of two successive grabs must flash to near full alpha.
            Host.Start("[Debug]\nSunFlashOnGrab = true\n");
            item = Host.Spawn("Sun Lamp");
            for (int grab = 0; grab < 2; grab++)
            {
                Host.Settle();
                Host.Hold(item, true);
                Host.Play(1f / 60f);
                Assert.True(GUI.lastDrawnColor.a > 0.9f);
                Host.Hold(item, false);
            }
        }
    }
}
