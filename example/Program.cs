/*
 * Loads the module named in Modules/ShieldsBlockOnBack/SubModule.xml the way the game would, then
 * plays the same blow twice through Mission.Hit and prints the outcome. The DLLName and
 * SubModuleClassType values pick the assembly and class. The submodule's protected load and
 * game-start methods are then called by reflection, in that order. A PrintingBehaviour is
 * registered on the mission, so any blow reported to behaviours is printed alongside the victim's
 * health and the three particle indices.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.MountAndBlade;

namespace Example
{
    // The game's part: starts the module that SubModule.xml names, then plays two hits.
    internal class Program
    {
        private static void Main()
        {
            // Single throws unless the file holds exactly one SubModule element; the relative XML
            // path is resolved against the current directory.
            XElement subModule = XDocument.Load("Modules/ShieldsBlockOnBack/SubModule.xml").Descendants("SubModule").Single();
            // The DLL, unlike the XML, is looked up in the program's own folder, so both only line
            // up when the program runs from that folder.
            Assembly dll = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, subModule.Element("DLLName").Attribute("value").Value));
            // Passing true lets a non-public parameterless constructor be used; an unknown class
            // name makes GetType return null and CreateInstance throw.
            object module = Activator.CreateInstance(dll.GetType(subModule.Element("SubModuleClassType").Attribute("value").Value), true);
            Call(module, "OnSubModuleLoad");
            // A CampaignGameStarter is passed, so any campaign-only set-up in the module runs
            // here.
            Call(module, "OnGameStart", new Game(), new CampaignGameStarter());

            var mission = new Mission();
            mission.MissionBehaviours.Add(new PrintingBehaviour());
            var attacker = new Agent { Health = 100, Team = 1 };
            var victim = new Agent { Health = 100, Team = 2 };
            var blow = new Blow { InflictedDamage = 30, WeaponRecord = new BlowWeaponRecord { ItemName = "sword" } };
            // The same victim takes both hits, so health accumulates: against an unpatched mission
            // it would print 70, then 40.
            foreach (bool onBack in new[] { true, false })
            {
                // A fresh collision is built each pass, and being a struct it goes into Hit by
                // value.
                var collision = new AttackCollisionData { IsColliderAgent = true, InflictedDamage = 30, CollidedWithShieldOnBack = onBack };
                var hprd = mission.Hit(attacker, victim, null, blow, collision, false);
                Console.WriteLine($"{(onBack ? "Back-shield" : "Body")} hit: victim health {victim.Health}, particles {hprd.StartHitParticleIndex} {hprd.ContinueHitParticleIndex} {hprd.EndHitParticleIndex}");
            }
        }

        // The game calls a submodule's protected methods.
        private static void Call(object module, string name, params object[] args)
        {
            // Protected members inherited from MBSubModuleBase are found too, so a method the
            // submodule does not override runs the base's empty one.
            module.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(module, args);
        }
    }

    internal class PrintingBehaviour : MissionBehaviour
    {
        public override void OnRegisterBlow(Agent attacker, Agent victim, GameEntity realHitEntity, Blow b, ref AttackCollisionData collisionData)
        {
            Console.WriteLine($"Behaviour told of a blow of {b.InflictedDamage} damage");
        }
    }
}
