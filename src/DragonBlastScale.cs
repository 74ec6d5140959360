using UnityEngine;

namespace DragonLord
{
    //Scales one effect and everything in it by the same factor. Positions and sizes are
    //multiplied, the matching speeds as well, and every particle system under a root is
    //rescaled through its own modules.
    public static class DragonBlastScale
    {
        //Scales a root uniformly: each particle system under it scaled by its own
        //modules, and every one of the root's child transforms carried along, so a
        //configured local position comes out at the scaled point as well. The root's own
        //transform stays where it is.
        public static int ApplyAll(GameObject root, float size, float slow = 1f)
        {
            if (root == null)
                return 0;

            // Zero, negative, NaN or infinite sizes fall back to 1, leaving positions and lights
            // as they are.
            if (!(size > 0f) || float.IsInfinity(size))
                size = 1f;

            Transform parent = root.transform;
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);

            for (int i = 0; i < transforms.Length; i++)
            {
                // The root is skipped so the whole effect stays where it was placed; only offsets
                // inside it grow.
                if (transforms[i] != null && transforms[i] != parent)
                    transforms[i].localPosition *= size;
            }

            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);

            for (int i = 0; i < systems.Length; i++)
            {
                if (systems[i] != null)
                    Apply(systems[i], size, slow);
            }

            Light[] lights = root.GetComponentsInChildren<Light>(true);

            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] != null)
                    lights[i].range *= size;
            }

            // Counts every particle system found, including null entries skipped above.
            return systems.Length;
        }

        public static void Apply(ParticleSystem system, float size, float slow = 1f)
        {
            // Here a bad size leaves the system untouched instead of falling back to 1.
            if (system == null || !(size > 0f) || float.IsInfinity(size))
                return;

            ParticleSystem.MainModule main = system.main;

            ScaleSize(system, size);

            main.startSpeed = Times(main.startSpeed, size);
            // Gravity is an acceleration in lengths per second squared, so it grows with the size
            // like speeds do.
            main.gravityModifier = Times(main.gravityModifier, size);

            // A slow above 1 lowers the simulation speed: slow 2 halves it. Zero, negative, NaN or
            // infinite values change nothing.
            if (slow > 0f && !float.IsInfinity(slow) && !Mathf.Approximately(slow, 1f))
                main.simulationSpeed = main.simulationSpeed / slow;

            ParticleSystem.ShapeModule shape = system.shape;

            if (shape.enabled)
            {
                shape.scale *= size;

                //When the shape is moved away from its own centre, that distance grows as well.
                shape.position *= size;
            }

            ParticleSystem.EmissionModule emission = system.emission;
            // Rate over distance is per unit of travel, so a larger effect emits fewer per metre;
            // size 2 halves it.
            emission.rateOverDistance = Times(emission.rateOverDistance, 1f / size);

            //Velocities, the radial component and the orbital offsets grow with the size.
            ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;

            if (velocity.enabled)
            {
                velocity.x = Times(velocity.x, size);
                velocity.y = Times(velocity.y, size);
                velocity.z = Times(velocity.z, size);
                velocity.radial = Times(velocity.radial, size);

                velocity.orbitalOffsetX = Times(velocity.orbitalOffsetX, size);
                velocity.orbitalOffsetY = Times(velocity.orbitalOffsetY, size);
                velocity.orbitalOffsetZ = Times(velocity.orbitalOffsetZ, size);
            }

            ParticleSystem.ForceOverLifetimeModule force = system.forceOverLifetime;

            if (force.enabled)
            {
                force.x = Times(force.x, size);
                force.y = Times(force.y, size);
                force.z = Times(force.z, size);
            }

            ParticleSystem.LimitVelocityOverLifetimeModule limit = system.limitVelocityOverLifetime;

            if (limit.enabled)
            {
                if (limit.separateAxes)
                {
                    limit.limitX = Times(limit.limitX, size);
                    limit.limitY = Times(limit.limitY, size);
                    limit.limitZ = Times(limit.limitZ, size);
                }
                else
                {
                    limit.limit = Times(limit.limit, size);
                }

                // Drag factor depends on which multipliers are on; see DragFactor.
                limit.drag = Times(limit.drag, DragFactor(limit.multiplyDragByParticleSize, limit.multiplyDragByParticleVelocity, size));
            }

            ParticleSystem.NoiseModule noise = system.noise;

            if (noise.enabled)
            {
                //Strength is a velocity unit and frequency the inverse of the length,
                //so the field's unit as seen by a particle stays the same.
                if (noise.separateAxes)
                {
                    noise.strengthX = Times(noise.strengthX, size);
                    noise.strengthY = Times(noise.strengthY, size);
                    noise.strengthZ = Times(noise.strengthZ, size);
                }
                else
                {
                    noise.strength = Times(noise.strength, size);
                }

                // Frequency is per unit length, so it falls as the field grows: size 2 halves it.
                noise.frequency = noise.frequency / size;
            }

            ParticleSystem.SizeBySpeedModule sizeBySpeed = system.sizeBySpeed;

            // These ranges are speed bounds, so they grow with the speeds they are compared with.
            if (sizeBySpeed.enabled)
                sizeBySpeed.range *= size;

            ParticleSystem.ColorBySpeedModule colorBySpeed = system.colorBySpeed;

            if (colorBySpeed.enabled)
                colorBySpeed.range *= size;

            ParticleSystem.RotationBySpeedModule rotationBySpeed = system.rotationBySpeed;

            if (rotationBySpeed.enabled)
                rotationBySpeed.range *= size;

            ParticleSystem.TrailModule trails = system.trails;

            if (trails.enabled)
            {
                trails.minVertexDistance *= size;

                // When width follows particle size it already grows with the start size, and
                // scaling it again would count it twice.
                if (!trails.sizeAffectsWidth)
                    trails.widthOverTrail = Times(trails.widthOverTrail, size);
            }

            ParticleSystem.LightsModule lights = system.lights;

            // When range follows particle size it already grows with the start size, as the
            // trails' width does.
            if (lights.enabled && !lights.sizeAffectsRange)
                lights.rangeMultiplier *= size;
        }

        //Scales the start size of the particles, per axis where it is set per axis.
        public static void ScaleSize(ParticleSystem system, float factor)
        {
            if (system == null)
                return;

            ParticleSystem.MainModule main = system.main;

            if (main.startSize3D)
            {
                main.startSizeX = Times(main.startSizeX, factor);
                main.startSizeY = Times(main.startSizeY, factor);
                main.startSizeZ = Times(main.startSizeZ, factor);
            }
            else
            {
                main.startSize = Times(main.startSize, factor);
            }
        }

        //The largest value the start size can take, over every axis.
        public static float MaxStartSize(ParticleSystem system)
        {
            if (system == null)
                return 0f;

            ParticleSystem.MainModule main = system.main;

            if (!main.startSize3D)
                return Max(main.startSize);

            return Mathf.Max(Max(main.startSizeX), Mathf.Max(Max(main.startSizeY), Max(main.startSizeZ)));
        }

        //The most alive particles the effect reaches at its busiest: the largest value of
        //every emission taken as if every population were alive in full at once - ignoring
        //that some of it is already dying, so it is an overestimate on purpose. The main
        //module's cap is the ceiling on the lot.
        public static int PeakCount(ParticleSystem system)
        {
            if (system == null)
                return 0;

            ParticleSystem.MainModule main = system.main;
            ParticleSystem.EmissionModule emission = system.emission;

            if (!emission.enabled)
                return 0;

            //At most particles a population can overlap: the longest life its particles can
            //have. Negative lifetimes count for nothing.
            float life = Mathf.Max(0f, Max(main.startLifetime));

            float peak = 0f;
            int bursts = emission.burstCount;

            for (int i = 0; i < bursts; i++)
            {
                ParticleSystem.Burst burst = emission.GetBurst(i);

                //A repeating burst stacks one population on top of the next, until the
                //cycles end or the effect does.
                float cycles = 1f;

                // A cycle count of 0 repeats without end; in that case the firings are counted
                // over the shorter of life and duration. Example: life 3, duration 5, interval 1
                // gives 4 firings.
                if (burst.cycleCount != 1 && burst.repeatInterval > 0.0001f)
                {
                    float fired = Mathf.Floor(Mathf.Min(life, main.duration) / burst.repeatInterval) + 1f;
                    cycles = burst.cycleCount > 1 ? Mathf.Min(burst.cycleCount, fired) : fired;
                }

                peak += Max(burst.count) * cycles;
            }

            //A looping effect holds a full life of particle rate at any moment; a one-shot
            //stops spawning by itself after its duration.
            peak += Max(emission.rateOverTime) * (main.loop ? life : Mathf.Min(life, main.duration));

            //One system never holds more than max particles, whatever its emission says.
            if (main.maxParticles > 0)
                peak = Mathf.Min(peak, main.maxParticles);

            // Rounded up, so a fractional population still counts as a whole particle.
            return Mathf.CeilToInt(peak);
        }

        //Multiplies a curve by the factor: its constants, or its multiplier where it is a curve.
        public static ParticleSystem.MinMaxCurve Times(ParticleSystem.MinMaxCurve curve, float factor)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    curve.constant *= factor;
                    break;
                case ParticleSystemCurveMode.TwoConstants:
                    curve.constantMin *= factor;
                    curve.constantMax *= factor;
                    break;
                default:
                    // Curve and random-between-curves modes scale through the multiplier alone,
                    // leaving the shape as it is.
                    curve.curveMultiplier *= factor;
                    break;
            }

            return curve;
        }

        //The largest value a curve can take: its constants, or the size of its multiplier
        //where it is a curve.
        public static float Max(ParticleSystem.MinMaxCurve curve)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return curve.constant;
                case ParticleSystemCurveMode.TwoConstants:
                    return Mathf.Max(curve.constantMin, curve.constantMax);
                default:
                    // For curves the absolute multiplier is taken, which assumes the curve's keys
                    // stay within plus or minus one.
                    return Mathf.Abs(curve.curveMultiplier);
            }
        }

        static float DragFactor(bool bySize, bool bySpeed, float size)
        {
            //drag multiplied by both size and speed, by one of them, or by neither
            if (bySize && bySpeed)
                return 1f / (size * size * size);

            return (bySize || bySpeed) ? 1f / size : size;
        }
    }
}
