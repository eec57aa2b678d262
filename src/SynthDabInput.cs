using UnityEngine;
using RoR2;
using EntityStates;

namespace SynthSurvivor
{
    public sealed class SynthDabInput : MonoBehaviour
    {
        private CharacterBody body;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private int lastKey;
        private int streak;
        private float lastAt = -10f;

        private void Update()
        {
            SixSeven();
            DabUpdate();
        }

        // 6-7 meme: presses 6 and 7 alternating within 0.7 s each (either the top row or the
        // numpad keys), starting with a 6. Each alternation ticks the counter; after 6 ticks the
        // pose loops until you start moving.
        private void SixSeven()
        {
            if (!body || !body.hasEffectiveAuthority)
            {
                return;
            }
            // If 6 and 7 go down in the same frame, the press counts as a 6.
            int key = Input.GetKeyDown(KeyCode.Alpha6) || Input.GetKeyDown(KeyCode.Keypad6)
                ? 6
                : Input.GetKeyDown(KeyCode.Alpha7) || Input.GetKeyDown(KeyCode.Keypad7)
                    ? 7
                    : 0;
            if (key == 0)
            {
                return;
            }
            // Only for a local user who is not typing in the chat or a menu.
            CharacterMaster m = body.master;
            PlayerCharacterMasterController pc = m ? m.playerCharacterMasterController : null;
            LocalUser lu = pc && pc.networkUser ? pc.networkUser.localUser : null;
            if (lu == null || lu.isUIFocused)
            {
                return;
            }
            // A gap over 0.7 s or a repeated key breaks the chain. A 6 restarts it at 1; a 7
            // leaves it at 0.
            if (Time.time - lastAt > 0.7f || key == lastKey)
            {
                streak = key == 6 ? 1 : 0;
            }
            else
            {
                // For 6,7,6,7,6,7 the streak runs 1 to 6, so the pose starts on the third 7.
                streak++;
            }
            lastKey = key;
            lastAt = Time.time;
            // A lone 7 outside a chain neither refreshes LastPress nor starts anything.
            if (streak <= 0)
            {
                return;
            }
            SynthSixSeven.LastPress = Time.time;
            EntityStateMachine w = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            // Further alternations keep the streak at 6 or above. They only refresh LastPress,
            // keeping a running loop alive without re-entering the state.
            if (streak >= 6 && w && !(w.state is SynthSixSeven))
            {
                w.SetInterruptState(new SynthSixSeven(), InterruptPriority.Any);
            }
        }

        private void DabUpdate()
        {
            // Only the body this client controls reacts, and only on the frame B goes down.
            if (!body || !body.hasEffectiveAuthority || !Input.GetKeyDown(KeyCode.B))
            {
                return;
            }
            // The dab needs A and D held together with B.
            if (!Input.GetKey(KeyCode.A) || !Input.GetKey(KeyCode.D))
            {
                return;
            }
            // Not while typing in the chat (same guard as the 6-7).
            CharacterMaster m = body.master;
            PlayerCharacterMasterController pc = m ? m.playerCharacterMasterController : null;
            LocalUser lu = pc && pc.networkUser ? pc.networkUser.localUser : null;
            if (lu == null || lu.isUIFocused)
            {
                return;
            }
            EntityStateMachine w = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            if (w)
            {
                w.SetInterruptState(new SynthDab(), InterruptPriority.Any);
            }
        }
    }
}
