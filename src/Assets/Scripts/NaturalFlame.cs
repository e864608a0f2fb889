/*
 * Builds a candle flame from code and ties its look to a lit state held by the game. Create adds
 * the flame to a house's list, so its Id is its index, and then registers it as a candle
 * interactable. Initialize builds a fire particle system, a smoke burst and a point light. The
 * flame and smoke materials are static, so they are built once and shared by every flame. Each
 * frame, Update asks the game whether this Id is lit, switches the particles only when that answer
 * changes, flickers the light, and freezes the fire while the game is locked outside a match.
 */
using System;
using System.Net.Sockets;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Profiling;
using UnityEngine.UI;

namespace Hauntfall {
public sealed class NaturalFlame : MonoBehaviour {
    public int Id;
    public Light Glow { get; private set; }
    public bool Lit { get; private set; }
    ParticleSystem fire, smoke;
    #pragma warning disable 0414
    /// <summary>
    /// Set only at the end of Initialize, so Update does nothing for a flame that is not fully
    /// built.
    /// </summary>
    bool initialized;
    #pragma warning restore 0414
    static Material flameMaterial, smokeMaterial;
    /// <summary>
    /// Base light intensity; Update scales it by noise every frame.
    /// </summary>
    float level;

    public static NaturalFlame Create(House house, Transform parent, Vector3 point, float strength = 1.05f) {
        // Ids run from 0 to 29, since each new flame takes the current count before being added.
        if (house.Flames.Count >= 30) throw new InvalidOperationException("Flame mask capacity exceeded");
        var g = new GameObject("Living wick flame");
        g.transform.SetParent(parent, true); g.transform.position = point;
        var f = g.AddComponent<NaturalFlame>(); f.Id = house.Flames.Count; f.Initialize(strength); house.Flames.Add(f);
        // The interaction point sits 0.07 below the flame, which puts it near the wick.
        HouseInteractable.Add(g, HouseUse.Candle, f.Id, Vector3.down * 0.07f, new Vector3(0.16f,0.30f,0.16f));
        return f;
    }

    void Initialize(float strength) {
        // Only the first flame builds the texture and materials; later flames reuse them.
        if (flameMaterial == null) {
            var tex = new Texture2D(32, 64, TextureFormat.RGBA32, false) { name = "Soft tapered wick flame", wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[32 * 64];
            for (int y=0;y<64;y++) for (int x=0;x<32;x++) {
                float v=(y+.5f)/64f, u=(x+.5f)/32f-.5f;
                // The flame is narrow at both ends and widest just under mid-height. At v=0.5 the
                // width is .36·sin(π/2)·0.5^0.3 ≈ 0.29 on each side of the centre line.
                float heatWidth = .36f * Mathf.Sin(v*Mathf.PI) * Mathf.Pow(1-v,.30f);
                float alpha = Mathf.Clamp01(1-Mathf.Abs(u)/(heatWidth+.001f));
                alpha = alpha*alpha * Mathf.Sin(v*Mathf.PI);
                // Colour runs from pale yellow in the lower rows to deep orange at the top.
                pixels[y*32+x] = new Color(1f, Mathf.Lerp(.88f,.32f,v), Mathf.Lerp(.48f,.035f,v), alpha);
            }
            // The texture keeps no mipmaps and drops its readable CPU copy after upload.
            tex.SetPixels(pixels); tex.Apply(false, true);
            flameMaterial = new Material(Resources.Load<Shader>("CandleFlame")) { name = "Emissive living flame", mainTexture = tex };
            flameMaterial.SetColor("_Color", new Color(2.4f,1.8f,1.1f,1));
            smokeMaterial = new Material(Resources.Load<Shader>("BreathVapor")) { name = "Extinguished wick smoke" };
        }
        fire = gameObject.AddComponent<ParticleSystem>();
        var main = fire.main; main.playOnAwake=false; main.loop=true; main.duration=1f; main.startLifetime=new ParticleSystem.MinMaxCurve(.24f,.38f);
        main.startSpeed=new ParticleSystem.MinMaxCurve(.035f,.075f); main.startSize=new ParticleSystem.MinMaxCurve(.038f,.055f);
        main.startColor=Color.white; main.maxParticles=14; main.simulationSpace=ParticleSystemSimulationSpace.Local;
        var shape=fire.shape; shape.shapeType=ParticleSystemShapeType.Cone; shape.angle=4; shape.radius=.004f; shape.rotation=new Vector3(-90,0,0);
        var emission=fire.emission; emission.rateOverTime=new ParticleSystem.MinMaxCurve(24);
        var renderer=fire.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial=flameMaterial; renderer.renderMode=ParticleSystemRenderMode.Billboard;
        renderer.minParticleSize=0; renderer.maxParticleSize=.12f; renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false;
        // Particles start at 0.8 scale, reach full size at 35% of their life, then shrink to 0.15.
        var size=fire.sizeOverLifetime; size.enabled=true; size.size=new ParticleSystem.MinMaxCurve(1, new AnimationCurve(new Keyframe(0,.8f), new Keyframe(.35f,1), new Keyframe(1,.15f)));
        var over=fire.colorOverLifetime; over.enabled=true; var grad=new Gradient();
        grad.SetKeys(new GradientColorKey[]{new GradientColorKey(Color.white,0), new GradientColorKey(new Color(1,.6f,.22f),1)}, new GradientAlphaKey[]{new GradientAlphaKey(0,0), new GradientAlphaKey(.9f,.18f), new GradientAlphaKey(0,1)});
        over.color=grad;
        var smokeObject=new GameObject("Wick smoke"); smokeObject.transform.SetParent(transform,false);
        smoke=smokeObject.AddComponent<ParticleSystem>(); main=smoke.main; main.playOnAwake=false; main.loop=false; main.duration=1; main.startLifetime=1.5f; main.startSpeed=.15f; main.startSize=.06f;
        // Smoke emission is off, so smoke appears only through the explicit burst in Update.
        main.startColor=new Color(.48f,.5f,.52f,.16f); main.maxParticles=16; main.gravityModifier=-.015f; emission=smoke.emission; emission.enabled=false;
        shape=smoke.shape; shape.shapeType=ParticleSystemShapeType.Cone; shape.angle=14; shape.rotation=new Vector3(-90,0,0);
        smoke.GetComponent<ParticleSystemRenderer>().sharedMaterial=smokeMaterial;
        Glow=new GameObject("Flame light / independent of mains").AddComponent<Light>();
        Glow.transform.SetParent(transform,false); Glow.type=LightType.Point; Glow.color=new Color(1,.57f,.24f); Glow.range=3.2f;
        Glow.intensity=strength; Glow.shadows=LightShadows.None; Glow.renderMode=LightRenderMode.ForcePixel;
        // The flame starts dark. Lit is false at first, so the first Update that reports lit
        // starts the fire.
        level=strength; fire.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear); smoke.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
        initialized=true;
    }

    void Update() {
        var game=HauntGame.Instance; if(!initialized || game==null) return;
        bool lit=game.FlameLit(Id);
        // On going out, the fire is cleared at once and a 10-particle smoke puff replaces it.
        if (lit!=Lit) { if (lit) fire.Play(); else { fire.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); smoke.Play(); smoke.Emit(10); } Lit=lit; }
        // Noise keeps the intensity near level×0.82 to level×1.14, about 0.86 to 1.20 at the
        // default 1.05. The Id offset keeps flames from flickering in step.
        Glow.enabled=Lit; Glow.intensity=level*(.82f+Mathf.PerlinNoise(Time.time*3.1f,Id*2.8f)*.32f);
        // A simulation speed of 0 freezes the fire in place rather than clearing it.
        var main=fire.main; main.simulationSpeed=game.Playing && game.Locked && !game.Net.InMatch ? 0 : 1;
    }
}
}
