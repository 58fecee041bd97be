/*
 * Keeps one approved pose for each weapon prefab and for the quiver and javelin carriers, and
 * applies it to model transforms. Initialize rebuilds the lookup table from ApprovedFit, Attach
 * adds a ModelPose to a model root, and that component looks up its key every frame and writes
 * position, rotation and scale.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace EldeBex
{
    // Centralized visual fitting: one approved pose per weapon prefab and
    // carrier, applied to model transforms through ModelPose.
    internal static class Fitting
    {
        private static readonly System.Collections.Generic.Dictionary<string, Target> targets =
            new System.Collections.Generic.Dictionary<string, Target>();

        internal struct Pose
        {
            internal readonly Vector3 Position;
            internal readonly Vector3 Rotation;
            internal readonly float Scale;
            /// <summary>
            /// Holds its own copy of an ApprovedFit pose, so poses are read from ApprovedFit only
            /// when the table is rebuilt.
            /// </summary>
            internal Pose(Vector3 p,Vector3 r,float s){Position=p;Rotation=r;Scale=s;}
        }

        internal sealed class Target
        {
            internal readonly string Key;
            internal readonly Pose Value;
            internal Target(string key, ApprovedFit.Pose p)
            {
                Key=key;
                Value=new Pose(p.Position,p.Rotation,p.Scale);
            }
        }

        internal static void Initialize(ConfigFile file)
        {
            // Clearing first makes repeated initialization replace the table instead of adding to
            // it.
            targets.Clear();
            foreach (WeaponDefinition weapon in Weapons.All) Add(weapon.Prefab);
            Add("Quiver");
            Add("JavelinCarrier");
            CarrierVisuals.Initialize(file);
        }

        private static void Add(string key)
        {
            // The indexer overwrites, so a duplicate key keeps the last pose added.
            targets[key]=new Target(key,ApprovedFit.For(key));
        }

        internal static Target Find(string key)
        {
            // Unknown keys give null, and ModelPose then leaves its transform unchanged.
            return targets.TryGetValue(key,out Target value)?value:null;
        }

        internal static void Attach(GameObject root,string key,
            Quaternion basis,float size=1)
        {
            ModelPose pose=root.AddComponent<ModelPose>();
            pose.Key=key; pose.Basis=basis; pose.Size=size;
        }
    }

    /// <summary>
    /// Reapplies the approved pose for its key to the transform every frame,
    /// combined with the basis rotation, extra offset and size.
    /// </summary>
    public sealed class ModelPose : MonoBehaviour
    {
        public string Key;
        public Quaternion Basis;
        public Vector3 Extra;
        public float Size = 1f;
        private void Update(){Apply();}
        internal void Apply()
        {
            Fitting.Target target=Fitting.Find(Key);
            if (target==null) return;
            Fitting.Pose p=target.Value;
            // Rewritten every frame, so changes made to the transform elsewhere are replaced by
            // the approved pose.
            transform.localPosition=p.Position+Extra;
            // The basis is applied on top of the approved Euler rotation.
            transform.localRotation=Basis*Quaternion.Euler(p.Rotation);
            // Uniform scale is the product of the two factors: Size 0.5 and a pose scale of 1.2
            // give 0.6 on every axis.
            transform.localScale=Vector3.one*(Size*p.Scale);
        }
    }
}
