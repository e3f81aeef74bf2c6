/*
 * Harmony prefix replacing Mission.RegisterBlow so that a hit on a shield carried on the back
 * applies no blow, the same as a shield block. Other hits go to the victim agent or, for a
 * non-agent collision, to the private OnEntityHit through reflection, with self-inflicted damage
 * reflected onto the attacker or its mount. Mission behaviours are then notified in every case,
 * and the original is skipped.
 */
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.MountAndBlade;
using HarmonyLib;

namespace ShieldsBlockOnBack
{
    [HarmonyPatch(typeof(Mission), "RegisterBlow")]
    internal class ShieldsBlockOnBackRegisterBlowPatch
    {
        private static bool Prefix(Mission __instance, Agent attacker, Agent victim, GameEntity realHitEntity, Blow b, ref AttackCollisionData collisionData)
        {
            // The body part is set before branching so that the blow passed on below carries the
            // collision's body part.
            b.VictimBodyPart = collisionData.VictimHitBodyPart;
            if (!collisionData.AttackBlockedWithShield && !collisionData.CollidedWithShieldOnBack)
            {
                Blow reflectedBlow = attacker.CreateBlowFromBlowAsReflection(b);
                if (collisionData.IsColliderAgent)
                {
                    // A friendly agent hit with self-inflicted damage sends the reflected blow
                    // back: to the attacker's mount when the victim is a mount and the attacker
                    // rides one, otherwise to the attacker.
                    if (b.SelfInflictedDamage > 0 && attacker != null && attacker.IsFriendOf(victim))
                    {
                        if (victim.IsMount && attacker.MountAgent != null)
                        {
                            attacker.MountAgent.RegisterBlow(reflectedBlow);
                        }
                        else
                        {
                            attacker.RegisterBlow(reflectedBlow);
                        }
                    }
                    victim.RegisterBlow(b);
                }
                else if (collisionData.EntityExists)
                {
                    object[] parameters = new object[]
                        {
                            realHitEntity,
                            attacker,
                            b.InflictedDamage,
                            (DamageTypes)collisionData.DamageType,
                            b.Position,
                            b.SwingDirection,
                            collisionData.AffectorWeaponKind,
                            collisionData.CurrentUsageIndex
                        };
                    AccessTools.Method(typeof(Mission), "OnEntityHit").Invoke(__instance, parameters);
                    // Entity hits reflect self-inflicted damage without the friend check.
                    if (b.SelfInflictedDamage > 0)
                    {
                        attacker.RegisterBlow(reflectedBlow);
                    }
                }
            }
            HandleMissionBehaviours(__instance, attacker, victim, realHitEntity, b, ref collisionData);
            return false; // Skip the original method
        }

        private static void HandleMissionBehaviours(Mission mission, Agent attacker, Agent victim, GameEntity realHitEntity, Blow b, ref AttackCollisionData collisionData)
        {
            // Each behaviour gets the same collisionData by ref, so any change one behaviour makes
            // is seen by the next.
            foreach (MissionBehaviour missionBehaviour in mission.MissionBehaviours)
            {
                missionBehaviour.OnRegisterBlow(attacker, victim, realHitEntity, b, ref collisionData);
            }
        }
    }
}
