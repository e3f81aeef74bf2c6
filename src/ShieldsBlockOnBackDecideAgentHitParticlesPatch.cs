/*
 * Harmony prefix replacing Mission.DecideAgentHitParticles: it writes particle runtime ids, looked
 * up by name, into the ref result struct and always returns false so the original never runs.
 */
using HarmonyLib;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.MountAndBlade;

namespace ShieldsBlockOnBack
{
    [HarmonyPatch(typeof(Mission), "DecideAgentHitParticles")]
    internal class ShieldsBlockOnBackDecideAgentHitParticlesPatch
    {
        private static bool Prefix(Mission __instance, Blow blow, Agent victim, ref AttackCollisionData collisionData, ref HitParticleResultData hprd)
        {
            // When there is no victim, or the blow deals no damage to a victim that is still
            // alive, this method leaves the struct as it is.
            if (victim == null || (blow.InflictedDamage <= 0 && victim.Health > 0.0))
            {
                return false; // Skip the original method
            }

            if (!blow.WeaponRecord.IsValid() || 
                blow.WeaponRecord.WeaponFlags.HasFlag(WeaponFlags.NoBlood) || 
                collisionData.IsAlternativeAttack ||
                collisionData.CollidedWithShieldOnBack)
            {
                // Hits on a shield carried on the back, alternative attacks, invalid weapons and
                // NoBlood weapons all get the same sweat particle id for all three phases.
                hprd.StartHitParticleIndex = 
                hprd.ContinueHitParticleIndex =
                hprd.EndHitParticleIndex = ParticleSystemManager.GetRuntimeIdByName("psys_game_sweat_sword_enter");
            }
            else
            {
                hprd.StartHitParticleIndex = ParticleSystemManager.GetRuntimeIdByName("psys_game_blood_sword_enter");
                hprd.ContinueHitParticleIndex = ParticleSystemManager.GetRuntimeIdByName("psys_game_blood_sword_inside");
                hprd.EndHitParticleIndex = ParticleSystemManager.GetRuntimeIdByName("psys_game_blood_sword_exit");
            }

            return false; // Skip the original method after customizing particle indices
        }
    }
}
