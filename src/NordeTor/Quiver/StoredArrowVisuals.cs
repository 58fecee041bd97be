/*
 * Shows up to two arrows for each of the first three cells in row 0 of a bound inventory, as
 * meshes hung from this transform, and sways them with damped springs driven by the holder's
 * acceleration and turning. LateUpdate polls the inventory every .15 s of unscaled time and calls
 * SetSlot, which rebuilds a slot only when its projectile prefab or shown count changes. Motion
 * then integrates per-arrow offsets in fixed substeps, pushes apart arrows that come too close,
 * and writes the pose through Apply.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NordeTor.Quiver
{
  [DefaultExecutionOrder(3300)]
  public sealed class StoredArrowVisuals : MonoBehaviour
  {
    private const int Slots = 3, PerSlot = 2;
    /// <summary>
    /// Indexed by slot*PerSlot + index, so slot 1's second arrow uses entry 3.
    /// </summary>
    private static readonly Vector3[] rests =
    {
      new Vector3(-0.038f,.1f,-.018f), new Vector3(.026f,.135f,.023f), new Vector3(-.006f,.17f,.035f),
      new Vector3(.042f,.115f,-.013f), new Vector3(-.027f,.15f,.023f), new Vector3(.008f,.18f,-.032f)
    };
    private readonly List<Arrow> arrows = new List<Arrow>();
    private readonly GameObject[] prefabs = new GameObject[Slots];
    private readonly int[] counts = new int[Slots];
    private readonly HashSet<string> warned = new HashSet<string>();
    private Inventory inventory;
    private float nextRefresh;
    private Vector3 previousPosition, previousVelocity;
    private Quaternion previousRotation;
    private bool sampled, velocityKnown;
    /// <summary>
    /// When MotionEnabled is false, every arrow is pinned at rest each frame.
    /// ProjectileTipFacesForward is read only when a slot is rebuilt.
    /// </summary>
    public bool MotionEnabled = true, ProjectileTipFacesForward = true;

    private sealed class Arrow
    {
      internal int Slot, Index;
      internal Transform Pivot;
      internal Vector3 Rest, RestAngles;
      internal Vector2 Offset, Velocity, Drive;
      internal float Lift, LiftVelocity;
    }

    public void BindInventory(Inventory threeSlotInventory)
    {
      // Rebinding the same inventory does nothing; a new inventory zeroes nextRefresh so the next
      // LateUpdate polls it at once.
      if (inventory == threeSlotInventory) return;
      inventory = threeSlotInventory; nextRefresh = 0;
    }

    public void SetSlot(int slot, ItemDrop.ItemData item)
    {
      if (slot < 0 || slot >= Slots) throw new ArgumentOutOfRangeException(nameof(slot));
      GameObject prefab = Items.Arrow(item) && item.m_shared.m_attack != null
        ? item.m_shared.m_attack.m_attackProjectile : null;
      // A stack of 5 shows 2 arrows and a stack of 1 shows 1; an item with no projectile prefab,
      // or an empty stack, shows none.
      int count = prefab && item.m_stack > 0 ? Mathf.Min(PerSlot, item.m_stack) : 0;
      if (prefabs[slot] == prefab && counts[slot] == count) return;
      ClearSlot(slot); prefabs[slot] = prefab; counts[slot] = count;
      if (!prefab || count == 0) return;
      for (int i = 0; i < count; i++)
      {
        Transform pivot = new GameObject("QuiverSlot" + slot + "Arrow" + i).transform;
        pivot.SetParent(transform, false);
        int stable = slot * PerSlot + i;
        pivot.localPosition = rests[stable];
        bool tipForward = ProjectileTipFacesForward;
        if (!BuildMeshOnly(prefab, pivot, tipForward))
        {
          Destroy(pivot.gameObject);
          // The prefab and count stay recorded, so this item is not retried on every refresh; the
          // warning is logged once per prefab name, and the slot's remaining arrows are skipped.
          if (warned.Add(prefab.name))
            UnityEngine.Debug.LogWarning("NordeTor quiver: no supported static arrow mesh in " + prefab.name);
          return;
        }
        arrows.Add(new Arrow { Slot = slot, Index = i, Pivot = pivot, Rest = pivot.localPosition,
          RestAngles = new Vector3((stable % 3 - 1) * 1.5f, stable * 137.5f,
            (stable % 2 == 0 ? -1 : 1) * 1.8f) });
      }
    }

    private bool BuildMeshOnly(GameObject prefab, Transform pivot, bool tipForward)
    {
      var shape = ArrowTailGeometry.Get(prefab, tipForward);
      if (shape.Parts.Count == 0) return false;
      var holder = new GameObject("NativeArrowShaftAndFletching").transform;
      holder.SetParent(pivot, false);
      foreach (var part in shape.Parts)
      {
        var child = new GameObject(part.Mesh.name) { layer = gameObject.layer };
        child.transform.SetParent(holder, false);
        child.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
        child.AddComponent<MeshRenderer>().sharedMaterials = part.Materials;
      }
      var bounds = shape.Bounds;
      // Scales the mesh length along z to .68 and its width to 65% of that; bounds 1.36 deep give
      // scale .5 and a holder scale of (.325, .325, .5).
      float scale = 0.68f / bounds.size.z;
      Vector3 holderScale = new Vector3(scale * 0.65f, scale * 0.65f, scale);
      // Turns the tip direction downward and moves the tail end's centre onto the pivot origin, so
      // each arrow hangs from its rest point by its tail.
      Quaternion holderRotation = Quaternion.FromToRotation(tipForward ? Vector3.forward : Vector3.back, Vector3.down);
      Vector3 tailPivot = new Vector3(bounds.center.x, bounds.center.y, tipForward ? bounds.min.z : bounds.max.z);
      holder.localRotation = holderRotation;
      holder.localScale = holderScale;
      holder.localPosition = -(holderRotation * Vector3.Scale(tailPivot, holderScale));
      return true;
    }

    private void LateUpdate()
    {
      if (inventory != null && Time.unscaledTime >= nextRefresh)
      {
        nextRefresh = Time.unscaledTime + .15f;
        var all = inventory.GetAllItems();
        for (int slot = 0; slot < Slots; slot++)
        {
          ItemDrop.ItemData found = null;
          foreach (var item in all) if (item.m_gridPos.x == slot && item.m_gridPos.y == 0) { found = item; break; }
          SetSlot(slot, found);
        }
      }

      float delta = Time.deltaTime;
      Vector3 position = transform.position;
      Quaternion rotation = transform.rotation;
      // Zero frames, frames over .1 s, and jumps over 1 unit reset the simulation instead of
      // feeding a huge acceleration into the springs.
      if (!sampled || delta <= 0f || delta > .1f || (position - previousPosition).sqrMagnitude > 1f)
      { ResetMotion(position, rotation); return; }
      Vector3 velocity = (position - previousPosition) / delta;
      // The first velocity after a reset is only a baseline, so steady motion is not read as a jolt.
      if (!velocityKnown) { previousVelocity = velocity; velocityKnown = true; }
      Vector3 local = transform.InverseTransformDirection((velocity - previousVelocity) / delta);
      (Quaternion.Inverse(previousRotation) * rotation).ToAngleAxis(out float deg, out Vector3 axis);
      // Wrapping keeps a small turn in the other direction from reading as a near-full rotation.
      if (deg > 180f) deg -= 360f;
      Vector3 angular = Mathf.Abs(deg) < .001f ? Vector3.zero : axis * (deg * Mathf.Deg2Rad / delta);
      previousPosition = position; previousVelocity = velocity; previousRotation = rotation;

      Vector2 target = Vector2.ClampMagnitude(new Vector2(-local.x, -local.z) * .020f
        + new Vector2(-angular.z, angular.x) * .030f, .8f);
      // Substeps of at most 8 ms keep the stiff springs stable; a .033 s frame runs 5 steps of
      // .0066 s.
      int steps = Mathf.CeilToInt(delta / .008f); float h = delta / steps;
      foreach (var a in arrows)
      {
        if (!MotionEnabled)
        { a.Offset = a.Velocity = Vector2.zero; a.Lift = a.LiftVelocity = 0; Apply(a); continue; }
        int stable = a.Slot * PerSlot + a.Index;
        // Stiffness and damping vary by index so the arrows do not move in lockstep: k is 45, 58,
        // 71, 55, 68 and 52 for indices 0 to 5.
        float k = 45f + (stable * 13) % 29, damping = 5f + stable * .32f;
        // Drive follows target with an exponential lag whose time constant is .025 s at index 0
        // and grows by .012 s per index.
        a.Drive = Vector2.Lerp(a.Drive, target, 1 - Mathf.Exp(-delta / (.025f + stable * .012f)));
        for (int step = 0; step < steps; step++)
        {
          a.Velocity += (a.Drive * (1 + stable * .07f) - k * a.Offset - damping * a.Velocity) * h;
          a.Offset += a.Velocity * h;
          a.LiftVelocity += (Mathf.Clamp(-local.y * (.021f + stable * .002f), -.8f, .8f)
            - (90f + stable * 9f) * a.Lift - (6f + stable * .4f) * a.LiftVelocity) * h;
          a.Lift += a.LiftVelocity * h;
          // Lift stays within [0, .006] and rebounds at 15% of its speed at either bound.
          if (a.Lift < 0) { a.Lift = 0; a.LiftVelocity = Mathf.Abs(a.LiftVelocity) * .15f; }
          if (a.Lift > .006f) { a.Lift = .006f; a.LiftVelocity = -Mathf.Abs(a.LiftVelocity) * .15f; }
          // Offset is held inside a .009 radius; outward velocity is removed, with a further 20%
          // reflected back inward.
          if (a.Offset.sqrMagnitude > .009f * .009f)
          {
            Vector2 outward = a.Offset.normalized; a.Offset = outward * .009f;
            float into = Vector2.Dot(a.Velocity, outward);
            if (into > 0) a.Velocity -= outward * into * 1.2f;
          }
        }
        Apply(a);
      }
      for (int a = 0; a < arrows.Count; a++)
        for (int b = a + 1; b < arrows.Count; b++)
        {
          var left = arrows[a]; var right = arrows[b];
          // Pairs whose rest x/z positions plus offsets are closer than .006 are pushed apart by
          // half the overlap each, and their closing speed is cut by 60%. Near-coincident pairs
          // are skipped because they have no direction.
          Vector2 between = new Vector2(left.Rest.x - right.Rest.x, left.Rest.z - right.Rest.z) + left.Offset - right.Offset;
          float gap = between.magnitude;
          if (gap >= .006f || gap < .00001f) continue;
          Vector2 direction = between / gap;
          Vector2 push = direction * ((.006f - gap) * .5f);
          left.Offset = Vector2.ClampMagnitude(left.Offset + push, .009f);
          right.Offset = Vector2.ClampMagnitude(right.Offset - push, .009f);
          float closing = Vector2.Dot(left.Velocity - right.Velocity, direction);
          if (closing < 0) { left.Velocity -= direction * closing * .6f; right.Velocity += direction * closing * .6f; }
          Apply(left); Apply(right);
        }
    }

    private static void Apply(Arrow a)
    {
      a.Pivot.localPosition = a.Rest + Vector3.up * a.Lift;
      // Offset becomes a tilt, treating it as an arc at radius .68; an offset of .009 tilts the
      // arrow by about .76°.
      a.Pivot.localRotation = Quaternion.Euler(a.RestAngles
        + new Vector3(a.Offset.y / .68f * Mathf.Rad2Deg, 0, -a.Offset.x / .68f * Mathf.Rad2Deg));
    }

    // Disabled or stale simulations restore the fixed pose before the new baseline.
    private void ResetMotion(Vector3 position, Quaternion rotation)
    {
      sampled = true; velocityKnown = false; previousPosition = position; previousRotation = rotation; previousVelocity = Vector3.zero;
      foreach (var a in arrows) { a.Drive = a.Offset = a.Velocity = Vector2.zero; a.Lift = a.LiftVelocity = 0; Apply(a); }
    }

    /// <summary>
    /// Re-enabling forces a motion reset and an immediate inventory poll.
    /// </summary>
    private void OnEnable() { sampled = false; nextRefresh = 0; }

    private void ClearSlot(int slot)
    {
      for (int i = arrows.Count - 1; i >= 0; i--)
        if (arrows[i].Slot == slot) { if (arrows[i].Pivot) { arrows[i].Pivot.gameObject.SetActive(false); Destroy(arrows[i].Pivot.gameObject); } arrows.RemoveAt(i); }
    }

    private void OnDestroy() { for (int i = 0; i < Slots; i++) ClearSlot(i); }
  }
}
