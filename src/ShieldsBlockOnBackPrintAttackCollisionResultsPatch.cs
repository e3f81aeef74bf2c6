/*
 * Harmony prefix replacing Mission.PrintAttackCollisionResults: it adds a combat log entry through
 * the private AddCombatLogSafe, invoked by reflection, only when the hit qualifies and the victim
 * is still active, and it always skips the original.
 */
using HarmonyLib;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace ShieldsBlockOnBack
{
    [HarmonyPatch(typeof(Mission), "PrintAttackCollisionResults")]
    internal class ShieldsBlockOnBackPrintAttackCollisionResultsPatch
    {
        private static bool Prefix(Mission __instance, Agent attackerAgent, Agent victimAgent, GameEntity hitEntity, AttackCollisionData attackCollisionData, CombatLogData combatLog, bool cancelDamage)
        {
            if (CalculateShouldProceed(attackCollisionData, cancelDamage) && victimAgent.State == AgentState.Active)
            {
                object[] parameters = { attackerAgent, victimAgent, hitEntity, combatLog };
                AccessTools.Method(typeof(Mission), "AddCombatLogSafe").Invoke(__instance, parameters);
            }
            return false; // Skip original method
        }

        /// <summary>
        /// True only for an agent hit that was not cancelled, dealt positive damage on a known
        /// bone, and was neither blocked by a shield nor landed on a shield carried on the back.
        /// </summary>
        private static bool CalculateShouldProceed(AttackCollisionData attackCollisionData, bool cancelDamage)
        {
            if (!cancelDamage && attackCollisionData.IsColliderAgent && 
                !(attackCollisionData.InflictedDamage <= 0 
                        || attackCollisionData.CollisionBoneIndex == -1) && 
                        !(attackCollisionData.AttackBlockedWithShield 
                        || attackCollisionData.CollidedWithShieldOnBack)){
                    return true;
                }
                return false;
        }
    }
}
