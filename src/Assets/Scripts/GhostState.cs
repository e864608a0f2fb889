/*
 * Holds the four fixed ghost profiles, the match pacing constants, and two per-tick state holders:
 * InvestigationState builds ward work toward a ready threshold, and GhostState tracks the ghost's
 * meters, timers and cooldowns. Callers advance both with Tick and elapsed seconds. The ghost's
 * actions (Spend, Reward, Fulfill, BeginHunt) check the spawn grace and the relevant cooldowns,
 * and return false when they refuse. Clock turns a remaining-seconds value into an mm:ss string.
 */
using System;
using Steamworks;
using UnityEngine;

namespace Hauntfall
{
    [Serializable] public sealed class GhostProfile
    {
        /// <summary>
        /// Evidence is searched linearly by Has, so a duplicated entry changes nothing.
        /// </summary>
        public GhostKind Kind; public Evidence[] Evidence; public string Rite, Compulsion, Trait; public Color Color;
        public static readonly GhostProfile[] All =
        {
            new GhostProfile { Kind = GhostKind.Wraith, Evidence = new[] { Hauntfall.Evidence.EMF, Hauntfall.Evidence.Freezing }, Rite = "Salt circle", Compulsion = "Disrupt the EMF meter", Trait = "Passes through closed doors. False apparition (7). Can possess (5).", Color = new Color(.35f, .85f, 1) },
            new GhostProfile { Kind = GhostKind.Revenant, Evidence = new[] { Hauntfall.Evidence.Freezing, Hauntfall.Evidence.Writing }, Rite = "Consecrated ash", Compulsion = "Mark the writing journal", Trait = "Resting restores extra energy. Heat sight (H), false footsteps (7), possession (5).", Color = new Color(.7f, .5f, 1) },
            new GhostProfile { Kind = GhostKind.Poltergeist, Evidence = new[] { Hauntfall.Evidence.EMF, Hauntfall.Evidence.SpiritVoice }, Rite = "Iron binding", Compulsion = "Answer the spirit box", Trait = "Throwing restores extra energy. Remote object storm (7).", Color = new Color(1, .65f, .32f) },
            new GhostProfile { Kind = GhostKind.Banshee, Evidence = new[] { Hauntfall.Evidence.SpiritVoice, Hauntfall.Evidence.Writing }, Rite = "Silver bell", Compulsion = "Answer the spirit box", Trait = "Marks one quarry (4). Quarry heat sight (H) and private false call (7). Hunts can claim only the quarry.", Color = new Color(1, .35f, .5f) },
        };
        public bool Has(Evidence evidence) { return Array.IndexOf(Evidence, evidence) >= 0; }
    }

    /// <summary>Finite match economy. Clocks use seconds; meters use percentages.</summary>
    public static class MatchPacing
    {
        public const float SafeSeconds = 60, InteractionPowerScale = .55f, MaxPower = 120;
        /// <summary>
        /// 120 / (1080 - 60) ≈ 0.118 Power per second, so passive gain alone fills MaxPower at an
        /// Age of 1080 seconds.
        /// </summary>
        public const float PassiveMaxSeconds = 1080, PassivePowerPerSecond = MaxPower / (PassiveMaxSeconds - SafeSeconds);
        public const float ManifestPower = 18, HuntPower = 90, HuntPowerCost = 30;
        public const float RewardInterval = 12;
        public const float WardWorkRequired = 420;
        public const float RitualDuration = 18;
        public const float HuntDuration = 22, HuntRecovery = 90, CompulsionWindow = 120;

        public static string Clock(float seconds)
        {
            // Negative input shows as 00:00, and partial seconds round up: 61.2 becomes 62, giving
            // "01:02".
            int total = Mathf.CeilToInt(Mathf.Max(0, seconds));
            return (total / 60).ToString("00") + ":" + (total % 60).ToString("00");
        }
    }

    public sealed class InvestigationState
    {
        public float WardWork { get; private set; }
        public bool Ready { get { return WardWork >= MatchPacing.WardWorkRequired; } }
        public float Progress { get { return Mathf.Clamp01(WardWork / MatchPacing.WardWorkRequired); } }

        /// <summary>
        /// Negative credit is ignored, and the total never exceeds WardWorkRequired.
        /// </summary>
        public void Credit(float work) { WardWork = Mathf.Clamp(WardWork + Mathf.Max(0, work), 0, MatchPacing.WardWorkRequired); }
        public void RestoreSnapshot(float work) { WardWork = Mathf.Clamp(work, 0, MatchPacing.WardWorkRequired); }
        public void Tick(float dt, int evidenceCount, bool monitored, bool occupied, bool hunt, bool safe)
        {
            // Qualifying time accrues one unit per second, so 420 seconds of it make Ready true.
            // All five conditions must hold together in the same tick.
            if (evidenceCount >= 2 && monitored && occupied && !hunt && !safe) WardWork = Mathf.Min(MatchPacing.WardWorkRequired, WardWork + Mathf.Max(0, dt));
        }
    }

    public sealed class GhostState
    {
        public const float HuntThreshold = 80;
        /// <summary>
        /// Energy starts at 16. The compulsion clock starts full at 120 seconds.
        /// </summary>
        public GhostProfile Profile; public float Power, Energy = 16, Stamina = 100, Integrity = 100, CompulsionLeft = MatchPacing.CompulsionWindow, Age, HuntLeft, ManifestLeft,
            AbilityCooldown, HuntCooldown, RewardCooldown;
        /// <summary>
        /// Null until the first successful Reward, so that first reward gets neither a penalty nor
        /// a bonus.
        /// </summary>
        InteractionKind? previousInteraction; int repeatedInteractions;
        public bool Safe { get { return Age < MatchPacing.SafeSeconds; } }
        public bool CanManifest { get { return !Safe && Power >= MatchPacing.ManifestPower; } }
        public bool Visible { get { return !Safe && (ManifestLeft > 0 || Stamina <= 0 || HuntLeft > 0); } }
        /// <summary>
        /// Power 0–29 gives level 1, 30 gives level 2, and the 120 cap gives level 5.
        /// </summary>
        public int Level { get { return 1 + Mathf.FloorToInt(Power / 30); } }
        public bool HuntUnlocked { get { return !Safe && Power >= MatchPacing.HuntPower; } }

        public void Tick(float dt, bool atHome, bool moving, bool pressure)
        {
            // Negative deltas count as zero. With Age 55 and dt 10, effective is 5 - 0 = 5; once
            // Age is past 60, effective equals dt.
            dt = Mathf.Max(0, dt);
            // Only time past the spawn grace counts toward the meters.
            float effective = Mathf.Max(0, Age + dt - MatchPacing.SafeSeconds)
                - Mathf.Max(0, Age - MatchPacing.SafeSeconds);
            Age += dt;
            // Timers and cooldowns run down even during the grace period, before the early return
            // below.
            HuntLeft = Mathf.Max(0, HuntLeft - dt); ManifestLeft = Mathf.Max(0, ManifestLeft - dt);
            AbilityCooldown = Mathf.Max(0, AbilityCooldown - dt);
            HuntCooldown = Mathf.Max(0, HuntCooldown - dt);
            RewardCooldown = Mathf.Max(0, RewardCooldown - dt);
            if (effective <= 0) return;
            Power = Mathf.Min(MatchPacing.MaxPower, Power + effective * MatchPacing.PassivePowerPerSecond);
            // Per effective second, Stamina gains 12 at home, loses 1.1 while moving and 0.35
            // while still, and is clamped to 0–100.
            Stamina = Mathf.Clamp(Stamina + effective * (atHome ? 12 : moving ? -1.1f : -.35f), 0, 100);
            // Energy gains 0.09 per second, or 0.16 for a Revenant at home.
            Energy = Mathf.Clamp(Energy + effective * (.09f + (atHome && Profile.Kind == GhostKind.Revenant ? .07f : 0)), 0, 100);
            // Only time past the end of CompulsionLeft is penalised. With 3 left and 5 effective,
            // 2 seconds are free: Integrity drops 0.4, Energy 0.32, and CompulsionLeft goes to -2.
            // After that, every effective second counts until Fulfill resets the clock.
            if (pressure) { float free = Mathf.Max(0, effective - Mathf.Max(0, CompulsionLeft)); CompulsionLeft -= effective; Integrity = Mathf.Max(0, Integrity - free * .2f); Energy = Mathf.Max(0, Energy - free * .16f); }
        }

        public bool Spend(float cost)
        {
            // Shares the 10-second AbilityCooldown with SpendDoorSlam and Fulfill, and also
            // refuses during a hunt.
            if (Safe || Energy < cost || AbilityCooldown > 0 || HuntLeft > 0) return false;
            Energy -= cost; AbilityCooldown = 10; return true;
        }

        public bool SpendDoorSlam()
        {
            // Unlike Spend, this one does not check HuntLeft.
            if (Safe || Energy < 4 || AbilityCooldown > 0) return false;
            Energy -= 4; AbilityCooldown = 10; return true;
        }

        public bool Reward(float energy, float power, InteractionKind kind = InteractionKind.Disturbance)
        {
            if (Safe || RewardCooldown > 0) return false;
            // Repeating the same kind of interaction decays the power gain to a 65% floor; switching kinds gives a 15% bonus.
            bool repetition = previousInteraction == kind;
            // Switching kinds resets the repeat count to zero.
            repeatedInteractions = repetition ? repeatedInteractions + 1 : 0;
            // Multipliers run 1 for the first reward ever, 0.825 for the first repeat, 0.65 from
            // the second repeat on, and 1.15 after a switch.
            float escalation = repetition ? Mathf.Max(.65f, 1 - repeatedInteractions * .175f)
                : previousInteraction.HasValue ? 1.15f : 1;
            Energy = Mathf.Clamp(Energy + energy, 0, 100);
            // Each reward's Power gain is capped at 1.8. For example, power 2 after a switch gives
            // 2 × 1.15 × 0.55 ≈ 1.27.
            Power = Mathf.Min(MatchPacing.MaxPower, Power + Mathf.Min(1.8f, Mathf.Max(0, power) * escalation * MatchPacing.InteractionPowerScale));
            previousInteraction = kind;
            RewardCooldown = MatchPacing.RewardInterval;
            return true;
        }

        /// <summary>
        /// Refills the compulsion clock whenever it returns true.
        /// </summary>
        public bool Fulfill(bool witnessed = false)
        {
            if (Safe || AbilityCooldown > 0 || HuntLeft > 0) return false;
            CompulsionLeft = MatchPacing.CompulsionWindow;
            // A witnessed fulfilment goes through Reward as a Device interaction. If Reward is
            // still cooling down, no energy is added, but Fulfill still succeeds.
            if (witnessed) Reward(7, 2, InteractionKind.Device);
            else if (RewardCooldown <= 0) { Energy = Mathf.Min(100, Energy + 7); RewardCooldown = MatchPacing.RewardInterval; }
            AbilityCooldown = 10; return true;
        }

        /// <summary>An interrupted rite restores 45 Energy, 20 Power and 20 Integrity.</summary>
        public void FailedRite()
        {
            // Does nothing during grace. Each meter is capped at its maximum.
            if (Safe) return;
            Energy = Mathf.Min(100, Energy + 45); Power = Mathf.Min(MatchPacing.MaxPower, Power + 20); Integrity = Mathf.Min(100, Integrity + 20);
        }

        public bool BeginHunt()
        {
            // Needs Power ≥ 90 and Energy ≥ 80.
            if (!HuntUnlocked || Energy < HuntThreshold || HuntLeft > 0 || HuntCooldown > 0) return false;
            // The 112-second cooldown starts with the hunt, leaving 90 seconds after the 22-second
            // hunt ends.
            Energy -= 65; Power = Mathf.Max(0, Power - MatchPacing.HuntPowerCost); HuntLeft = MatchPacing.HuntDuration; HuntCooldown = 112; return true;
        }
    }
}
