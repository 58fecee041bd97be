/*
 * Shows a render-only copy of the local player's loaded arrow lying along the bow while it is
 * drawn, and holds small pure rules and state used by the crouched bow pose. NockedArrowVisual
 * checks the ammo every 0.05 s. It rebuilds the mesh copy only when the projectile prefab changes,
 * and it re-places that copy every LateUpdate between the nock and the grip. ArcheryPoseRules has
 * stateless checks and vector math. ArcheryShotGate lets one shot through per reset.
 * CrouchBowSequence moves through Idle, Aim, Recoil and Leaving from the inputs given to each Step
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EldeBex
{
	/// <summary>
	/// A positive order makes this LateUpdate run after components on the default order 0.
	/// </summary>
	[DefaultExecutionOrder(3450)]
	internal sealed class NockedArrowVisual : MonoBehaviour
	{
		static readonly FieldInfo Vis = AccessTools.Field(typeof(Humanoid), "m_visEquipment");
		static readonly FieldInfo LeftVisual = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
		static readonly FieldInfo RightVisual = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
		/// <summary>
		/// Created as an open static delegate once, so the ammo poll makes a plain call instead of
		/// a reflection invoke.
		/// </summary>
		static readonly Func<Humanoid, ItemDrop.ItemData, ItemDrop.ItemData> FindAmmo = (Func<Humanoid, ItemDrop.ItemData, ItemDrop.ItemData>)AccessTools.Method(typeof(Attack), "FindAmmo").CreateDelegate(typeof(Func<Humanoid, ItemDrop.ItemData, ItemDrop.ItemData>));
		Player player;
		Transform hand;
		Transform model;
		/// <summary>
		/// The projectile prefab the current model was built from, compared by reference to decide
		/// when to rebuild.
		/// </summary>
		GameObject source;
		float next;

		void Awake() => player = GetComponent<Player>();

		void LateUpdate()
		{
			// Only hides the model, so the built copy is kept and a new draw of the same arrow
			// needs no rebuild.
			if (!player || player != Player.m_localPlayer || player.IsDead() || !ArcheryFeatures.OwnNocked || !player.IsDrawingBow())
			{
				if (model) model.gameObject.SetActive(false);
				return;
			}
			// The poll uses unscaled time, so a changed time scale does not stall or speed up ammo
			// checks.
			if (Time.unscaledTime >= next)
			{
				next = Time.unscaledTime + .05f;
				var weapon = player.GetCurrentWeapon();
				var ammo = weapon == null ? null : FindAmmo(player, weapon);
				// The prefab is the ammo's attack projectile only when Arrow accepts the ammo, and
				// null otherwise.
				var prefab = NordeTor.Quiver.Items.Arrow(ammo) ? ammo.m_shared.m_attack?.m_attackProjectile : null;
				// A failed Build clears source as well, so a prefab with no usable mesh is tried
				// again on the next poll.
				if (prefab != source || !model)
				{
					Clear();
					source = prefab;
					if (prefab) Build(prefab);
				}
			}
			if (!model) return;
			var vis = Vis.GetValue(player) as VisEquipment;
			hand = vis ? vis.m_rightHand : null;
			// The left item instance is tried first, and the right one only when the left is
			// missing.
			var visual = vis ? LeftVisual.GetValue(vis) as GameObject : null;
			if (!visual && vis) visual = RightVisual.GetValue(vis) as GameObject;
			if (!hand || !visual)
			{
				model.gameObject.SetActive(false);
				return;
			}
			var bow = visual.GetComponentInChildren<BowVisual>();
			// With a BowVisual the arrow runs from its nock to the bow origin. Without one, it
			// runs from the right hand to the left hand or the item.
			var rear = bow ? bow.NockWorld : hand.position;
			var grip = bow ? bow.transform.position : (vis.m_leftHand ? vis.m_leftHand.position : visual.transform.position);
			var rotation = Quaternion.LookRotation(ArcheryPoseRules.Direction(rear, grip, bow ? bow.transform.right : visual.transform.forward), bow ? bow.transform.up : visual.transform.up);
			// Parenting keeps the world pose and happens only when the parent differs, so the copy
			// follows the weapon without being re-attached every frame.
			if (model.parent != visual.transform) model.SetParent(visual.transform, true);
			// NockOffset is in the arrow's own frame, so it is rotated before it is added to the
			// nock point.
			model.SetPositionAndRotation(rear + rotation * ArcheryFeatures.NockOffset, rotation);
			model.gameObject.SetActive(true);
		}

		/// <summary>
		/// Copies only meshes and materials, so none of the projectile's colliders or scripts come
		/// along. It skips LOD levels above 0, disabled renderers and meshes under inactive
		/// objects.
		/// </summary>
		void Build(GameObject prefab)
		{
			model = new GameObject("EldeBex_NockedArrow_VisualOnly").transform;
			model.SetParent(transform, false);
			var any = false;
			var bounds = new Bounds();
			var filters = prefab.GetComponentsInChildren<MeshFilter>(true);
			var lodRenderers = new HashSet<Renderer>();
			foreach (var lod in prefab.GetComponentsInChildren<LODGroup>(true))
			{
				var lods = lod.GetLODs();
				// Starting at 1 leaves the LOD0 renderers in and drops the lower-detail copies, so
				// one level shows.
				for (var l = 1; l < lods.Length; l++)
					foreach (var r in lods[l].renderers)
						lodRenderers.Add(r);
			}
			foreach (var filter in filters)
			{
				var renderer = filter.GetComponent<MeshRenderer>();
				if (!renderer || !renderer.enabled || lodRenderers.Contains(renderer) || !filter.sharedMesh) continue;
				var active = true;
				for (var t = filter.transform; t && t != prefab.transform; t = t.parent)
					if (!t.gameObject.activeSelf) active = false;
				if (!active) continue;
				// Gives each mesh's pose relative to the prefab root, so the copy rebuilds the
				// layout wherever the prefab sits.
				var local = prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
				var child = new GameObject(filter.name) { layer = transform.gameObject.layer };
				child.transform.SetParent(model, false);
				child.transform.localPosition = local.MultiplyPoint3x4(Vector3.zero);
				child.transform.localRotation = local.rotation;
				child.transform.localScale = local.lossyScale;
				child.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
				child.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
				var b = filter.sharedMesh.bounds;
				for (var i = 0; i < 8; i++)
				{
					// Bits 0, 1 and 2 of i pick the sign on x, y and z, so i = 5 gives corner (+,
					// −, +). All eight corners are taken into root space and merged.
					var p = local.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
					if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
					else bounds.Encapsulate(p);
				}
			}
			if (!any)
			{
				Clear();
				return;
			}
			// Moves the tail to the origin, where the nock is placed. For bounds with z from −0.1
			// to 0.8, every child shifts by +0.1 in z.
			var neutral = new Vector3(bounds.center.x, bounds.center.y, bounds.min.z);
			foreach (Transform child in model) child.localPosition -= neutral;
		}

		void Clear()
		{
			if (model)
			{
				model.gameObject.SetActive(false);
				// Destroy takes effect only at the end of the frame, so the object is deactivated
				// first to hide it at once.
				UnityEngine.Object.Destroy(model.gameObject);
			}
			model = null;
			source = null;
		}

		void OnDestroy() => Clear();
	}

	static class ArcheryPoseRules
	{
		/// <summary>
		/// Returns the signed degrees that turn (x,z) onto the target in the XZ plane, wrapped into
		/// [−180, 180]. From (0,1) to (1,0): 90 − 0 = 90. A raw 340 becomes −20. It returns 0 for
		/// non-finite or near-zero vectors.
		/// </summary>
		internal static float AlignmentYaw(float x, float z, float targetX, float targetZ)
		{
			if (!Finite(x) || !Finite(z) || !Finite(targetX) || !Finite(targetZ) || x * x + z * z < .001f || targetX * targetX + targetZ * targetZ < .001f) return 0;
			var yaw = (Math.Atan2(targetX, targetZ) - Math.Atan2(x, z)) * 180 / Math.PI;
			return (float)(yaw > 180 ? yaw - 360 : yaw < -180 ? yaw + 360 : yaw);
		}

		internal static bool Eligible(bool enabled, bool external, bool bow, bool crouch, bool safe) => enabled && !external && bow && crouch && safe;
		internal static bool Fire(bool owner, bool ready, bool eligible, string trigger) => owner && ready && eligible && trigger == "bow_fire";
		internal static bool Restore(bool requested, bool ours) => requested && ours;
		/// <summary>
		/// Phases 2 and 3 are CrouchBowSequence.Recoil and Leaving.
		/// </summary>
		internal static bool OwnShotEvent(bool local, bool ready, bool firing, bool bow, int phase) => local && ready && firing && bow && (phase == 2 || phase == 3);
		internal static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);

		/// <summary>
		/// Normalizes grip minus rear in double precision. If that is shorter than 1e-4 or not
		/// finite, the fallback is used, and +Z is the last resort.
		/// </summary>
		internal static Vector3 Direction(Vector3 rear, Vector3 grip, Vector3 fallback)
		{
			var value = grip - rear;
			var length = Math.Sqrt(value.x * value.x + value.y * value.y + value.z * value.z);
			if (!Finite((float)length) || length < .0001)
			{
				value = fallback;
				length = Math.Sqrt(value.x * value.x + value.y * value.y + value.z * value.z);
			}
			return Finite((float)length) && length >= .0001 ? value / (float)length : new Vector3(0, 0, 1);
		}

		/// <summary>
		/// Full blend is reached at half draw: 0.3 gives 0.6, 0.7 clamps to 1, and NaN gives 0.
		/// </summary>
		internal static float Blend(float draw) => Finite(draw) ? Math.Max(0, Math.Min(1, draw * 2)) : 0;
	}

	internal sealed class ArcheryShotGate
	{
		bool used;
		internal void Reset() => used = false;
		/// <summary>
		/// Returns true once after each Reset; later calls return false until Reset runs again.
		/// </summary>
		internal bool Take()
		{
			if (used) return false;
			used = true;
			return true;
		}
	}

	internal sealed class CrouchBowSequence
	{
		internal const int Idle = 0, Aim = 1, Recoil = 2, Leaving = 3;
		float since;
		internal int Phase { get; private set; }
		/// <summary>
		/// Clamped to zero, so a clock earlier than the entry time gives no negative duration.
		/// </summary>
		internal float Elapsed(float now) => Math.Max(0, now - since);
		void Enter(int phase, float now) { Phase = phase; since = now; }

		internal void Fired(float now)
		{
			Enter(Recoil, now);
		}

		internal void Reset()
		{
			Phase = Idle;
			since = 0;
		}

		/// <summary>
		/// Non-finite time resets to Idle. Losing validity moves Aim or Recoil to Leaving. Recoil
		/// holds at least 0.1 s and until recoilFinished, then goes to Aim if still drawing, else
		/// Leaving. Drawing enters Aim from Idle or Leaving.
		/// </summary>
		internal int Step(bool valid, bool drawing, float now, bool recoilFinished)
		{
			if (!ArcheryPoseRules.Finite(now))
			{
				Reset();
				return Phase;
			}
			if (!valid)
			{
				if (Phase == Aim || Phase == Recoil) Enter(Leaving, now);
			}
			else if (Phase == Recoil)
			{
				if (Elapsed(now) >= .1f && recoilFinished) Enter(drawing ? Aim : Leaving, now);
			}
			else if (drawing)
			{
				if (Phase != Aim) Enter(Aim, now);
			}
			else if (Phase == Aim) Enter(Leaving, now);
			// Leaving lasts 0.16 s. When entered at 1.00 it stays Leaving at 1.10 and becomes Idle
			// at 1.16; a Leaving entered in this call has elapsed 0 and cannot end at once.
			if (Phase == Leaving && Elapsed(now) >= .16f) Enter(Idle, now);
			return Phase;
		}
	}
}
