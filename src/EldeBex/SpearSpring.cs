/*
 * Damped spring model for one spear: a horizontal tilt in X and Z plus a vertical lift, integrated
 * in small substeps and clamped to tight limits with a weak bounce. The stiffness, damping and
 * drive response all scale with the spear index, so the three spears move slightly apart. Contact
 * pushes apart neighbours that come closer than a minimum spacing.
 */
using System;

namespace EldeBex {
    internal static class SpearSpring {
        internal const float Pitch = 0.0225f, Radius = 0.01112f, Lever = 0.8465f;
        internal const float MinX = -0.0023f, MaxX = 0.00015f, MaxZ = 0.0011f, MaxLift = 0.0008f;

        internal static void Step(ref SpearSpringState s, int id, float forceX, float forceZ, float vertical, float dt) {
            // An invalid or over-long step resets the state instead of integrating.
            if (dt <= 0f || dt > 0.1f || float.IsNaN(dt) || float.IsInfinity(dt)) { s = default(SpearSpringState); return; }
            // Substeps are at most 0.008 s long. For example, dt 0.02 gives ceil(2.5) = 3 steps of
            // about 0.00667 s.
            int steps = (int)Math.Ceiling(dt / 0.008f); float h = dt / steps;
            // The drive eases toward the force with a time constant of 0.03 + 0.017·id. For id 0
            // at dt 0.02, it covers about 49% of the gap.
            float response = 1f - (float)Math.Exp(-dt / (0.03f + id * 0.017f));
            s.DriveX += (forceX - s.DriveX) * response; s.DriveZ += (forceZ - s.DriveZ) * response;
            float angularStiffness = (45 + id * 13), angularDamping = (5 + id * 0.8f);
            float liftStiffness = (90 + id * 11), liftDamping = (6 + id);
            for (int i = 0; i < steps; i++) {
                s.VX += (s.DriveX - angularStiffness * s.X - angularDamping * s.VX) * h; s.X += s.VX * h;
                s.VZ += (s.DriveZ - angularStiffness * s.Z - angularDamping * s.VZ) * h; s.Z += s.VZ * h;
                // The constant -0.015 pulls lift down, so at rest it settles at the floor of 0.
                s.VLift += (vertical - 0.015f - liftStiffness * s.Lift - liftDamping * s.VLift) * h; s.Lift += s.VLift * h;
                // Hitting a limit pins the value and reflects its velocity inward at 18% (12% for
                // lift).
                if (s.X < MinX) { s.X = MinX; s.VX = Math.Abs(s.VX) * 0.18f; } if (s.X > MaxX) { s.X = MaxX; s.VX = -Math.Abs(s.VX) * 0.18f; }
                if (s.Z < -MaxZ) { s.Z = -MaxZ; s.VZ = Math.Abs(s.VZ) * 0.18f; } if (s.Z > MaxZ) { s.Z = MaxZ; s.VZ = -Math.Abs(s.VZ) * 0.18f; }
                if (s.Lift < 0f) { s.Lift = 0f; s.VLift = Math.Abs(s.VLift) * 0.12f; }
                if (s.Lift > MaxLift) { s.Lift = MaxLift; s.VLift = -Math.Abs(s.VLift) * 0.12f; }
            }
        }

        internal static void Contact(ref SpearSpringState a, ref SpearSpringState b) {
            // The spacing along Z is Pitch plus the pair's Z difference. Because the minimum is
            // just under Pitch, contact only begins once b.Z - a.Z drops below -0.00011.
            float clearance = Pitch + b.Z - a.Z, minimum = 0.02239f;
            if (clearance >= minimum) return;
            // Each spear moves by half the overlap.
            float d = (minimum - clearance) * 0.5f; a.Z -= d; b.Z += d;
            float closing = b.VZ - a.VZ;
            // Only approaching velocities are exchanged, at 60%. Separating spears keep their
            // speeds.
            if (closing < 0f) { a.VZ += closing * 0.6f; b.VZ -= closing * 0.6f; }
        }
    }
}
