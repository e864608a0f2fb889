/*
 * Tracks one possession's timer, cooldown, victim index and origin, and uses CanBegin to decide
 * whether a ghost may start one.
 */
using UnityEngine;

namespace Hauntfall
{
    public sealed class PossessionState
    {
        public const float Duration = 25, RequiredPower = 55, PowerCost = 35, EnergyCost = 30, Recovery = 90;
        public float Left, Cooldown; public int Victim = -1; public Vector3 Origin;
        public bool Active { get { return Victim >= 0 && Left > 0; } }
        public static bool Supports(GhostKind kind) { return kind == GhostKind.Wraith || kind == GhostKind.Revenant; }
        /// <summary>
        /// Needs 55 power and 30 energy, a Wraith or Revenant, no hunt running and no Safe flag, no
        /// active possession, and every cooldown cleared.
        /// </summary>
        public bool CanBegin(GhostState ghost) { return !Active && Cooldown <= 0 && Supports(ghost.Profile.Kind) && !ghost.Safe && ghost.HuntLeft <= 0 && ghost.Power >= RequiredPower && ghost.Energy >= EnergyCost && ghost.AbilityCooldown <= 0; }
    }
}
