/*
 * Checks with xUnit what the ShieldsBlockOnBack submodule changes in a mission hit once its load
 * method has run: Harmony prefixes on three Mission methods, game texts loaded only in a campaign,
 * who takes damage, which particles are chosen and when the combat log is written. A static
 * constructor loads the submodule once for the class. xUnit makes a new instance per test, so each
 * test starts from fresh agents, blow and collision fields. Hit and Call run code with Console
 * redirected and return the captured text, which tests search for lines printed by the stub
 * mission and starter.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace ShieldsBlockOnBack.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Resolved by assembly-qualified name; if that assembly cannot be found, GetType gives
        /// null and every test fails with a TypeInitializationException.
        /// </summary>
        private static readonly object SubModule = Activator.CreateInstance(Type.GetType("ShieldsBlockOnBack.ShieldsBlockOnBackSubModule, ShieldsBlockOnBack"), true);
        private readonly Mission mission = new Mission();
        private readonly Agent attacker = new Agent { Health = 100, Team = 1 };
        private readonly Agent victim = new Agent { Health = 100, Team = 2 };
        /// <summary>
        /// By default this is an unblocked body hit on bone 0, and with the 10-damage sword below
        /// the victim drops from 100 to 90.
        /// </summary>
        private AttackCollisionData body = new AttackCollisionData { IsColliderAgent = true, InflictedDamage = 10 };
        private Blow sword = new Blow { InflictedDamage = 10, WeaponRecord = new BlowWeaponRecord { ItemName = "sword" } };

        // The game loads the module once; a second PatchAll would patch twice.
        static JobTests()
        {
            // Static field initialisers run before this body, so SubModule already exists here.
            Call("OnSubModuleLoad");
        }

        [Fact]
        public void LoadPatchesTheThreeMissionMethods()
        {
            foreach (string name in new[] { "RegisterBlow", "DecideAgentHitParticles", "PrintAttackCollisionResults" })
            {
                // Harmony.GetPatchInfo gives null for a method with no patches, so a missing patch
                // surfaces as a NullReferenceException rather than an assertion message.
                Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Mission), name)).Prefixes, p => p.owner == "com.example.shieldsblockonback.shieldsblockonbackpatch");
            }
        }

        [Fact]
        public void GameStartLoadsTheTextsInACampaignOnly()
        {
            // Expects the stub starter's message with a count of 0, so global_strings.xml must
            // exist under the current directory and hold no string elements.
            Assert.Contains("Loaded 0 game texts from " + BasePath.Name + "Modules/ShieldsBlockOnBack/ModuleData/global_strings.xml", Call("OnGameStart", new Game(), new CampaignGameStarter()));
            // A starter that is not a CampaignGameStarter must make game start write nothing at
            // all.
            Assert.Empty(Call("OnGameStart", new Game(), new OtherStarter()));
        }

        [Fact]
        public void ShieldHitsHarmNobodyButBehavioursSeeEveryBlow()
        {
            var behaviour = new Recorder();
            mission.MissionBehaviours.Add(behaviour);
            body.CollidedWithShieldOnBack = true;
            Hit();
            body.CollidedWithShieldOnBack = false;
            body.AttackBlockedWithShield = true;
            Hit();
            // A shield-on-back hit and a shield-blocked hit both leave the victim at 100.
            Assert.Equal(100, victim.Health);
            body.AttackBlockedWithShield = false;
            Hit();
            Assert.Equal(90, victim.Health);
            // The behaviour counted all three hits, the two harmless ones included.
            Assert.Equal(3, behaviour.Blows);
        }

        [Fact]
        public void FriendlySelfInflictedDamageGoesBackToTheAttackerOrItsMount()
        {
            sword.SelfInflictedDamage = 5;
            Hit();
            // Self-inflicted damage is ignored while the two agents are on different teams.
            Assert.Equal(100, attacker.Health);
            victim.Team = attacker.Team;
            Hit();
            // On the same team the 5 points come back, 100 to 95.
            Assert.Equal(95, attacker.Health);
            victim.IsMount = true;
            attacker.MountAgent = new Agent { Health = 100 };
            Hit();
            Assert.Equal(95, attacker.Health);
            // When the victim is a mount, the reflected 5 go to the MountAgent instead, leaving
            // the rider at 95.
            Assert.Equal(95, attacker.MountAgent.Health);
        }

        [Fact]
        public void EntityHitReachesOnEntityHitAndReflectsSelfInflictedDamage()
        {
            body.IsColliderAgent = false;
            body.EntityExists = true;
            sword.SelfInflictedDamage = 5;
            // With no agent collider but an entity present, the hit is routed to OnEntityHit;
            // DamageType 0 prints as Cut, the first DamageTypes member.
            Assert.Contains("OnEntityHit: 10 Cut damage", Hit().Log);
            Assert.Equal(100, victim.Health);
            // The victim is untouched while the self-inflicted 5 still come back.
            Assert.Equal(95, attacker.Health);
        }

        [Fact]
        public void BodyHitGivesBloodAndZeroDamageOnALivingVictimKeepsTheIndices()
        {
            // Ids are looked up by name because the stub numbers names in order of first request;
            // a name keeps its id once given.
            Assert.Equal(new[] { "enter", "inside", "exit" }.Select(part => ParticleSystemManager.GetRuntimeIdByName("psys_game_blood_sword_" + part)), Hit().Particles);
            sword.InflictedDamage = 0;
            // Zero damage on a living victim leaves the -1 values Mission.Hit starts with.
            Assert.Equal(new[] { -1, -1, -1 }, Hit().Particles);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void BloodlessHitsGiveSweatInAllThreeSlots(int cause)
        {
            // Each case sets exactly one bloodless cause; case 3 clears ItemName, so
            // BlowWeaponRecord.IsValid returns false.
            body.CollidedWithShieldOnBack = cause == 0;
            body.IsAlternativeAttack = cause == 1;
            // sword is a field, not a property, so this nested struct assignment changes it in
            // place.
            sword.WeaponRecord.WeaponFlags = cause == 2 ? WeaponFlags.NoBlood : WeaponFlags.None;
            sword.WeaponRecord.ItemName = cause == 3 ? null : "sword";
            int sweat = ParticleSystemManager.GetRuntimeIdByName("psys_game_sweat_sword_enter");
            Assert.Equal(new[] { sweat, sweat, sweat }, Hit().Particles);
        }

        [Fact]
        public void CombatLogHasOnlyUnblockedBodyHitsOnActiveVictims()
        {
            Assert.Contains("AddCombatLogSafe", Hit().Log);
            // Each later step undoes its change before the next, so every assertion checks a
            // single cause: cancelled damage, bone index -1, shield on back or a killed victim.
            Assert.DoesNotContain("AddCombatLogSafe", Hit(cancelDamage: true).Log);
            body.CollisionBoneIndex = -1;
            Assert.DoesNotContain("AddCombatLogSafe", Hit().Log);
            body.CollisionBoneIndex = 0;
            body.CollidedWithShieldOnBack = true;
            Assert.DoesNotContain("AddCombatLogSafe", Hit().Log);
            body.CollidedWithShieldOnBack = false;
            victim.State = AgentState.Killed;
            Assert.DoesNotContain("AddCombatLogSafe", Hit().Log);
        }

        // Calls a protected method of the submodule as the game does; returns what it wrote.
        private static string Call(string name, params object[] args)
        {
            // An exception thrown by the invoked method arrives wrapped in a
            // TargetInvocationException.
            return Output(() => SubModule.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(SubModule, args));
        }

        // Plays a hit with the test's blow and collision data; returns its particles and output.
        private (int[] Particles, string Log) Hit(bool cancelDamage = false)
        {
            HitParticleResultData p = default;
            // The lambda writes the captured local p, which is read once Output returns.
            string log = Output(() => p = mission.Hit(attacker, victim, null, sword, body, cancelDamage));
            // Indices are returned in start, continue, end order, which the particle assertions
            // rely on.
            return (new[] { p.StartHitParticleIndex, p.ContinueHitParticleIndex, p.EndHitParticleIndex }, log);
        }

        private static string Output(Action action)
        {
            // Console.Out is process-wide, so anything written while action runs lands in this
            // capture.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            action();
            Console.SetOut(console);
            return output.ToString();
        }

        private class OtherStarter : IGameStarter
        {
        }

        private class Recorder : MissionBehaviour
        {
            /// <summary>
            /// Counts every blow the mission reports to behaviours.
            /// </summary>
            public int Blows;

            public override void OnRegisterBlow(Agent attacker, Agent victim, GameEntity realHitEntity, Blow b, ref AttackCollisionData collisionData)
            {
                Blows++;
            }
        }
    }
}
