using UnityEngine;

namespace Dalvitro
{
    /// <summary>
    /// Lifts the body up a low step while he walks. The agent's path runs over the step, but the
    /// body only follows it and would catch on the edge.
    /// </summary>
    internal static class StairAssist
    {
        /// <summary>
        /// How far ahead of the body (m) a step is looked for.
        /// </summary>
        private const float Reach = 0.6f;

        /// <summary>
        /// pivotHeight is the body's pivot above his feet, as in SelfRight; stepHeight is the
        /// highest step he climbs.
        /// </summary>
        internal static void FixedTick(Enemy enemy, float pivotHeight, float stepHeight)
        {
            var er = enemy.Rigidbody;
            var rb = er ? er.rb : null;
            // A kinematic or grabbed body is left alone, as in HoldStill.
            if (!rb || rb.isKinematic || er.grabbed)
                return;
            var heading = enemy.NavMeshAgent.AgentVelocity;
            heading.y = 0f;
            if (heading.sqrMagnitude < 0.01f)
                return;
            heading.Normalize();
            int mask = LayerMask.GetMask("Default");
            // The low cast skims 5 cm above his feet, so the floor he stands on is not hit.
            var feet = rb.position + Vector3.down * (pivotHeight - 0.05f);
            if (!Physics.Raycast(feet, heading, out var edge, Reach, mask, QueryTriggerInteraction.Ignore))
                return;
            // Something ahead at step height too is a wall, not a step.
            if (Physics.Raycast(feet + Vector3.up * stepHeight, heading, Reach, mask, QueryTriggerInteraction.Ignore))
                return;
            // The top of the step is found just past its edge.
            var above = feet + heading * (edge.distance + 0.05f) + Vector3.up * stepHeight;
            if (!Physics.Raycast(above, Vector3.down, out var top, stepHeight, mask, QueryTriggerInteraction.Ignore))
                return;
            // As in SelfRight: upward speed is six times the gap to the pivot height above the
            // step, capped at 4 m/s, and never slows a faster rise.
            float lift = top.point.y + pivotHeight - rb.position.y;
            if (lift <= 0f)
                return;
            var v = rb.linearVelocity;
            rb.linearVelocity = new Vector3(v.x, Mathf.Max(v.y, Mathf.Min(lift * 6f, 4f)), v.z);
        }
    }
}
