/*
 * Poses two held-weapon visuals each LateUpdate. DualWieldVisual places Other in the hand opposite
 * the equipped item that contains this object; otherwise it applies Other's ModelPose or restores
 * Other's first-seen local pose. BowVisual skins a bow mesh onto five generated bones, adds a
 * three-point string, and bends both from the holder's draw percentage. Both classes read
 * VisEquipment's private fields by reflection and refresh their parent lookups at most every .5 s
 * of unscaled time.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace EldeBex
{
  public sealed class DualWieldVisual : MonoBehaviour
  {
    public Transform Other;
    private Vector3 stowedPosition;
    private Quaternion stowedRotation;
    private bool initialized;

    private VisEquipment equipment;
    private float nextContext;
    private ModelPose companionPose;
    /// <summary>
    /// If a field lookup yields null, the ?. reads below leave the item or hand null, and control
    /// falls through to the fallback poses.
    /// </summary>
    private static readonly System.Reflection.FieldInfo RightItem = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
    private static readonly System.Reflection.FieldInfo LeftItem = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
    private static readonly System.Reflection.FieldInfo RightHand = AccessTools.Field(typeof(VisEquipment), "m_rightHand");
    private static readonly System.Reflection.FieldInfo LeftHand = AccessTools.Field(typeof(VisEquipment), "m_leftHand");

    private void LateUpdate()
    {
      if (!Other) return;
      if (!initialized)
      {
        // Captured on the first LateUpdate that has Other assigned, so the stowed pose is whatever
        // Other held at that moment.
        stowedPosition = Other.localPosition;
        stowedRotation = Other.localRotation;
        companionPose = Other.GetComponent<ModelPose>();
        initialized = true;
      }
      // Cache context.
      if (Time.unscaledTime >= nextContext) { nextContext = Time.unscaledTime + .5f; equipment = GetComponentInParent<VisEquipment>(); }
      var ve = equipment; if (!ve) return;
      var rightItem = RightItem?.GetValue(ve) as GameObject;
      var leftItem = LeftItem?.GetValue(ve) as GameObject;
      bool thisRight = rightItem && transform.IsChildOf(rightItem.transform);
      bool thisLeft = leftItem && transform.IsChildOf(leftItem.transform);
      // The side comes from which item instance contains this object. A right item picks LeftHand
      // and anything else picks RightHand; if both tests pass, the right side wins.
      var live = (thisRight ? LeftHand : RightHand)?.GetValue(ve) as Transform;
      if ((thisRight || thisLeft) && live)
      {
        // This object's local offset inside its own hand is reused in the other hand's space, so
        // the companion mirrors the grip offset.
        Other.position = live.TransformPoint(transform.localPosition);
        Other.rotation = live.rotation * transform.localRotation;
      }
      else if (companionPose)
      {
        companionPose.Apply();
      }
      else
      {
        Other.localPosition = stowedPosition;
        Other.localRotation = stowedRotation;
      }
    }
  }

  [DefaultExecutionOrder(3400)]
  public sealed class BowVisual : MonoBehaviour
  {
    private readonly List<Mesh> owned = new List<Mesh>();
    private float last = -1;
    private Humanoid actor;
    private VisEquipment equipment;
    private float nextContext;
    private static readonly System.Reflection.FieldInfo LeftItem = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
    private static readonly System.Reflection.FieldInfo RightItem = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
    public Transform[] bones;
    public LineRenderer line;
    private Material stringMaterial;
    /// <summary>
    /// Before CreateString runs, this falls back to (-.198, 0, 0), the nock point that UpdateShape
    /// gives at zero draw.
    /// </summary>
    internal Vector3 NockWorld => transform.TransformPoint(line ? line.GetPosition(1) : new Vector3(-.198f, 0, 0));
    private void EnsureBones()
    {
      if (bones != null) return;
      bones = new Transform[5];
      for (int i = 0; i < 5; i++) { bones[i] = new GameObject("BowFlex" + i) { }.transform; bones[i].SetParent(transform, false); }
    }
    /// <summary>
    /// Works on a clone, kept in owned for OnDestroy, so the new weights never touch the shared
    /// source mesh.
    /// </summary>
    internal Renderer AddMesh(GameObject go, Mesh source)
    {
      EnsureBones(); var m = Object.Instantiate(source); owned.Add(m);
      var v = m.vertices; var w = new BoneWeight[v.Length];
      for (int i = 0; i < v.Length; i++)
        if (Mathf.Abs(v[i].y) < .1f) w[i] = new BoneWeight { boneIndex0 = 2, weight0 = 1 };
        else
        {
          // Vertices within .1 of y=0 follow bone 2 alone; others blend the two bones around their
          // height, where bone i rests at y = -.9 + .45i. Example: y=.5 gives raw 3.11 and k=3, so
          // .89 goes to bone 3 and .11 to bone 4; y=.9 clamps raw to 4, so bone 4 takes all of the
          // weight.
          float raw = Mathf.Clamp((v[i].y + .9f) / .45f, 0f, 4f); int k = Mathf.Min(3, Mathf.FloorToInt(raw));
          w[i] = new BoneWeight { boneIndex0 = k, boneIndex1 = k + 1, weight0 = 1 - (raw - k), weight1 = raw - k };
        }
      m.boneWeights = w;
      // Identity bind poses, with the bones at the root origin, keep the authored shape at zero
      // draw; bone offsets then shift the weighted vertices directly.
      m.bindposes = new[] { Matrix4x4.identity, Matrix4x4.identity, Matrix4x4.identity, Matrix4x4.identity, Matrix4x4.identity };
      var r = go.AddComponent<SkinnedMeshRenderer>(); r.sharedMesh = m; r.bones = bones; r.rootBone = transform;
      // Use the bind pose's extremes rather than a mutable flex bone.
      r.localBounds = new Bounds(new Vector3(-.2f, 0, 0), new Vector3(1.5f, 2.2f, .3f));
      return r;
    }

    internal void CreateString(Material source)
    {
      var go = new GameObject("Bowstring"); go.transform.SetParent(transform, false);
      line = go.AddComponent<LineRenderer>(); line.useWorldSpace = false; line.positionCount = 3;
      line.startWidth = line.endWidth = .0014f;
      stringMaterial = new Material(source) { name = "EldeBex_Bowstring" };
      stringMaterial.shaderKeywords = System.Array.Empty<string>();
      stringMaterial.SetTexture("_MainTex", Texture2D.whiteTexture);
      stringMaterial.SetTexture("_BumpMap", null);
      stringMaterial.SetTexture("_MetallicGlossMap", null);
      stringMaterial.SetColor("_Color", new Color(.28f, .21f, .13f));
      stringMaterial.SetFloat("_Metallic", 0);
      stringMaterial.SetFloat("_Glossiness", .05f);
      stringMaterial.SetColor("_EmissionColor", Color.black);
      line.sharedMaterial = stringMaterial; line.startColor = line.endColor = Color.white;
      line.shadowCastingMode = ShadowCastingMode.Off;
      UpdateShape(0);
    }

    private void OnEnable() { nextContext = 0f; }

    private void LateUpdate()
    {
      if (Time.unscaledTime >= nextContext)
      {
        nextContext = Time.unscaledTime + .5f;
        actor = GetComponentInParent<Humanoid>();
        equipment = GetComponentInParent<VisEquipment>();
      }
      bool wielded = false;
      if (equipment)
      {
        var left = LeftItem?.GetValue(equipment) as GameObject;
        var right = RightItem?.GetValue(equipment) as GameObject;
        wielded = (left && transform.IsChildOf(left.transform)) || (right && transform.IsChildOf(right.transform));
      }
      // Draw stays 0 unless the bow sits under an equipped item and the actor is drawing, so a
      // stowed bow relaxes. Because last starts at -1, the first frame always reshapes.
      float draw = wielded && actor && actor.IsDrawingBow() ? Mathf.Clamp01(actor.GetAttackDrawPercentage()) : 0;
      if (Mathf.Abs(draw - last) > .005f) UpdateShape(draw);
    }
    private void UpdateShape(float draw)
    {
      EnsureBones(); last = draw;
      for (int i = 0; i < 5; i++)
      {
        float yy = -.9f + i * .45f;

        // strain is 1 at the tips, .25 at bones 1 and 3, and 0 at bone 2. At full draw, bones 0
        // and 4 move by (-.11, ±.09), pulling the tips toward -x and toward the centre.
        float e = Mathf.Abs(yy) / .9f, strain = Mathf.Pow(e, 2);
        bones[i].localPosition = new Vector3(-.11f * strain * draw, -Mathf.Sign(yy) * .09f * strain * draw, 0);
      }
      if (line)
      {
        float strainNock = Mathf.Pow(.465f / .5f, 2);
        // strainNock is about .865, so at draw 1 the string ends sit near (-.293, ±.759) and the
        // nock at x = -.648; at draw 0 all three points lie on x = -.198.
        float retreat = -.198f - .11f * strainNock * draw, drop = .837f - .09f * strainNock * draw;
        line.SetPosition(0, new Vector3(retreat, -drop, 0));
        line.SetPosition(1, new Vector3(-.198f - .45f * draw, 0, 0));
        line.SetPosition(2, new Vector3(retreat, drop, 0));
      }
    }
    private void OnDestroy()
    {
      foreach (var m in owned) if (m) Object.Destroy(m);
      if (stringMaterial) Object.Destroy(stringMaterial);
    }
  }
}
