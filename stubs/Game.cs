// Stand-in for the host game's own types (global namespace) and its content: a level whose
// presets hold vanilla sample valuables, a main camera, the mixer groups and a local grabber.
// The example and the tests share this content.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class PhysGrabber : MonoBehaviour
{
    public bool isLocal;
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    // The game calls this when the item breaks; it destroys the item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObjectRPC() => Object.Destroy(gameObject);
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public List<Level> levels = new List<Level>();
    private void Awake() => instance = this;
}

public class Level : ScriptableObject
{
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>(), small = new List<PrefabRef>(), medium = new List<PrefabRef>(),
        big = new List<PrefabRef>(), wide = new List<PrefabRef>(), tall = new List<PrefabRef>(), veryTall = new List<PrefabRef>();

    public List<PrefabRef> ListOf(ValuableVolume.Type size) =>
        new[] { tiny, small, medium, big, wide, tall, veryTall }[(int)size];
}

public class PrefabRef
{
    public GameObject Prefab { get; set; }
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
}

public class Value : ScriptableObject
{
    public float valueMin, valueMax;
}

public class Durability : ScriptableObject
{
    public float fragility, durability;
}

public class PhysAttribute : ScriptableObject
{
    public float mass;
}

public class ValuableObject : MonoBehaviour
{
    public Value valuePreset;
    public Durability durabilityPreset;
    public PhysAttribute physAttributePreset;
    public ValuableVolume.Type volumeType;
}

public static class GameContent
{
    public static Camera Camera { get; private set; }
    public static PhysGrabber LocalGrabber { get; private set; }

    // Makes the camera, mixer groups and grabber once, and a fresh run whose one level holds a
    // sample valuable of each given size.
    public static Level Load(params ValuableVolume.Type[] sizes)
    {
        if (Camera == null)
        {
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            Camera = cam.AddComponent<Camera>();
            new AudioMixerGroup("Music");
            new AudioMixerGroup("SFX");
            LocalGrabber = new GameObject("Player").AddComponent<PhysGrabber>();
            LocalGrabber.isLocal = true;
        }
        if (RunManager.instance != null) Object.Destroy(RunManager.instance.gameObject);
        var level = ScriptableObject.CreateInstance<Level>();
        var preset = ScriptableObject.CreateInstance<LevelValuables>();
        level.ValuablePresets.Add(preset);
        foreach (var size in sizes) preset.ListOf(size).Add(new PrefabRef { Prefab = Sample(size) });
        new GameObject("Run Manager").AddComponent<RunManager>().levels.Add(level);
        return level;
    }

    // A vanilla valuable prefab, kept far below the level so it stays out of the way.
    public static GameObject Sample(ValuableVolume.Type size)
    {
        var go = new GameObject("Valuable Sample " + size);
        go.transform.position = new Vector3(0, -1000, 0);
        var vo = go.AddComponent<ValuableObject>();
        vo.volumeType = size;
        vo.valuePreset = ScriptableObject.CreateInstance<Value>();
        vo.valuePreset.valueMin = 1000f;
        vo.valuePreset.valueMax = 3000f;
        vo.durabilityPreset = ScriptableObject.CreateInstance<Durability>();
        vo.durabilityPreset.fragility = 50f;
        vo.durabilityPreset.durability = 100f;
        vo.physAttributePreset = ScriptableObject.CreateInstance<PhysAttribute>();
        vo.physAttributePreset.mass = 2f;
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.up, Vector3.forward }, triangles = new[] { 0, 1, 2 } };
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Sample" };
        go.AddComponent<BoxCollider>();
        return go;
    }
}
