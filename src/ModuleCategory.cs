/*
 * Ten category values, numbered zero to nine in declaration order.
 */
namespace Coastal;
internal enum ModuleCategory
{
  HUD,
  Visual,
  CombatUtility,
  Movement,
  World,
  Player,
  Performance,
  Client,
  Recording,
  Misc
}
