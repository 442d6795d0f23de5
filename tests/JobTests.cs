/*
 * Exercises the mod end to end. Each test boots the plugin through Host.Start, which takes
 * optional config text and returns the load log. It then spawns items, advances simulated time
 * with Host.Play, and reads back lights, materials, audio sources and the overlay colour
 * GUI.lastDrawnColor. Host.Hold, Host.Hit and Host.Settle drive grabbing, impacts and resting, and
 * Host.ImpactSource exposes the source whose last one-shot is checked. All but the mesh test start
 * with Host.Start, because the registered valuables and level presets they read come from that
 * start.
 */
using System.IO;
using System.Linq;
using REPOLib.Modules;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace OneShotValuables.Tests
{
    // One test a job (../shared/JOBS.md), each through Plugin as the loader starts it.
    public class JobTests
    {
        [Fact]
        public void LoadReadsEditedSettingsAndWritesEveryKey()
        {
            // Only ValueMultiplier is set here, so every other key asserted in the config file
            // below must have been written by the loader with its default value.
            var log = Host.Start("[General]\nValueMultiplier = 3\n");

            Assert.Contains("v0.1.2 загружен", log);
            // The first registered valuable is the sun lamp, whose base minimum is 2200 in the
            // lamp test, so a multiplier of 3 gives 2200 × 3 = 6600; the check allows one decimal
            // place.
            Assert.Equal(6600f, Valuables.RegisteredValuables[0].GetComponent<ValuableObject>().valuePreset.valueMin, 1);
            var cfg = File.ReadAllText(Path.Combine("BepInEx", "config", "oneshot.valuables.cfg"));
            foreach (var line in new[] { "ValueMultiplier = 3", "SoundVolume = 1", "SunLampFragility = 4", "sun_lamp = true", "niko_figure = true", "SunFlashOnGrab = false" })
                Assert.Contains(line, cfg);
        }

        [Fact]
        public void RegistrationPutsBothValuablesIntoTheLevel()
        {
            var log = Host.Start();

            Assert.Contains("зарегистрировано ценностей 2 из 2", log);
            // The sample that was already in the medium list stays first, and the two new prefabs
            // follow it in registration order.
            var medium = RunManager.instance.levels[0].ValuablePresets[0].medium.Select(p => p.Prefab.name);
            Assert.Equal(new[] { "Valuable Sample Medium", "Valuable Sun Lamp", "Valuable Niko Figure" }, medium);
        }

        [Fact]
        public void SunLampGlowsDrivesItsLightHumsAndPlinks()
        {
            Host.Start();
            var prefab = Valuables.RegisteredValuables.First(p => p.name == "Valuable Sun Lamp").GetComponent<ValuableObject>();
            // Values are rounded to three places before comparison, so float noise in the presets
            // cannot fail the exact array match.
            Assert.Equal(new[] { 2200f, 6600f, 1.6f, 200f, 60f }, new[] { prefab.valuePreset.valueMin, prefab.valuePreset.valueMax,
                prefab.physAttributePreset.mass, prefab.durabilityPreset.fragility, prefab.durabilityPreset.durability }.Select(v => (float)System.Math.Round(v, 3)));
            var item = Host.Spawn("Sun Lamp");
            var light = item.GetComponentsInChildren<Light>(true).Single(l => l.gameObject.name == "SunLight");
            var glowing = item.GetComponentsInChildren<MeshRenderer>(true)[0].sharedMaterial;

            // Sampling 120 frames at 60 fps covers two seconds. The ranges require both the lowest
            // and highest intensity to stay near 1, so the light neither goes dark nor blows out.
            float min = float.MaxValue, max = 0f;
            for (int i = 0; i < 120; i++)
            {
                Host.Play(1f / 60f);
                min = System.Math.Min(min, light.intensity);
                max = System.Math.Max(max, light.intensity);
            }
            Assert.InRange(min, 0.7f, 1.2f);
            Assert.InRange(max, 0.9f, 1.4f);
            Assert.True(glowing.IsKeywordEnabled("_EMISSION") && glowing.GetColor("_EmissionColor").r > 0.3f);

            // Half a second of holding lets the looping hum start. A hit at speed 6 is above the
            // impact threshold, while 2.4 is not in the cooldown test, so the plink one-shot must
            // be recorded.
            Host.Hold(item, true);
            Host.Play(0.5f);
            Assert.True(item.GetComponentsInChildren<AudioSource>(true).Single(s => s.loop).isPlaying);
            Host.Hit(item, 6f);
            Assert.Equal("MV_Plink", Host.ImpactSource(item).lastOneShot.name);
        }

        [Fact]
        public void BreakingTheSunLampFlashesTheWorldAndBlindsThePlayer()
        {
            Host.Start();
            var item = Host.Spawn("Sun Lamp");
            Host.Settle();

            // The destroy RPC is called directly to run the break path. One 60 fps frame later,
            // the item must be gone and the overlay, ring and flash light must be present.
            item.GetComponent<PhysGrabObjectImpactDetector>().DestroyObjectRPC();
            Host.Play(1f / 60f);

            Assert.True(item == null);
            Assert.InRange(GUI.lastDrawnColor.a, 0.9f, 1f);
            var ring = Resources.FindObjectsOfTypeAll<AudioSource>().Single(s => s.gameObject.name == "MV_BlindOverlay");
            Assert.Same(SoundKit.Ring, ring.lastOneShot);
            Assert.Contains(Resources.FindObjectsOfTypeAll<Light>(), l => l.gameObject.name == "MV_SunFlash" && l.intensity > 10f);
            // After 1.3 more seconds, the flash light must have removed itself.
            Host.Play(1.3f);
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Light>(), l => l.gameObject.name == "MV_SunFlash");
        }

        [Fact]
        public void NikoFigureIsTexturedWithoutEmissionAndThuds()
        {
            Host.Start();
            var prefab = Valuables.RegisteredValuables.First(p => p.name == "Valuable Niko Figure").GetComponent<ValuableObject>();
            Assert.Equal(new[] { 2000f, 6000f, 1.4f }, new[] { prefab.valuePreset.valueMin, prefab.valuePreset.valueMax,
                prefab.physAttributePreset.mass }.Select(v => (float)System.Math.Round(v, 3)));
            var item = Host.Spawn("Niko Figure");
            var mat = item.GetComponentsInChildren<MeshRenderer>(true).Single().sharedMaterial;

            // The figure's main texture is 4 pixels wide, and unlike the lamp it has no emission
            // and no HeldLoop component.
            Assert.Equal(4, mat.GetTexture("_MainTex").width);
            Assert.False(mat.IsKeywordEnabled("_EMISSION"));
            Assert.Equal(0f, mat.GetColor("_EmissionColor").r);
            Assert.Null(item.GetComponent<HeldLoop>());
            Host.Hit(item, 6f);
            Assert.Equal("MV_Thud", Host.ImpactSource(item).lastOneShot.name);
        }

        [Fact]
        public void HeldLoopFadesInWithTheVolumeSettingAndStopsAfterRelease()
        {
            Host.Start("[General]\nSoundVolume = 2\n");
            var item = Host.Spawn("Sun Lamp");
            var loop = item.GetComponentsInChildren<AudioSource>(true).Single(s => s.loop);

            Host.Hold(item, true);
            // With SoundVolume 2, the fade passes about 0.2 at 0.1 s and settles at exactly 0.5 by
            // 0.3 s.
            Host.Play(0.1f);
            Assert.InRange(loop.volume, 0.15f, 0.25f);
            Host.Play(0.2f);
            Assert.Equal(0.5f, loop.volume, 3);
            // After release, the hum fades below 0.5 but is still playing at 0.1 s, and it has
            // stopped by 0.3 s.
            Host.Hold(item, false);
            Host.Play(0.1f);
            Assert.True(loop.isPlaying && loop.volume < 0.5f);
            Host.Play(0.2f);
            Assert.False(loop.isPlaying);
        }

        [Fact]
        public void ImpactSoundFollowsSpeedAboveThresholdAtMostOncePerCooldown()
        {
            Host.Start();
            var item = Host.Spawn("Niko Figure");
            var source = Host.ImpactSource(item);

            // Trace: 2.4 is below the threshold, so nothing plays, and 6 plays at 0.5. The hit at
            // 12 comes only 0.1 s after that and is dropped, leaving 0.5. The hit at 24 comes 0.15
            // s after the accepted one and plays at full volume 1. So the cooldown lies between
            // 0.1 and 0.15 s, and pitch varies within ±0.08.
            Host.Hit(item, 2.4f);
            Assert.Null(source.lastOneShot);
            Host.Hit(item, 6f);
            Assert.Equal(0.5f, source.lastOneShotVolume, 3);
            Assert.InRange(source.pitch, 0.92f, 1.08f);
            Host.Play(0.1f);
            Host.Hit(item, 12f);
            Assert.Equal(0.5f, source.lastOneShotVolume, 3);
            Host.Play(0.05f);
            Host.Hit(item, 24f);
            Assert.Equal(1f, source.lastOneShotVolume, 3);
        }

        [Fact]
        public void BlindOnHoldBlindsOnlyWhileTheLocalPlayerHolds()
        {
            Host.Start();
            // A throwaway Def with Blind.White tests the blind-on-hold rule apart from the shipped
            // valuables. Its single Part box must end up as the item's only collider.
            var def = new Def { Id = "test", Name = "Test", Size = "small", Blind = Blind.White,
                Build = t => MeshKit.Part(t, "Part", MeshKit.Box(0.2f, 0.2f, 0.2f), Vector3.zero, Color.white) };
            var sample = RunManager.instance.levels[0].ValuablePresets[0].small[0].Prefab;
            var item = Object.Instantiate(ValuableFactory.Build(def, sample, Plugin.Log));
            Assert.Equal("Part", item.GetComponentsInChildren<BoxCollider>(true).Single().gameObject.name);
            Host.Settle();

            // A hold by another grabber must leave the overlay clear. Only the local hold ramps
            // alpha, to about 0.3 after 0.1 s and near 1 after 0.6 s, and release lets it fall
            // back gradually.
            Host.Hold(item, true, new GameObject("Other").AddComponent<PhysGrabber>());
            Host.Play(0.5f);
            Assert.True(GUI.lastDrawnColor.a < 0.05f);
            Host.Hold(item, true);
            Host.Play(0.1f);
            Assert.InRange(GUI.lastDrawnColor.a, 0.2f, 0.4f);
            Host.Play(0.5f);
            Assert.InRange(GUI.lastDrawnColor.a, 0.85f, 1f);
            Host.Hold(item, false);
            Host.Play(0.2f);
            Assert.InRange(GUI.lastDrawnColor.a, 0.5f, 0.8f);
            Object.Destroy(item);
        }

        [Fact]
        public void SoundsGoToTheEffectsGroup()
        {
            Host.Start();
            var item = Host.Spawn("Sun Lamp");

            // Every source on the lamp, including the looping hum, must route through the SFX
            // mixer group.
            Assert.Equal("SFX", GameAudio.Group.name);
            Assert.All(item.GetComponentsInChildren<AudioSource>(true), s => Assert.Same(GameAudio.Group, s.outputAudioMixerGroup));
        }

        [Fact]
        public void SpinnerTurnsTheItemWhileHeldAndEasesOut()
        {
            Host.Start();
            var item = Host.Spawn("Niko Figure");
            // The Spinner is added by hand to the figure. One second of holding must turn it by 60
            // to 75 degrees.
            item.AddComponent<Spinner>();

            Host.Hold(item, true);
            Host.Play(1f);
            var turned = Vector3.Angle(Vector3.forward, item.transform.forward);
            Assert.InRange(turned, 60f, 75f);
            Host.Hold(item, false);
            Host.Play(0.5f);
            // After release the spin must ease out within half a second, so the following half
            // second changes the facing by less than 0.005 degree.
            var stopped = item.transform.forward;
            Host.Play(0.5f);
            Assert.Equal(0f, Vector3.Angle(stopped, item.transform.forward), 2);
        }

        [Fact]
        public void MeshKitCachesByKeyAndDropsDegenerateTrianglesAndModelsNeedTheirResource()
        {
            // Equal arguments must return the same cached mesh instance, compared by reference.
            Assert.Same(MeshKit.Box(1f, 2f, 3f), MeshKit.Box(1f, 2f, 3f));
            var cone = MeshKit.Cone(0.5f, 1f, 8);
            // Per segment one bottom and one side triangle are left; no vertex is shared.
            Assert.Equal(48, cone.triangles.Length);
            Assert.Equal(48, cone.vertices.Length);
            // A missing model resource must surface as FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => ImportedModel.Build(new GameObject("Parent").transform, "missing.mvm"));
        }
    }
}
