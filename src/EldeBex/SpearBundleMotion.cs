/*
 * Animates three spear pivots as springs driven by the carrier's own motion. Each LateUpdate
 * compares the transform with the last frame to get local acceleration and angular velocity. It
 * turns them into clamped forces, steps one SpearSpring state per spear, and resolves contact
 * between neighbouring spears over six passes. It then writes each pose. Pivots only move once
 * Bind has supplied them, and unbound slots are skipped.
 */
using UnityEngine;

namespace EldeBex {
    [DefaultExecutionOrder(3350)]
    internal sealed class SpearBundleMotion : MonoBehaviour {
        private readonly Transform[] pivots = new Transform[3]; private readonly Vector3[] rests = new Vector3[3];
        private readonly SpearSpringState[] states = new SpearSpringState[3];
        private Vector3 previousPosition, previousVelocity; private Quaternion previousRotation; private bool sampled, velocityKnown;

        /// <summary>
        /// The pivot's local position at bind time becomes its rest position, and Lift is added on
        /// top of it.
        /// </summary>
        internal void Bind(int index, Transform pivot) { pivots[index] = pivot; rests[index] = pivot.localPosition; }
        private void OnEnable() { sampled = false; }
        private void ResetMotion(Vector3 position, Quaternion rotation) {
            sampled = true; velocityKnown = false; previousPosition = position; previousRotation = rotation; previousVelocity = Vector3.zero;
            for (int i = 0; i < 3; i++) { states[i] = default(SpearSpringState); Apply(i); }
        }

        private void LateUpdate() {
            var position = transform.position; var rotation = transform.rotation; float dt = Time.deltaTime;
            // Resets on the first sample, on a zero or over-0.1 s frame, or on a jump of more than
            // 1 unit between frames, so a teleport is not turned into a huge force.
            if (!sampled || dt <= 0f || dt > 0.1f || (position - previousPosition).sqrMagnitude > 1f) { ResetMotion(position, rotation); return; }
            var velocity = (position - previousPosition) / dt;
            // The first velocity after a reset is only a baseline, so steady motion is not read as a jolt.
            if (!velocityKnown) { previousVelocity = velocity; velocityKnown = true; }
            var acceleration = transform.InverseTransformDirection((velocity - previousVelocity) / dt);
            var delta = Quaternion.Inverse(previousRotation) * rotation; delta.ToAngleAxis(out float angle, out Vector3 axis);
            // Wraps the angle into -180..180, so a small backward turn isn't read as nearly a full
            // turn forward.
            if (angle > 180f) angle -= 360f;
            var angular = Mathf.Abs(angle) < 0.001f ? Vector3.zero : axis * (angle * Mathf.Deg2Rad / dt);
            previousPosition = position; previousRotation = rotation; previousVelocity = velocity;
            float fx, fz, v;
            // With motion turned off, the springs are zeroed and the pivots held at rest. The
            // history above is still updated, so turning motion back on starts from current
            // values.
            if (!CarrierVisuals.MotionEnabled) { for (int i = 0; i < 3; i++) { states[i] = default(SpearSpringState); Apply(i); } return; }
            // Worked case: a local acceleration.x of 2 with no spin gives -0.07. Each force is
            // clamped to ±0.12.
            fx = Mathf.Clamp(-acceleration.x * 0.035f - angular.z * 0.015f, -0.12f, 0.12f);
            fz = Mathf.Clamp(-acceleration.z * 0.035f + angular.x * 0.015f, -0.12f, 0.12f);
            v = Mathf.Clamp(-acceleration.y * 0.03f, -0.12f, 0.12f);
            for (int i = 0; i < 3; i++) SpearSpring.Step(ref states[i], i, fx, fz, v, dt);
            // Repeated passes let a push between one pair spread to the next. A pair is only
            // resolved when both pivots are bound.
            for (int pass = 0; pass < 6; pass++)
                for (int i = 0; i < 2; i++) if (pivots[i] && pivots[i + 1]) SpearSpring.Contact(ref states[i], ref states[i + 1]);
            for (int i = 0; i < 3; i++) Apply(i);
        }

        private void Apply(int i) {
            if (!pivots[i]) return; var s = states[i];
            pivots[i].localPosition = rests[i] + Vector3.up * s.Lift;
            // Tilts the pivot from straight up toward (X, Lever, Z) and adds a fixed yaw of 0, 7
            // or 14 degrees per spear.
            pivots[i].localRotation = Quaternion.FromToRotation(Vector3.up, new Vector3(s.X, SpearSpring.Lever, s.Z)) * Quaternion.Euler(0, i * 7, 0);
        }
    }
}
