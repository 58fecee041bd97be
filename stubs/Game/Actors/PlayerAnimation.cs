// Stand-in for the game's player animation controller: a base layer (idle, crouch, bow aim and recoil) and an
// upper-body layer (empty "None" and the staff charge loop), with the clips and the recoil's attack event.
using UnityEngine;

public static partial class StandInActors
{
    public static RuntimeAnimatorController PlayerController()
    {
        var controller = new RuntimeAnimatorController { name = "PlayerController" };
        var recoil = new AnimationClip("Bow Aim Recoil", 0.5f);
        recoil.AddEvent(new AnimationEvent { functionName = "OnAttackTrigger", time = 0.1f });
        int body = controller.AddLayer("Base Layer");
        controller.AddState(body, "Idle", new AnimationClip("Idle", 1f, true));
        controller.AddState(body, "Crouch", new AnimationClip("Crouch Idle", 1f, true), "crouch");
        controller.AddState(body, "bow_aim", new AnimationClip("Bow Aim Idle 01", 1f, true));
        controller.AddState(body, "bow_fire", recoil);
        int upper = controller.AddLayer("UpperBody", 0f);
        controller.AddState(upper, "None", null);
        controller.AddState(upper, "staff_charge_loop", new AnimationClip("Charge Staff Loop", 1f, true));
        return controller;
    }
}
