/*
 * Builds the two smoke effects of a blast by cloning the game's smoke particle system and retuning
 * it. AddColumn and AddRing each call Copy, which clones the donor under the rig, strips it,
 * switches it to world space and swaps in a far-visible material that the owner takes over. Each
 * then sets the main, emission, shape and velocity-limit modules and shares the Loop, Grow and
 * Fade helpers. Both return the system with its emission module switched off and a puff count, or
 * null with count 0, and always fill a note saying what was made or why not.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DragonLord;

internal static class DragonBlastSmoke
{
    /// <summary>
    /// The column times used in this file (puff life, feed end, gone time) are multiplied by the
    /// caller's tau and its emission rate is divided by it, so a larger tau stretches the whole
    /// column in time.
    /// </summary>
    internal const float ColumnFrom = 0.4f;
    internal const float ColumnUntil = 15f;
    private const float ColumnLife = 10f;
    internal const float ColumnGone = 25f;
    private const float ColumnRate = 5f;
    internal const int ColumnPuffs = 50;
    private const int ColumnCap = 60;
    private const float ColumnSpeed = 10f;
    private const float ColumnBrake = 0.83f;
    /// <summary>
    /// Constants named PerRadius are multiplied by the blast radius: at radius 40 the column's foot
    /// is 4 m across and its puffs up to 13.6 m wide, and ring puffs are 10.4 m wide.
    /// </summary>
    private const float ColumnFootPerRadius = 0.1f;
    private const float ColumnSpread = 7f;
    private const float ColumnPuffPerRadius = 0.34f;
    internal const float RingEndRadii = 2f;
    internal const int RingPuffs = 150;
    private const int RingCap = 180;
    internal const float RingWidthPerRadius = 0.26f;
    internal const float RingLife = 2.1f;
    internal const float RingDrift = 5f;
    private const float RingDrag = 0.4f;
    private const float RingNearFade = 20f;

    /// <summary>
    /// Each column puff gets a random colour between these two, via the two-colour MinMaxGradient
    /// below.
    /// </summary>
    private static readonly Color ColumnDark = new(0.17f, 0.15f, 0.14f, 0.9f);
    private static readonly Color ColumnLight = new(0.30f, 0.28f, 0.26f, 0.85f);

    /// <summary>
    /// Divides the ring's puff count by an area of pi times radius squared times (1 minus
    /// StartRadii squared plus 4 times (sqrt 2 minus 1), about 1.657). Areas of 1 square metre or
    /// less return 0 rather than an outsized density.
    /// </summary>
    internal static float RingPerSquareMetre(float radius)
    {
        float inner = DragonBlastFront.StartRadii;
        float area = Mathf.PI * radius * radius * (1f - inner * inner + 4f * (Mathf.Sqrt(2f) - 1f));
        return area > 1f ? RingPuffs / area : 0f;
    }

    internal static ParticleSystem AddColumn(Transform rig, DragonBlastRig owner, Vector3 point, float radius, float tau, float tall, out int count, out string note)
    {
        // Set first so every early return leaves the count at 0.
        count = 0;
        // Near-fade distance grows with the blast: 4 m at radius 40 or less, up to 20 m
        // for radius 200 and above.
        ParticleSystem system = Copy(rig, owner, point, "DragonLordBlastColumn", Mathf.Clamp(4f * radius / 40f, 4f, 20f), out note);
        if (system == null)
        {
            return null;
        }

        try
        {
            // A non-finite height factor falls back to 1, and any value is held to 0.25 to 4.
            // Reach grows with the square root of the radius: radius 160 with height 1 gives reach
            // 2.
            float height = Mathf.Clamp(DragonBlastFx.IsFinite(tall) ? tall : 1f, 0.25f, 4f);
            float reach = Mathf.Sqrt(radius / 40f) * height;
            // Lifted 0.5 m above the point and turned so local forward points up, which is the
            // axis the cone shape emits along.
            system.transform.SetPositionAndRotation(point + Vector3.up * 0.5f, Quaternion.LookRotation(Vector3.up, Vector3.forward));

            var main = system.main;
            Loop(main);
            float life = ColumnLife * tau;
            float width = ColumnPuffPerRadius * radius;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.85f * life, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(ColumnSpeed * 0.85f * reach, ColumnSpeed * reach);
            main.startSize = new ParticleSystem.MinMaxCurve(0.75f * width, width);
            // The gravity modifier scales world gravity, so dividing by its magnitude makes the
            // downward pull exactly 0.83 times height in metres per second squared. The floor of 1
            // avoids dividing by zero when gravity is off.
            main.gravityModifier = ColumnBrake * height / Mathf.Max(1f, Physics.gravity.magnitude);
            main.startColor = new ParticleSystem.MinMaxGradient(ColumnDark, ColumnLight);
            main.maxParticles = ColumnCap;

            var emission = system.emission;
            emission.burstCount = 0;
            // The rate is stored, but the module is left switched off, so this system emits
            // nothing on its own.
            emission.rateOverTime = ColumnRate / tau;
            emission.rateOverDistance = 0f;
            emission.enabled = false;

            var shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = ColumnSpread;
            shape.radius = ColumnFootPerRadius * radius;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            shape.scale = Vector3.one;

            var limit = system.limitVelocityOverLifetime;
            // Velocity limiting is turned off, so gravity is the only thing slowing the rising
            // puffs.
            limit.enabled = false;
            // Puffs are born at 45% size, reach 80% at 30% of their life and end at full size.
            // Alpha fades in by 8% of life, is 0.85 at 60%, then fades to 0.
            Grow(system, 0.45f, 0.30f, 0.8f);
            Fade(system, 0.08f, 0.6f, 0.85f);

            count = ColumnPuffs;
            // Uses the rise of a body under constant deceleration, speed times time minus half the
            // deceleration times time squared. For radius 40, height 1 and tau 1, this is 100 -
            // 41.5 = 58.5 m.
            float top = ColumnSpeed * reach * life - ColumnBrake * height * life * life / 2f;
            note += ", " + count + " puffs up to " + DragonBlastFx.Num(width, 1) + " m wide rising to " + DragonBlastFx.Num(top, 0)
                  + " m, fed until " + DragonBlastFx.Num(ColumnUntil * tau, 0) + " s, gone by " + DragonBlastFx.Num(ColumnGone * tau, 0) + " s";
            return system;
        }
        catch (Exception exception)
        {
            // The clone is destroyed so a half-configured system is not left under the rig, and
            // the note is replaced with the error.
            Object.DestroyImmediate(system.gameObject);
            note = "none (" + exception.GetType().Name + ": " + exception.Message + ")";
            return null;
        }
    }

    internal static ParticleSystem AddRing(Transform rig, DragonBlastRig owner, Vector3 point, float radius, float tau, float grow, out int count, out string note)
    {
        count = 0;
        ParticleSystem system = Copy(rig, owner, point, "DragonLordBlastRing", RingNearFade, out note);
        if (system == null)
        {
            return null;
        }

        try
        {
            // Together with the world simulation space set in Copy, this puts the system's frame
            // on the world axes.
            system.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);

            var main = system.main;
            Loop(main);
            // Grow is held to 0.25 to 4, with non-finite values treated as 1. It stretches both
            // the lifetime and the size: radius 50, grow 2 and tau 1 give 4.2 s puffs 26 m wide.
            float scale = Mathf.Clamp(DragonBlastFx.IsFinite(grow) ? grow : 1f, 0.25f, 4f);
            main.startLifetime = RingLife * tau * scale;
            main.startSpeed = 0f;
            main.startSize = RingWidthPerRadius * radius * scale;
            // A slightly negative gravity modifier gives the puffs a faint upward drift.
            main.gravityModifier = -0.01f;
            main.maxParticles = RingCap;

            var emission = system.emission;
            emission.burstCount = 0;
            // With every rate at zero, emission off and no shape, the ring system never emits on
            // its own.
            emission.rateOverTime = 0f;
            emission.rateOverDistance = 0f;
            emission.enabled = false;

            var shape = system.shape;
            shape.enabled = false;

            var limit = system.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.separateAxes = false;
            limit.dampen = 0f;
            limit.multiplyDragByParticleSize = false;
            // Drag is scaled by each puff's velocity and never by its size, and dampen 0 means the
            // module applies only this drag, with no speed cap.
            limit.multiplyDragByParticleVelocity = true;
            limit.drag = RingDrag;
            // Ring puffs start at 55% size, are 85% at mid-life, and end at full size. Alpha peaks
            // at 12% of life, holds 0.8 at half life, then fades to 0.
            Grow(system, 0.55f, 0.5f, 0.85f);
            Fade(system, 0.12f, 0.5f, 0.8f);

            count = RingPuffs;
            note += ", " + RingPuffs + " puffs up to " + DragonBlastFx.Num(RingWidthPerRadius * radius * scale, 1) + " m wide, out to " + DragonBlastFx.Num(RingEndRadii * radius, 0) + " m";
            return system;
        }
        catch (Exception exception)
        {
            Object.DestroyImmediate(system.gameObject);
            note = "none (" + exception.GetType().Name + ": " + exception.Message + ")";
            return null;
        }
    }

    private static ParticleSystem Copy(Transform rig, DragonBlastRig owner, Vector3 point, string name, float nearFade, out string note)
    {
        // Each failure path below sets a note starting with "none" and returns null, so callers
        // can copy the note as it stands.
        GameObject donor = DragonBreath.SmokeSource();
        if (donor == null)
        {
            note = "none (the smoke source is not in this game)";
            return null;
        }

        GameObject clone = DragonFx.SpawnLocal(donor, point, Quaternion.identity, rig);
        if (clone == null)
        {
            note = "none (the smoke could not be cloned)";
            return null;
        }

        try
        {
            clone.name = name;
            clone.SetActive(true);
            // Strip is given Keep.Nothing, and the ParticleSystem and its renderer must still sit
            // on the clone's root object after it.
            DragonBlastFx.Strip(clone, DragonBlastFx.Keep.Nothing);

            ParticleSystem system = clone.GetComponent<ParticleSystem>();
            ParticleSystemRenderer renderer = clone.GetComponent<ParticleSystemRenderer>();
            if (system == null || renderer == null)
            {
                Object.DestroyImmediate(clone);
                note = "none (the smoke source holds no particle system)";
                return null;
            }

            var main = system.main;
            // World space keeps emitted puffs where they are when the rig moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            Material material = DragonBlastFx.FarSmoke(renderer.sharedMaterial, nearFade, 0.5f);
            if (material != null)
            {
                // The owner takes over the new material before it is assigned. If FarSmoke returns
                // null, the donor's material stays and the note records it.
                owner.Own(material);
                renderer.sharedMaterial = material;
            }

            // The renderer's maximum particle size is a fraction of the screen, so raising it to
            // at least 1 lets very near puffs fill the view instead of being clamped.
            renderer.maxParticleSize = Mathf.Max(renderer.maxParticleSize, 1f);
            note = material != null ? "on" : "on (VANILLA material: gone beyond 150 m)";
            return system;
        }
        catch (Exception exception)
        {
            Object.DestroyImmediate(clone);
            note = "none (" + exception.GetType().Name + ": " + exception.Message + ")";
            return null;
        }
    }

    /// <summary>
    /// Writing through the module struct changes the system itself, even though the struct is
    /// passed by value.
    /// </summary>
    private static void Loop(ParticleSystem.MainModule main)
    {
        main.loop = true;
        main.playOnAwake = true;
        main.prewarm = false;
        main.startDelay = 0f;
        main.stopAction = ParticleSystemStopAction.None;
        main.simulationSpeed = 1f;
        // Simulating always means puffs keep evolving when the system is off screen.
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
    }

    private static void Grow(ParticleSystem system, float born, float at, float midway)
    {
        // Size multiplier curve with keys at life 0, at, and 1. SmoothTangents with weight 0 on
        // each key removes any overshoot between them.
        AnimationCurve curve = new(new Keyframe(0f, born), new Keyframe(at, midway), new Keyframe(1f, 1f));
        for (int index = 0; index < curve.length; index++)
        {
            curve.SmoothTangents(index, 0f);
        }

        var grow = system.sizeOverLifetime;
        grow.enabled = true;
        grow.separateAxes = false;
        grow.size = new ParticleSystem.MinMaxCurve(1f, curve);
    }

    private static void Fade(ParticleSystem system, float inBy, float until, float held)
    {
        Gradient fade = new();
        // White colour keys leave each puff's start colour unchanged, so only alpha varies: 0 at
        // birth, 1 at inBy, held at until, 0 at death.
        fade.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, inBy), new GradientAlphaKey(held, until), new GradientAlphaKey(0f, 1f) });
        var fading = system.colorOverLifetime;
        fading.enabled = true;
        fading.color = new ParticleSystem.MinMaxGradient(fade);
    }
}
