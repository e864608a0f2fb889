/*
 * Checks that the house's first door, while closed, blocks both a sight line and a character
 * controller, and that after its state change neither is blocked.
 */
using UnityEngine;
using Xunit;

namespace Hauntfall.Tests
{
    // Builds the game's own house in this process and walks and looks through its front door.
    [Collection("In-process engine")]
    public class PhysicsRuleTests
    {
        [Fact]
        public void AClosedDoorBlocksSightAndTheControllerAnOpenOneDoesNot()
        {
            EngineLoop.DestroyAllNow(); UnityPlayer.Placeholders.Register();
            var house = new House(); house.Build();
            HouseDoor door = house.Doors[0];
            // Points 1.5 m either side of the threshold along z, at a height of 1.2 m.
            Vector3 outside = door.Threshold + new Vector3(0, 1.2f, -1.5f), inside = door.Threshold + new Vector3(0, 1.2f, 1.5f);
            Assert.True(Physics.Linecast(outside, inside, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore));
            // Closed, a walker starting 2 m before the threshold stops short of it.
            Assert.True(Walk() < door.Threshold.z);
            door.SetState(true, false, true);
            Assert.False(Physics.Linecast(outside, inside, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore));
            // Open, the 80 steps ask for 4 m of forward travel from 2 m out, so ending more than 1
            // m past the threshold shows it went through.
            Assert.True(Walk() > door.Threshold.z + 1);
            float Walk()
            {
                // Each call builds a fresh walker and destroys it afterwards, so the second walk
                // never meets the first body; the downward part of each step keeps it on the
                // floor.
                var body = new GameObject("walker"); body.transform.position = door.Threshold + new Vector3(0, .1f, -2);
                var motor = body.AddComponent<CharacterController>(); motor.height = 1.8f; motor.center = new Vector3(0, .9f, 0); motor.radius = .28f;
                for (int step = 0; step < 80; step++) motor.Move(new Vector3(0, -.05f, .05f));
                float z = body.transform.position.z; Object.DestroyImmediate(body); return z;
            }
        }
    }
}
