/*
 * Declares small enums and a plain struct of spring position, velocity, lift and drive values.
 */
namespace EldeBex;

internal enum LegendAction { Kill, Defence, Tree, Ore }
internal enum QuestEventKind { Kill, Block, Parry, ProjectileBlock, HeavyBlock }

internal struct SpearSpringState {
  internal float X, Z, VX, VZ, Lift, VLift, DriveX, DriveZ;
}
