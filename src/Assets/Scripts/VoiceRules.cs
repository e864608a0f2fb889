/*
 * Static voice helpers: crouching members, and only they, speak from 0.95 m; a null member speaks
 * from 1.4 m. Gain squares the remaining fraction of range: 6 m on one level gives 0.25, or 0.0875
 * through a wall.
 */
using UnityEngine;

namespace Hauntfall
{
    public static class VoiceRules
    {
        public static float Height(NetMember member) {
            return member != null && member.crouching ? 0.95f : 1.4f;
        }
        public static float Gain(Vector3 from, Vector3 to, bool wall)
        {
            float horizon = Mathf.Abs(from.y - to.y) > 2 ? 7 : 12;
            float distance = Vector3.Distance(from, to);
            if (distance >= horizon) return 0;
            float r = Mathf.Clamp01(1 - distance / horizon);
            return r * r * (wall ? .35f : 1);
        }
    }
}
