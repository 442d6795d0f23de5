using System;
using UnityEngine;

namespace OneShotValuables
{
    // Звуки мода генерируются кодом при старте, как MeshKit печёт меши.
    internal static class SoundKit
    {
        private const int Rate = 22050;
        private static AudioClip hum, plink, thud;

        public static AudioClip Ring { get; private set; }

        public static void Init()
        {
            if (hum != null) return;
            // A whole number of cycles of every partial fits in the second, so the loop has no click.
            hum = Make("MV_Hum", 1f, t => (0.5f * Wave(110f, t) + 0.25f * Wave(220f, t)) * (0.85f + 0.15f * Wave(2f, t)));
            plink = Make("MV_Plink", 0.15f, t => Wave(1760f, t) * Mathf.Exp(-t * 30f));
            // The thud slides down from 90 to 50 Hz as it dies away.
            thud = Make("MV_Thud", 0.3f, t => Mathf.Sin(2f * Mathf.PI * (90f * t - 66.7f * t * t)) * Mathf.Exp(-t * 14f));
            Ring = Make("MV_Ring", 1.5f, t => (0.6f * Wave(3000f, t) + 0.2f * Wave(4500f, t)) * (1f - t / 1.5f));
        }

        public static AudioClip Clip(Loop loop) => loop == Loop.Hum ? hum : null;

        public static AudioClip Clip(Hit hit) => hit == Hit.Thud ? thud : plink;

        private static float Wave(float freq, float t) => Mathf.Sin(2f * Mathf.PI * freq * t);

        private static AudioClip Make(string name, float seconds, Func<float, float> wave)
        {
            var data = new float[(int)(seconds * Rate)];
            for (int i = 0; i < data.Length; i++) data[i] = wave(i / (float)Rate);
            var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
