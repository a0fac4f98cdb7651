/*
 * Holds a Unity coroutine until each local split-screen character has ground beneath it for three
 * checks in a row, or until a real-time deadline passes. The constructor records each assigned
 * character's position and rotation. Each keepWaiting poll raycasts under the characters,
 * teleports back any that drifted off ground, and counts the grounded streak. At the deadline,
 * ungrounded characters are returned to their recorded pose, and Finish logs and latches
 * completion.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace FastLoad
{
    internal sealed class WaitForGround : CustomYieldInstruction
    {
        private const int StableFrames = 3;

        /// <summary>
        /// Real time is used, so the deadline still passes when Time.timeScale is zero.
        /// </summary>
        private readonly float m_deadline;
        private readonly Stopwatch m_watch = Stopwatch.StartNew();
        /// <summary>
        /// This is the pose that every teleport back restores.
        /// </summary>
        private readonly List<(Character chara, Vector3 pos, Quaternion rot)> m_players =
            new List<(Character, Vector3, Quaternion)>();
        private int m_stable;
        private int m_frames;
        private bool m_done;

        public WaitForGround(float maxSeconds)
        {
            m_deadline = Time.realtimeSinceStartup + maxSeconds;

            List<SplitPlayer> players = SplitScreenManager.Instance?.LocalPlayers;
            // Without a manager the list stays empty, so allGrounded stays true and waiting ends
            // on the third poll.
            if (players == null) return;
            for (int i = 0; i < players.Count; i++)
            {
                Character c = players[i].AssignedCharacter;
                if (c != null) m_players.Add((c, c.transform.position, c.transform.rotation));
            }
        }

        public override bool keepWaiting
        {
            get
            {
                if (m_done) return false;
                m_frames++;

                bool allGrounded = true;
                foreach (var (chara, pos, rot) in m_players)
                {
                    // A destroyed character is skipped and counts as grounded.
                    if (chara == null) continue;
                    if (!GroundUnder(chara, pos)) allGrounded = false;
                    // moved away and not standing on anything; put them back. 0.04 is a squared
                    // distance, so the threshold is 0.2 units.
                    if ((chara.transform.position - pos).sqrMagnitude > 0.04f &&
                        !GroundUnder(chara, chara.transform.position))
                        chara.Internal_SendTeleport(pos, rot);
                }

                // Any ungrounded poll resets the streak: grounded, grounded, then ungrounded gives
                // 0, so three more grounded polls are needed.
                m_stable = allGrounded ? m_stable + 1 : 0;
                if (m_stable >= StableFrames) return Finish("ground detected");
                if (Time.realtimeSinceStartup < m_deadline) return true;

                foreach (var (chara, pos, rot) in m_players)
                {
                    if (chara != null && !GroundUnder(chara, chara.transform.position))
                        chara.Internal_SendTeleport(pos, rot);
                }
                return Finish("vanilla delay reached");
            }
        }

        private bool Finish(string why)
        {
            // Latched so later polls return false at once without logging again.
            m_done = true;
            Plugin.Log.LogInfo($"Players placed: resumed after {m_watch.ElapsedMilliseconds} ms / {m_frames} frames ({why})");
            return false;
        }

        // any collider below the character that is not part of it
        private static bool GroundUnder(Character c, Vector3 feet)
        {
            int layer = c.gameObject.layer;
            int mask = 0;
            // Masks in only the layers that the physics collision matrix lets this character's
            // layer hit.
            for (int i = 0; i < 32; i++)
                if (!Physics.GetIgnoreLayerCollision(layer, i)) mask |= 1 << i;

            // The ray starts 0.5 units above the feet and runs 2.5 down, covering 0.5 above to 2
            // below.
            RaycastHit[] hits = Physics.RaycastAll(feet + Vector3.up * 0.5f, Vector3.down, 2.5f, mask, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in hits)
                if (h.collider != null && !h.collider.transform.IsChildOf(c.transform))
                    return true;
            return false;
        }
    }
}
