/*
 * Holds one player's state as public fields with starting defaults: three holy water, flashlight
 * on, alive, sprint stamina 100 and Hiding at -1.
 */
using UnityEngine;

namespace Hauntfall
{
    public sealed class Investigator
    {
        public int HolyWater = 3, Hiding = -1, PeerId; public bool Crouching, Cooperating, Breath, Sprinting, Exhausted, Flashlight = true, Alive = true;
        public float Yaw, ViewPitch; public string Name; public Vector3 Position; public GameObject Body;
        public float Fear, Interference, EchoCooldown, WaterCooldown, EscapeGrace, NoiseCooldown, HideCooldown, SprintStamina = 100;
    }
}
