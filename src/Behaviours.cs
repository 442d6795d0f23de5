/*
 * Unity components that give valuables sounds, spin, a pulsing glow and a full-screen blinding
 * effect. GameAudio builds 3D audio sources and routes them to a mixer group that it picks once
 * and caches. HeldLoop, Spinner, BlindOnHold and SunBurst look up a PhysGrabObject among their
 * parents in Awake and read its grab state every frame. BlindOnHold and SunBurst draw nothing
 * themselves: they call static methods on the single BlindOverlay instance, and those calls do
 * nothing until Create has run. SunBurst also spawns a short-lived point light, which LightFade
 * dims and then destroys.
 */
using UnityEngine;

namespace OneShotValuables;

// ---------------------------------------------------------------------------
//  Общий аудио-помощник: звуки идут по шине эффектов игры.
// ---------------------------------------------------------------------------
internal static class GameAudio
{
    /// <summary>
    /// Cached result of the scan below. It stays null if no mixer group was found.
    /// </summary>
    private static UnityEngine.Audio.AudioMixerGroup group;
    /// <summary>
    /// Set on first access, so the scan runs only once, even when it finds nothing.
    /// </summary>
    private static bool searched;

    public static UnityEngine.Audio.AudioMixerGroup Group
    {
        get
        {
            if (!searched)
            {
                searched = true;
                // Names containing effect or sfx score 3, sound scores 2, and any name without
                // music, voice or master scores 1; the rest score 0. Because best starts at -1,
                // even a score-0 group is taken when it is the only one, and the strict > keeps
                // the first group at the top score. Example: Master, Music, SFX gives Master (0),
                // then no change for Music, then SFX (3) wins.
                int best = -1;
                foreach (var g in UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Audio.AudioMixerGroup>())
                {
                    string n = g.name.ToLowerInvariant();
                    int score = 0;
                    if (n.Contains("effect") || n.Contains("sfx")) score = 3;
                    else if (n.Contains("sound")) score = 2;
                    else if (!n.Contains("music") && !n.Contains("voice") && !n.Contains("master")) score = 1;
                    if (score > best) { best = score; group = g; }
                }
            }
            return group;
        }
    }

    /// <summary>
    /// Returns a fully 3D, non-autoplaying source with linear falloff from 1.5 m to maxDistance and
    /// no doppler. Its output stays at the default when no group exists.
    /// </summary>
    public static UnityEngine.AudioSource MakeSource(UnityEngine.GameObject go, bool loop, float maxDistance)
    {
        var s = go.AddComponent<UnityEngine.AudioSource>();
        s.playOnAwake = false;
        s.loop = loop;
        s.spatialBlend = 1f;
        s.rolloffMode = UnityEngine.AudioRolloffMode.Linear;
        s.minDistance = 1.5f;
        s.maxDistance = maxDistance;
        s.dopplerLevel = 0f;
        var g = Group;
        if (g != null) s.outputAudioMixerGroup = g;
        return s;
    }
}

// Непрерывный звук, пока предмет в руках.
internal class HeldLoop : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Copied into the source only in Awake, so it must be set before Awake runs for the loop to
    /// have audio.
    /// </summary>
    public UnityEngine.AudioClip clip;
    public float volume = 0.5f;
    public float maxDistance = 18f;

    private UnityEngine.AudioSource src;
    private PhysGrabObject pgo;
    /// <summary>
    /// Fade factor from 0 to 1, multiplied into the source volume.
    /// </summary>
    private float current;

    private void Awake()
    {
        pgo = GetComponentInParent<PhysGrabObject>();
        src = GameAudio.MakeSource(gameObject, true, maxDistance);
        src.clip = clip;
    }

    private void Update()
    {
        if (src == null || clip == null) return;
        bool held = pgo != null && pgo.grabbed;
        // Moves 4 units per second, so a full fade in or out takes 0.25 s. Example: volume 0.5 and
        // SoundVolume 1, at 0.125 s after grabbing current is 0.5, so the output is 0.25.
        current = UnityEngine.Mathf.MoveTowards(current, held ? 1f : 0f, UnityEngine.Time.deltaTime * 4f);
        src.volume = current * volume * Plugin.SoundVolume.Value;
        // Playback starts as soon as the object is grabbed. It stops only once the fade has
        // reached near zero, so releasing it fades the sound out instead of cutting it off.
        if (held && !src.isPlaying) src.Play();
        else if (!held && current <= 0.001f && src.isPlaying) src.Stop();
    }
}

// Короткий удар при столкновении.
internal class ImpactSound : UnityEngine.MonoBehaviour
{
    public UnityEngine.AudioClip clip;
    public float minSpeed = 2.5f;
    public float maxDistance = 25f;

    private UnityEngine.AudioSource src;
    /// <summary>
    /// Seconds left before another impact may play. Counted down in Update.
    /// </summary>
    private float cooldown;

    private void Awake()
    {
        src = GameAudio.MakeSource(gameObject, false, maxDistance);
    }

    private void Update()
    {
        if (cooldown > 0f) cooldown -= UnityEngine.Time.deltaTime;
    }

    private void OnCollisionEnter(UnityEngine.Collision c)
    {
        // Collisions below minSpeed, and any that arrive within 0.12 s of the last sound, are
        // ignored. This keeps a burst of contacts from stacking sounds.
        if (src == null || clip == null || cooldown > 0f) return;
        float speed = c.relativeVelocity.magnitude;
        if (speed < minSpeed) return;
        cooldown = 0.12f;
        // Loudness grows linearly up to full at 12 m/s. Example: 6 m/s gives 0.5 times
        // SoundVolume. Pitch then varies by up to 8% either way.
        float vol = UnityEngine.Mathf.Clamp01(speed / 12f) * Plugin.SoundVolume.Value;
        src.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
        src.PlayOneShot(clip, vol);
    }
}

// ---------------------------------------------------------------------------
//  Вращение. Скорость плавно спадает к нулю, когда предмет отпустили.
// ---------------------------------------------------------------------------
internal class Spinner : UnityEngine.MonoBehaviour
{
    public UnityEngine.Vector3 axis = UnityEngine.Vector3.up;
    public float speed = 90f;
    public bool onlyWhenHeld = true;

    private PhysGrabObject pgo;
    private float current;

    private void Awake()
    {
        pgo = GetComponentInParent<PhysGrabObject>();
    }

    private void Update()
    {
        // Spins all the time when onlyWhenHeld is false. Otherwise it spins only while grabbed.
        bool target = !onlyWhenHeld || (pgo != null && pgo.grabbed);
        float goal = target ? speed : 0f;
        // The rate of change is twice |speed| per second, so reaching full speed or stopping takes
        // 0.5 s. Example: speed 90 changes current by 180 degrees per second, each second.
        current = UnityEngine.Mathf.MoveTowards(current, goal, UnityEngine.Mathf.Abs(speed) * UnityEngine.Time.deltaTime * 2f);
        if (UnityEngine.Mathf.Abs(current) > 0.01f)
        {
            // Degrees per second around the local axis. Negative speed turns the other way.
            transform.Rotate(axis, current * UnityEngine.Time.deltaTime, UnityEngine.Space.Self);
        }
    }
}

// ---------------------------------------------------------------------------
//  Пульсация свечения. Яркость меняется плавно — «моргания» не будет.
// ---------------------------------------------------------------------------
internal class Glow : UnityEngine.MonoBehaviour
{
    public UnityEngine.Light lightSource;
    public UnityEngine.Color color = UnityEngine.Color.white;
    public float minIntensity = 0.5f;
    public float maxIntensity = 2f;
    public float speed = 3f;
    public float lightMax = 1.5f;

    private UnityEngine.Material mat;

    private void Awake()
    {
        var r = GetComponent<UnityEngine.Renderer>();
        // Renderer.material gives this renderer its own material instance, so the emission changes
        // do not reach other objects sharing the asset.
        if (r != null) mat = r.material;
        if (mat != null)
        {
            // Without the keyword and the realtime flag, the shader would ignore _EmissionColor
            // changes made at runtime.
            mat.EnableKeyword("_EMISSION");
            mat.globalIlluminationFlags = UnityEngine.MaterialGlobalIlluminationFlags.RealtimeEmissive;
        }
    }

    private void Update()
    {
        // Синус даёт плавный переход «вверх — вниз» без резких границ.
        float k = (UnityEngine.Mathf.Sin(UnityEngine.Time.time * speed + GetInstanceID() * 0.37f) + 1f) * 0.5f;
        // k runs from 0 to 1. The instance-ID phase offset stops several glowing objects from
        // pulsing in step. At speed 3, one cycle lasts about 2.1 s.
        float e = UnityEngine.Mathf.Lerp(minIntensity, maxIntensity, k);
        // Shaders without an emission colour property are skipped rather than written to.
        if (mat != null && mat.HasProperty("_EmissionColor"))
            mat.SetColor("_EmissionColor", color * e);
        if (lightSource != null)
            lightSource.intensity = UnityEngine.Mathf.Lerp(lightMax * 0.5f, lightMax, k);
    }
}

// Ослепление, пока предмет держит локальный игрок.
internal class BlindOnHold : UnityEngine.MonoBehaviour
{
    public Blind kind = Blind.White;

    private PhysGrabObject pgo;

    private void Awake()
    {
        pgo = GetComponentInParent<PhysGrabObject>();
    }

    private void Update()
    {
        // playerGrabbing is read only when it is present. With no grabbers, no local grabber is
        // found and nothing is requested.
        if (pgo == null || pgo.playerGrabbing == null) return;
        bool local = false;
        foreach (var g in pgo.playerGrabbing)
        {
            if (g != null && g.isLocal) { local = true; break; }
        }
        // Only a grabber whose isLocal is set triggers the effect on this client.
        if (!local) return;
        // Лёгкое дрожание яркости, без резких скачков.
        float jitter = 0.88f + 0.12f * UnityEngine.Mathf.PerlinNoise(UnityEngine.Time.time * 9f, 0.5f);
        // Must be called every frame, because BlindOverlay clears requests in each LateUpdate. The
        // noise keeps strength at about 0.88 to 1.
        BlindOverlay.Request(new UnityEngine.Color(1f, 0.97f, 0.85f), jitter);
    }
}

// ---------------------------------------------------------------------------
//  Оверлей ослепления. Экран накрывает полупрозрачным цветом. Удерживаемый
//  слой нарастает и спадает плавно, вспышка появляется мгновенно.
// ---------------------------------------------------------------------------
internal class BlindOverlay : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Single overlay created by Create. Every static call is a no-op while it is null.
    /// </summary>
    private static BlindOverlay inst;
    private UnityEngine.Color heldColor = UnityEngine.Color.white;
    private float heldAlpha;
    /// <summary>
    /// Largest strength requested since the last LateUpdate, which resets it to 0.
    /// </summary>
    private float requested;

    // фаза вспышки
    private float flashAlpha;
    private float flashFade = 1f;
    private UnityEngine.Color flashColor = UnityEngine.Color.white;
    private UnityEngine.AudioSource ringSrc;

    public static void Create()
    {
        // Repeated calls keep the first instance. DontDestroyOnLoad keeps it across scene loads,
        // and the ring source is 2D (spatialBlend 0).
        if (inst != null) return;
        var go = new UnityEngine.GameObject("MV_BlindOverlay");
        UnityEngine.Object.DontDestroyOnLoad(go);
        inst = go.AddComponent<BlindOverlay>();
        inst.ringSrc = go.AddComponent<UnityEngine.AudioSource>();
        inst.ringSrc.playOnAwake = false;
        inst.ringSrc.spatialBlend = 0f;
        var grp = GameAudio.Group;
        if (grp != null) inst.ringSrc.outputAudioMixerGroup = grp;
    }

    // Устройство держат в руках: пока запрошено — держим максимум по кадру.
    public static void Request(UnityEngine.Color c, float strength)
    {
        // With several holders, the last caller's colour is used and the strongest request wins.
        if (inst == null) return;
        inst.heldColor = c;
        inst.requested = UnityEngine.Mathf.Max(inst.requested, strength);
    }

    public static void Flash(UnityEngine.Color c, float strength, float hold, float fade)
    {
        // A new flash replaces any running one. Its alpha jumps straight to the clamped peak,
        // stays there for hold seconds, then fades linearly over fade seconds.
        if (inst == null) return;
        inst.flashColor = c;
        inst.flashPeak = UnityEngine.Mathf.Clamp01(strength);
        inst.flashAlpha = inst.flashPeak;
        inst.flashHold = hold;
        // The 0.1 floor keeps the fade rate in LateUpdate from dividing by zero.
        inst.flashFade = UnityEngine.Mathf.Max(0.1f, fade);

        // Звон — короткий пик в начале вспышки, громкость по силе.
        if (inst.ringSrc != null && SoundKit.Ring != null)
            inst.ringSrc.PlayOneShot(SoundKit.Ring, UnityEngine.Mathf.Clamp01(strength) * Plugin.SoundVolume.Value);
    }
    /// <summary>
    /// Set by Flash and read by LateUpdate: the starting alpha and the seconds left at that alpha.
    /// </summary>
    private float flashPeak;
    private float flashHold;

    private void LateUpdate()
    {
        // Unscaled time keeps the fades running even when the game's time scale is changed or
        // zero.
        float dt = UnityEngine.Time.unscaledDeltaTime;
        // Удерживаемый — плавно нарастает/спадает.
        // Rises at 3 per second and falls at 1.5, so a full whiteout clears in about 0.67 s after
        // the item is let go.
        heldAlpha = UnityEngine.Mathf.MoveTowards(heldAlpha, requested, dt * (requested > heldAlpha ? 3f : 1.5f));
        // Cleared every frame, so the held layer fades once nobody calls Request.
        requested = 0f;

        if (flashHold > 0f) { flashHold -= dt; }
        else if (flashAlpha > 0f)
        {
            // A rate of peak/fade per second makes the fade take exactly fade seconds, whatever
            // the peak. Example: peak 0.8 with fade 2 drops 0.4 per second and clears in 2 s.
            flashAlpha = UnityEngine.Mathf.MoveTowards(flashAlpha, 0f, flashPeak / flashFade * dt);
        }
    }

    private void OnGUI()
    {
        // The two layers are not added together. The stronger one sets the alpha and the colour,
        // and the flash wins ties.
        float a = UnityEngine.Mathf.Max(heldAlpha, flashAlpha);
        if (a <= 0.002f) return;
        var display = flashAlpha >= heldAlpha ? flashColor : heldColor;
        UnityEngine.GUI.depth = -10000; // поверх UI игры
        var prev = UnityEngine.GUI.color;
        UnityEngine.GUI.color = new UnityEngine.Color(display.r, display.g, display.b, UnityEngine.Mathf.Clamp01(a));
        // The built-in white texture, tinted by GUI.color, is stretched over the whole screen.
        UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height),
            UnityEngine.Texture2D.whiteTexture);
        // Restores the colour so later OnGUI drawing is not tinted.
        UnityEngine.GUI.color = prev;
    }
}

// Солнечная болванка: при срабатывании ослепляет игрока, если смотрит в сторону
// болванки и между ними прямая видимость. Срабатывает и на того, кто держит.
internal class SunBurst : UnityEngine.MonoBehaviour
{
    public float maxDistance = 45f;
    public float coneDegrees = 80f;
    public bool requireLineOfSight = true;

    /// <summary>
    /// One-shot guard. Only a forced Fire ignores it.
    /// </summary>
    private bool fired;
    private bool wasGrabbed;
    private PhysGrabObject pgo;

    private void Awake()
    {
        pgo = GetComponentInParent<PhysGrabObject>();
    }

    // Отладка: вспышка при каждом захвате.
    private void Update()
    {
        // When the debug option is on, it fires with force on every change from not grabbed to
        // grabbed, so it repeats.
        if (Plugin.DebugSunOnGrab != null && Plugin.DebugSunOnGrab.Value && pgo != null)
        {
            bool now = pgo.grabbed;
            if (now && !wasGrabbed) Fire(true);
            wasGrabbed = now;
        }
    }

    // Вызывается при уничтожении предмета: вспышка, если ещё не срабатывала.
    public static void OnDestroying(UnityEngine.Component source)
    {
        // The SunBurst is searched for from the given component upward, so any child of the item
        // can be passed in.
        if (source == null) return;
        var s = source.GetComponentInParent<SunBurst>();
        if (s != null) s.Fire(false);
    }

    public void Fire(bool force)
    {
        if (fired && !force) return;
        fired = true;

        // The world light appears even when the camera checks below reject the blinding.
        var pos = transform.position + UnityEngine.Vector3.up * 0.2f;
        SpawnWorldFlash(pos);

        var cam = FindPlayerCamera();
        if (cam == null) return;
        var camPos = cam.transform.position;
        var toSun = pos - camPos;
        float dist = toSun.magnitude;
        // Beyond range, or with the camera almost at the flash point, nothing happens. The lower
        // bound also keeps toSun / dist below from dividing by zero.
        if (dist > maxDistance || dist < 0.01f) return;

        float angle = UnityEngine.Vector3.Angle(cam.transform.forward, toSun);
        // Vector3.Angle is 0 to 180 degrees, so coneDegrees acts as a half-angle around the view
        // direction.
        if (angle > coneDegrees) return;

        if (requireLineOfSight && IsBlocked(camPos, toSun / dist, dist)) return;

        float aim = 1f - angle / coneDegrees;            // 0..1 — насколько точно смотрел
        float close = UnityEngine.Mathf.Clamp01(1.3f - dist / maxDistance); // 0..1 — насколько близко
        // Сила и продолжительность — и от прицела, и от расстояния.
        float strength = UnityEngine.Mathf.Clamp01((0.6f + 0.4f * aim) * (0.5f + 0.5f * close));
        // Worked example, maxDistance 45 and cone 80: at 0 degrees and 9 m, aim is 1 and close is
        // 1, giving strength 1, hold 3.5 and fade 6. At 40 degrees and 45 m, aim is 0.5 and close
        // is 0.3, giving strength 0.52, hold about 1.55 and fade 4. Any distance up to 13.5 m
        // counts as fully close.
        float hold = UnityEngine.Mathf.Lerp(0.8f, 3.5f, aim) * UnityEngine.Mathf.Lerp(0.6f, 1f, close);
        float fade = UnityEngine.Mathf.Lerp(2f, 6f, aim);
        BlindOverlay.Flash(new UnityEngine.Color(1f, 0.97f, 0.85f), strength, hold, fade);
    }

    /// <summary>
    /// The ray stops 0.3 m short of the flash point, with a 0.1 m minimum, and trigger colliders
    /// are ignored.
    /// </summary>
    private bool IsBlocked(UnityEngine.Vector3 from, UnityEngine.Vector3 dir, float dist)
    {
        // Всё, что попадает в луч, кроме самой болванки и того, что ближе метра к камере.
        var hits = UnityEngine.Physics.RaycastAll(from, dir, UnityEngine.Mathf.Max(0.1f, dist - 0.3f),
            UnityEngine.Physics.AllLayers, UnityEngine.QueryTriggerInteraction.Ignore);
        // RaycastAll hits come in no fixed order, so each one is checked. Any hit left after the
        // two filters counts as blocking.
        foreach (var h in hits)
        {
            if (h.distance < 1f) continue;
            if (h.collider.transform.IsChildOf(transform)) continue;
            return true;
        }
        return false;
    }

    private static UnityEngine.Camera FindPlayerCamera()
    {
        // Camera.main is used when it is enabled and active in the hierarchy.
        var c = UnityEngine.Camera.main;
        if (c != null && c.enabled && c.gameObject.activeInHierarchy) return c;
        // Запасной вариант — любая активная нерендер-текстурная камера.
        c = null;
        foreach (var cam in UnityEngine.Camera.allCameras)
        {
            if (cam == null || !cam.enabled) continue;
            if (cam.targetTexture != null) continue;
            // Among enabled cameras that draw to the screen, the one with the highest depth wins.
            if (c == null || cam.depth > c.depth) c = cam;
        }
        return c;
    }

    private static void SpawnWorldFlash(UnityEngine.Vector3 pos)
    {
        // Created as a root object, so it is not removed along with the item.
        var go = new UnityEngine.GameObject("MV_SunFlash");
        go.transform.position = pos;
        var l = go.AddComponent<UnityEngine.Light>();
        l.type = UnityEngine.LightType.Point;
        l.range = 30f;
        l.intensity = 12f;
        l.color = new UnityEngine.Color(1f, 0.95f, 0.8f);
        l.shadows = UnityEngine.LightShadows.None;
        // LightFade fades this light out and then removes the object.
        go.AddComponent<LightFade>();
    }
}

internal class LightFade : UnityEngine.MonoBehaviour
{
    private UnityEngine.Light l;
    private float start;

    private void Start()
    {
        l = GetComponent<UnityEngine.Light>();
        // The starting intensity is captured in Start and sets the fade rate. Without a light,
        // Update destroys the object on its first frame.
        start = l != null ? l.intensity : 0f;
    }

    private void Update()
    {
        if (l == null) { UnityEngine.Object.Destroy(gameObject); return; }
        // Linear fade over 1.2 s. Example: intensity 12 drops 10 per second.
        l.intensity = UnityEngine.Mathf.MoveTowards(l.intensity, 0f, start * UnityEngine.Time.deltaTime / 1.2f);
        if (l.intensity <= 0.01f) UnityEngine.Object.Destroy(gameObject);
    }
}
