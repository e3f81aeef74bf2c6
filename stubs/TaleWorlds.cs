// Stand-in for the game's TaleWorlds assemblies, which are not rebuilt: the members that src/
// calls, and Mission.Hit, the engine's part of a hit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;

namespace TaleWorlds.DotNet
{
    public class EngineStructAttribute : Attribute
    {
        public EngineStructAttribute(string engineStructName)
        {
        }
    }
}

namespace TaleWorlds.Library
{
    public struct Vec3
    {
    }

    public static class BasePath
    {
        // The game's root folder: here the current directory.
        public static string Name => Directory.GetCurrentDirectory() + "/";
    }
}

namespace TaleWorlds.Core
{
    public enum BoneBodyPartType { None = -1, Head }

    [Flags]
    public enum WeaponFlags { None = 0, NoBlood = 1 }

    public enum DamageTypes { Cut }

    public enum AgentState { Active, Killed }

    public struct BlowWeaponRecord
    {
        public string ItemName;
        public WeaponFlags WeaponFlags;

        // Valid when it names the weapon.
        public bool IsValid()
        {
            return ItemName != null;
        }
    }

    public struct Blow
    {
        public BoneBodyPartType VictimBodyPart;
        public int InflictedDamage;
        public int SelfInflictedDamage;
        public Vec3 Position;
        public Vec3 SwingDirection;
        public BlowWeaponRecord WeaponRecord;
    }

    public class Game
    {
    }

    public interface IGameStarter
    {
    }
}

namespace TaleWorlds.Engine
{
    public class GameEntity
    {
    }

    public static class ParticleSystemManager
    {
        private static readonly List<string> Names = new List<string>();

        // One id a name.
        public static int GetRuntimeIdByName(string name)
        {
            if (!Names.Contains(name))
            {
                Names.Add(name);
            }
            return Names.IndexOf(name);
        }
    }
}

namespace TaleWorlds.MountAndBlade
{
    public struct AttackCollisionData
    {
        public BoneBodyPartType VictimHitBodyPart;
        public bool AttackBlockedWithShield;
        public bool CollidedWithShieldOnBack;
        public bool IsColliderAgent;
        public bool EntityExists;
        public bool IsAlternativeAttack;
        public int DamageType;
        public int AffectorWeaponKind;
        public int CurrentUsageIndex;
        public int CollisionBoneIndex;
        public int InflictedDamage;
    }

    public struct CombatLogData
    {
    }

    // The engine struct that src/HitParticleResultData.cs binds to.
    public struct HitParticleResultData
    {
        public int StartHitParticleIndex;
        public int ContinueHitParticleIndex;
        public int EndHitParticleIndex;
    }

    public class Agent
    {
        public float Health;
        public AgentState State;
        public bool IsMount;
        public Agent MountAgent;
        public int Team;

        public bool IsFriendOf(Agent agent)
        {
            return agent.Team == Team;
        }

        public void RegisterBlow(Blow blow)
        {
            // Health only drops and may go below zero, and State never turns Killed. In the game,
            // a blow that takes an agent's health to zero kills it.
            Health -= blow.InflictedDamage;
        }

        // The blow turned back on its attacker.
        public Blow CreateBlowFromBlowAsReflection(Blow blow)
        {
            blow.InflictedDamage = blow.SelfInflictedDamage;
            blow.SelfInflictedDamage = 0;
            return blow;
        }
    }

    public class MissionBehaviour
    {
        public virtual void OnRegisterBlow(Agent attacker, Agent victim, GameEntity realHitEntity, Blow b, ref AttackCollisionData collisionData)
        {
        }
    }

    public abstract class MBSubModuleBase
    {
        protected virtual void OnSubModuleLoad()
        {
        }

        protected virtual void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
        }
    }

    // Unpatched, every blow lands, bleeds and is logged.
    public class Mission
    {
        public List<MissionBehaviour> MissionBehaviours = new List<MissionBehaviour>();

        // The engine's part of a hit; the particle indices start unset.
        public HitParticleResultData Hit(Agent attacker, Agent victim, GameEntity entity, Blow blow, AttackCollisionData collisionData, bool cancelDamage)
        {
            var hprd = new HitParticleResultData { StartHitParticleIndex = -1, ContinueHitParticleIndex = -1, EndHitParticleIndex = -1 };
            RegisterBlow(attacker, victim, entity, blow, ref collisionData);
            DecideAgentHitParticles(blow, victim, ref collisionData, ref hprd);
            PrintAttackCollisionResults(attacker, victim, entity, collisionData, new CombatLogData(), cancelDamage);
            return hprd;
        }

        private void RegisterBlow(Agent attacker, Agent victim, GameEntity realHitEntity, Blow b, ref AttackCollisionData collisionData)
        {
            // Behaviours are not told of the blow here. The game's Mission.RegisterBlow calls
            // OnRegisterBlow on each mission behaviour.
            victim.RegisterBlow(b);
        }

        private void DecideAgentHitParticles(Blow blow, Agent victim, ref AttackCollisionData collisionData, ref HitParticleResultData hprd)
        {
            hprd.StartHitParticleIndex = ParticleSystemManager.GetRuntimeIdByName("psys_game_blood_sword_enter");
            hprd.ContinueHitParticleIndex = ParticleSystemManager.GetRuntimeIdByName("psys_game_blood_sword_inside");
            hprd.EndHitParticleIndex = ParticleSystemManager.GetRuntimeIdByName("psys_game_blood_sword_exit");
        }

        private void PrintAttackCollisionResults(Agent attackerAgent, Agent victimAgent, GameEntity hitEntity, AttackCollisionData attackCollisionData, CombatLogData combatLog, bool cancelDamage)
        {
            AddCombatLogSafe(attackerAgent, victimAgent, hitEntity, combatLog);
        }

        private void OnEntityHit(GameEntity entity, Agent attacker, int damage, DamageTypes damageType, Vec3 position, Vec3 swingDirection, int affectorWeaponKind, int usageIndex)
        {
            Console.WriteLine($"OnEntityHit: {damage} {damageType} damage");
        }

        private void AddCombatLogSafe(Agent attacker, Agent victim, GameEntity hitEntity, CombatLogData combatLog)
        {
            Console.WriteLine($"AddCombatLogSafe: team {attacker.Team} hit team {victim.Team}");
        }
    }
}

namespace TaleWorlds.CampaignSystem
{
    public class CampaignGameStarter : IGameStarter
    {
        public Dictionary<string, string> Texts = new Dictionary<string, string>();

        // A missing file throws as the read does.
        public void LoadGameTexts(string xmlPath)
        {
            var strings = XDocument.Load(xmlPath).Descendants("string").ToList();
            foreach (var text in strings)
            {
                Texts[(string)text.Attribute("id")] = (string)text.Attribute("text");
            }
            Console.WriteLine($"Loaded {strings.Count} game texts from {xmlPath}");
        }
    }
}
