/*
 * Swaps a player's animator to a per-player override controller so a bow can be drawn and fired
 * while crouched, using the native aim and recoil clips in the upper-body "staff_charge_loop"
 * slot. Tick drives a CrouchBowSequence phase machine each frame (0 idle, 1 aim, 2 recoil, 3
 * leaving), applies each phase to the slot and layer, and keeps the base layer crouched. The
 * owning client publishes the phase and a shot counter to its ZDO, and other clients poll them to
 * replay the pose. LateUpdate rotates the chest toward the look direction, and Update and
 * FixedUpdate undo that rotation first. Harmony patches route the bow_fire trigger, the attack
 * event, equipment changes and InAttack through the component.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;

namespace EldeBex {
/// <summary>
/// Execution order 2000 runs these callbacks after default-order scripts.
/// </summary>
[DefaultExecutionOrder(2000)]
internal sealed class CrouchedArcheryPose : MonoBehaviour {
  const string PhaseKey="EldeBex.CrouchBow.Phase", ShotKey="EldeBex.CrouchBow.Shot";
  /// <summary>
  /// Both fields are read by reflection, so every use goes through GetValue.
  /// </summary>
  static readonly FieldInfo AnimatorField=typeof(Character).GetField("m_animator",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public);
  static readonly FieldInfo CrouchField=typeof(Player).GetField("m_crouchToggled",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public);
  Player player; Animator animator; ZNetView view; RuntimeAnimatorController original, blocked; AnimatorOverrideController owned;
  AnimationClip slot, aimClip, shotClip, savedSlot; readonly CrouchBowSequence sequence=new CrouchBowSequence(); readonly ArcheryShotGate shotGate=new ArcheryShotGate();
  Transform chest,leftHand,rightHand; Quaternion beforeAlignment; bool aligned; float heldYaw;
  /// <summary>
  /// lastPublished starts at -1 so the first Publish always writes the phase. lastRemoteShot starts
  /// at -1 so the first counter read differs from it.
  /// </summary>
  int layer=-1,lastApplied,lastPublished=-1,poseState,emptyState,crouchState,lastRemoteShot=-1; float oldLayerWeight,nextRemoteRead; bool warned,reported,localShot,slotModified;
  int remotePhase; bool Local=>player && player==Player.m_localPlayer;
  internal bool Ready=>animator && owned && animator.runtimeAnimatorController==owned;
  internal bool DrawingOverlay=>ArcheryFeatures.OwnCrouch && Local && Ready && sequence.Phase==CrouchBowSequence.Aim;
  /// <summary>
  /// Reports an active overlay for any player whose sequence has left Idle on the owned controller.
  /// </summary>
  internal static bool Keeping(Player p)=>ArcheryFeatures.OwnCrouch && p && p.GetComponent<CrouchedArcheryPose>() is CrouchedArcheryPose a && a.Ready && a.sequence.Phase!=CrouchBowSequence.Idle;
  void Awake(){player=GetComponent<Player>();view=GetComponent<ZNetView>();}
  bool Safe()=>player && !player.IsDead() && !player.IsTeleporting() && !player.IsSwimming() && !player.IsAttached() && !player.InDodge() && !player.IsStaggering() && !player.IsBlocking() && !player.IsFlying() && !player.InBed() && !player.InPlaceMode() && !player.InMinorAction();
  bool Allowed()=>ArcheryPoseRules.Eligible(ArcheryFeatures.OwnCrouch,false,ArcheryFeatures.Bow(player),CrouchField.GetValue(player) is true && true,Safe());
  void FixedUpdate(){UndoAlignment();}
  void Update(){UndoAlignment(); Tick();}
  void LateUpdate(){AlignUpperBody();}
  /// <summary>
  /// Runs a Tick, then forces the synced "crouching" bool on while the local player draws, recoils
  /// or leaves. Otherwise the crouch update could switch the base layer to standing mid-shot.
  /// </summary>
  internal void AfterCrouchUpdate(){Tick(); if(Local && Ready && ArcheryFeatures.OwnCrouch && Allowed() && (player.IsDrawingBow() || sequence.Phase==CrouchBowSequence.Recoil || sequence.Phase==CrouchBowSequence.Leaving)) player.GetZAnim().SetBool("crouching",true);}
  internal void Tick() {
    if(!player) return;
    if(ArcheryFeatures.BetterArcheryLoaded){Release();return;}
    if(!animator) animator=AnimatorField.GetValue(player) as Animator;
    if(!animator) return;
    // Another controller replaced ours. It is remembered as blocked so Prepare will not wrap it
    // again, and ours is dropped without restoring.
    if(owned && animator.runtimeAnimatorController!=owned) { blocked=animator.runtimeAnimatorController; Discard(false); sequence.Reset(); Publish(0,false); }
    // An active recoil is allowed to finish even after the feature is switched off.
    if(!ArcheryFeatures.OwnCrouch && sequence.Phase!=CrouchBowSequence.Recoil) { Release(); return; }
    bool wants,drawing;
    // Recoil keeps the pose wanted without the crouch check. Clearing blocked once the bow is
    // lowered lets the next draw try Prepare again.
    if(Local){wants=Allowed()||(sequence.Phase==CrouchBowSequence.Recoil&&Safe()&&ArcheryFeatures.Bow(player));drawing=Allowed()&&player.IsDrawingBow();if(!player.IsDrawingBow()) blocked=null;}
    else{
      // Polls the ZDO at most every 0.05 s of unscaled time. A changed shot counter while the
      // remote phase is 2 starts a recoil even if the aim was never seen.
      if(Time.unscaledTime>=nextRemoteRead){nextRemoteRead=Time.unscaledTime+.05f;ZDO z=view?view.GetZDO():null;remotePhase=z?.GetInt(PhaseKey,0)??0;int shot=z?.GetInt(ShotKey,0)??0;if(remotePhase==2&&shot!=lastRemoteShot&&Safe()&&Prepare()){sequence.Fired(Time.time);ApplyPhase(2);} lastRemoteShot=shot;}
      wants=remotePhase>0&&Safe();drawing=wants&&remotePhase==1;}
    // Only a draw that wants the pose builds the controller. Without one, the sequence is reset
    // and phase 0 is published.
    if(wants&&drawing&&!Ready&&!Prepare())return;if(!Ready){sequence.Reset();Publish(0,false);return;}
    bool shotDone=false;
    if(sequence.Phase==CrouchBowSequence.Recoil){
      var info=animator.GetCurrentAnimatorStateInfo(layer);
      // Recoil ends when the slot state has played once, or by timeout. A 0.5 s clip gives
      // max(0.3, 1.1) = 1.1 s, and a 0.05 s clip gives the 0.3 s floor.
      shotDone=info.shortNameHash==Animator.StringToHash("staff_charge_loop")&&info.normalizedTime>=1;
      shotDone|=sequence.Elapsed(Time.time)>=Math.Max(.3f,shotClip.length*2+.1f);
    }
    int phase=sequence.Step(wants,drawing,Time.time,shotDone);ApplyPhase(phase);
    if(phase==0){RestoreSlot();Publish(0,false);return;}
    // While aiming, the layer weight follows draw progress: the local attack draw percentage, or
    // the animator's "drawpercent" float for remote players.
    if(phase==1)animator.SetLayerWeight(layer,ArcheryPoseRules.Blend(Local?player.GetAttackDrawPercentage():animator.GetFloat("drawpercent")));
    // Phase 3 is published as 0, so remote clients start leaving without waiting for the local
    // fade.
    KeepBaseCrouch();Publish(phase==3?0:phase,false);
  }
  void ApplyPhase(int phase){
    // Repeated phases are ignored so Play does not restart the slot state every frame.
    if(phase==lastApplied)return;lastApplied=phase;
    // The slot clip is swapped before the state restarts at time 0. Recoil gets full weight at
    // once, while aim starts at 0 and is blended up by Tick.
    if(phase==1 || phase==2){owned[slot.name]=phase==1?aimClip:shotClip;slotModified=true;animator.Play(poseState,layer,0);animator.SetLayerWeight(layer,phase==2?1:0);}
    else if(phase==3)animator.CrossFadeInFixedTime(emptyState,.1f,layer);
  }
  /// <summary>
  /// Only a local "bow_fire" on the player's own ZSyncAnimation, with the pose allowed and a
  /// controller ready, is taken over. A false return leaves the native trigger to run.
  /// </summary>
  internal bool Fire(ZSyncAnimation sync,string trigger){if(!Local||sync!=player.GetZAnim()||!ArcheryFeatures.OwnCrouch)return false;bool allowed=Allowed();if(trigger!="bow_fire"||!allowed||(!Ready&&!Prepare()))return false;
    if(!ArcheryPoseRules.Fire(Local,Ready,allowed,trigger)) return false;
    // localShot and the reset gate let NativeShotEvent admit the recoil clip's attack event. true
    // tells the patch to skip the native trigger.
    localShot=true;shotGate.Reset();sequence.Fired(Time.time);ApplyPhase(2);KeepBaseCrouch();Publish(2,true);return true;}
  bool Prepare(){
    // Returns true without rebuilding if our controller is already bound.
    if(Ready)return true;RuntimeAnimatorController current=animator?animator.runtimeAnimatorController:null;
    if(!current||current==blocked)return false;AnimatorOverrideController next=null;
    // An existing override is unwrapped to its base controller, then its overrides are copied on.
    // This keeps clips replaced by others while avoiding nested overrides.
    try{if(current is AnimatorOverrideController baseOverride){next=new AnimatorOverrideController(baseOverride.runtimeAnimatorController);}else{next=new AnimatorOverrideController(current);}next.name="EldeBex_CrouchBow_"+player.GetInstanceID();
      var overrides=new List<KeyValuePair<AnimationClip,AnimationClip>>();
      if(current is AnimatorOverrideController inherited){inherited.GetOverrides(overrides);next.ApplyOverrides(overrides);}overrides.Clear();next.GetOverrides(overrides);slot=aimClip=shotClip=null;
      // Keys are the controller's own clips and values their replacements; the effective clip is
      // the replacement when set. savedSlot keeps what the slot played so it can be put back.
      foreach(var pair in overrides){var clip=pair.Key;if(!clip)continue;AnimationClip original=pair.Value?pair.Value:clip;if(clip.name=="Charge Staff Loop"){slot=clip;savedSlot=original;}if(clip.name=="Bow Aim Idle 01" || original.name=="Bow Aim Idle 01")aimClip=original;if(clip.name=="Bow Aim Recoil" || original.name=="Bow Aim Recoil")shotClip=original;}
      // The upper-body layer is the first layer above 0 with both "staff_charge_loop" and "None"
      // states. The recoil clip must carry exactly one OnAttackTrigger event.
      layer=-1;for(int i=1;i<animator.layerCount;i++){int aim=State(i,"staff_charge_loop");int empty=State(i,"None");if(aim!=0&&empty!=0){layer=i;poseState=aim;emptyState=empty;break;}}crouchState=State(0,"Crouch");int shotEvents=0;if(shotClip)foreach(var e in shotClip.events)if(e.functionName=="OnAttackTrigger")shotEvents++;
      if(!slot||!aimClip||!shotClip||layer<1||crouchState==0||shotEvents!=1)throw new InvalidOperationException("Native crouch/upper-body states, bow clips or single recoil attack event are unavailable");
      // The base layer's current state and time are captured before the swap and replayed after
      // it. Assigning a controller resets the animator.
      original=current;owned=next;oldLayerWeight=animator.GetLayerWeight(layer);lastApplied=0;var was=animator.GetCurrentAnimatorStateInfo(0);
      animator.runtimeAnimatorController=owned;animator.Play(was.fullPathHash,0,was.normalizedTime);
      if(!reported){reported=true;Plugin.Log.LogInfo("Crouched bow pose bound to native aim/recoil clips with attack event on upper-body layer "+layer+".");}
      return true;
    }catch(Exception e){if(next)UnityEngine.Object.Destroy(next);blocked=current;if(!warned){warned=true;Plugin.Log.LogWarning("Crouched bow pose unavailable; native animation retained: "+e.Message);}return false;}
  }
  /// <summary>
  /// Looks the state up by short name, then by "Layer.name" full path, and returns 0 if neither
  /// exists.
  /// </summary>
  int State(int index,string name){int hash=Animator.StringToHash(name);if(animator.HasState(index,hash))return hash;hash=Animator.StringToHash(animator.GetLayerName(index)+"."+name);return animator.HasState(index,hash)?hash:0;}
  /// <summary>
  /// Only the ZDO owner writes. The shot counter wraps from int.MaxValue to 1 instead of
  /// overflowing. The phase key is written only when it changes.
  /// </summary>
  void Publish(int phase,bool shot=false){if(!Local||!view||!view.IsOwner())return;var z=view.GetZDO();if(z==null)return;if(shot){int n=z.GetInt(ShotKey,0);z.Set(ShotKey,n==int.MaxValue?1:n+1);}if(phase!=lastPublished){lastPublished=phase;z.Set(PhaseKey,phase);}}
  void KeepBaseCrouch(){if(!Ready||sequence.Phase==CrouchBowSequence.Idle||!Safe())return;bool crouching=Local?CrouchField.GetValue(player) is bool a&&a:animator.GetBool("crouching");if(!crouching)return;
    // The base layer is judged by its transition target when one is running. If that state is not
    // tagged "crouch", it fades into the Crouch state over 0.1 s.
    if(Local)player.GetZAnim().SetBool("crouching",true);AnimatorStateInfo info=animator.GetCurrentAnimatorStateInfo(0),next=animator.GetNextAnimatorStateInfo(0);int crouch=Animator.StringToHash("crouch");if((animator.IsInTransition(0)?next.tagHash:info.tagHash)!=crouch) animator.CrossFadeInFixedTime(crouchState,.1f,0);
  }
  /// <summary>
  /// The slot clip and layer weight are restored only after the layer has settled in "None", so the
  /// fade-out is not cut.
  /// </summary>
  void RestoreSlot(){if(!Ready||animator.IsInTransition(layer))return;int emptyHash=Animator.StringToHash("None");if(animator.GetCurrentAnimatorStateInfo(layer).shortNameHash!=emptyHash)return;if(slotModified){slotModified=false;owned[slot.name]=savedSlot;animator.SetLayerWeight(layer,oldLayerWeight);lastApplied=0;localShot=false;}}
  void UndoAlignment(){if(aligned&&chest)chest.localRotation=beforeAlignment;aligned=false;}
  /// <summary>
  /// The layer jumps to "None" only if it is in, or heading to, the aim state and is not heading to
  /// some other state. The slot, weight and published phase are then restored at once.
  /// </summary>
  void StopOverlay(){UndoAlignment();sequence.Reset();if(Ready&&slotModified){int aimHash=Animator.StringToHash("staff_charge_loop");AnimatorStateInfo current=animator.GetCurrentAnimatorStateInfo(layer),next=animator.GetNextAnimatorStateInfo(layer);bool transition=animator.IsInTransition(layer);if(!(transition&&next.shortNameHash!=aimHash&&next.shortNameHash!=Animator.StringToHash("None"))&&(current.shortNameHash==aimHash||transition&&next.shortNameHash==aimHash))animator.Play(emptyState,layer,0);owned[slot.name]=savedSlot;slotModified=false;animator.SetLayerWeight(layer,oldLayerWeight);}lastApplied=0;localShot=false;shotGate.Reset();Publish(0,false);}
  void AlignUpperBody() {
    if(ArcheryFeatures.BetterArcheryLoaded){UndoAlignment();return;}
    if(!Ready||!Safe()||sequence.Phase==CrouchBowSequence.Idle)return;
    if(!chest) {
      var equipment=GetComponentInChildren<VisEquipment>();
      if(!equipment||!equipment.m_leftHand||!equipment.m_rightHand)return;
      leftHand=equipment.m_leftHand;rightHand=equipment.m_rightHand;
      var sidechain=new HashSet<Transform>();
      // The chest is the lowest transform that is an ancestor of both hands and sits below the
      // player root.
      for(Transform t=leftHand.parent;t&&t!=player.transform;t=t.parent)sidechain.Add(t);
      for(Transform t=rightHand.parent;t&&t!=player.transform;t=t.parent)if(sidechain.Contains(t)){chest=t;break;}
      if(!chest)return;
    }
    if(sequence.Phase==CrouchBowSequence.Aim) {
      Vector3 across=Vector3.ProjectOnPlane(leftHand.position-rightHand.position,Vector3.up);
      Vector3 aim=Vector3.ProjectOnPlane(player.GetLookDir(),Vector3.up);
      if(across.sqrMagnitude<.001f||aim.sqrMagnitude<.001f)return;
      // Yaw is measured only while aiming and held through recoil and leaving, so the torso does
      // not swing with the recoil motion.
      heldYaw=ArcheryPoseRules.AlignmentYaw(across.x,across.z,aim.x,aim.z);
    }
    // While leaving, the twist fades over 0.16 s; at 0.08 s elapsed the amount is 0.5.
    float amount=sequence.Phase==CrouchBowSequence.Leaving?Mathf.Clamp01(1-sequence.Elapsed(Time.time)/.16f):1;
    // The pre-twist local rotation is stored so UndoAlignment can restore it before the animator
    // runs again.
    beforeAlignment=chest.localRotation;aligned=true;chest.rotation=Quaternion.AngleAxis(heldYaw*amount,Vector3.up)*chest.rotation;
  }
  /// <summary>
  /// Our controller is destroyed and all bound state cleared. The original controller is reassigned
  /// only when ArcheryPoseRules.Restore allows it for the given flag and current binding.
  /// </summary>
  void Discard(bool restore){UndoAlignment();if(animator&&owned&&ArcheryPoseRules.Restore(restore,animator.runtimeAnimatorController==owned)){if(layer>=1&&layer<animator.layerCount){animator.Play(emptyState,layer,0);animator.SetLayerWeight(layer,oldLayerWeight);}animator.runtimeAnimatorController=original;}if(owned)UnityEngine.Object.Destroy(owned);owned=null;original=null;slot=aimClip=shotClip=savedSlot=null;layer=-1;lastApplied=0;localShot=false;}
  void Release(){sequence.Reset();Discard(true);Publish(0,false);}
  internal void EquipmentChanged(){if(Local&&!ArcheryFeatures.Bow(player))StopOverlay();}
  /// <summary>
  /// Returns true to let the game's attack event run. False suppresses it, except for the one event
  /// shotGate admits.
  /// </summary>
  internal bool NativeShotEvent()=>ArcheryFeatures.BetterArcheryLoaded||!ArcheryPoseRules.OwnShotEvent(Local,Ready,localShot,ArcheryFeatures.Bow(player),sequence.Phase)||shotGate.Take();
  void OnDisable()=>Release(); void OnDestroy()=>Release();
}

/// <summary>
/// A false Prefix return skips the game's OnAttackTrigger. This applies only to the local player.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(CharacterAnimEvent),"OnAttackTrigger")]
internal static class CrouchedBowSingleEvent {static bool Prefix(Character ___m_character)=>___m_character is Player p && p==Player.m_localPlayer && p.GetComponent<CrouchedArcheryPose>() is CrouchedArcheryPose a ? a.NativeShotEvent() : true;}
[HarmonyLib.HarmonyPatch(typeof(Humanoid),"SetupEquipment")]
internal static class CrouchedBowEquipmentChange {private static void Prefix(Humanoid __instance){if(__instance is Player p&&p.GetComponent<CrouchedArcheryPose>() is CrouchedArcheryPose a)a.EquipmentChanged();}}
/// <summary>
/// Returning false consumes the bow_fire trigger once the component has taken the shot.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(ZSyncAnimation),"SetTrigger",new[]{typeof(string)})]
internal static class CrouchedBowFire {
  static bool Prefix(ZSyncAnimation __instance,string __0){
    if(__0!="bow_fire")return true;
    var p=Player.m_localPlayer;
    return !(p && p.GetComponent<CrouchedArcheryPose>() is CrouchedArcheryPose a) || !a.Fire(__instance,__0);
  }
}
/// <summary>
/// Reports the local drawing overlay as not attacking, leaving any other true result unchanged.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Player),"InAttack")]
internal static class CrouchedBowAimState {static void Postfix(Player __instance,ref bool __result){if(!__result)return;if(__instance.GetComponent<CrouchedArcheryPose>() is CrouchedArcheryPose a&&a.DrawingOverlay)__result=false;}}
}
