/*
 * Holds the state of one tutorial reminder: the type, its message key, a wait time (10 seconds at
 * first), a timer and an enabled flag. A new reminder starts disabled, and ResetWaitTime restarts
 * the timer and enables the reminder only for a positive wait.
 */
using System;

namespace BelneFen.Panels
{
    public class TutorialReminder
    {
        public ReminderType Type;
        public float WaitTime;
        /// <summary>
        /// Starts at 0 and is set back to 0 by ResetWaitTime; nothing here advances it.
        /// </summary>
        public float CurrentTimer;
        public string ReminderMessage;
        public bool Enabled;

        public TutorialReminder(ReminderType type)
        {
            Type = type;
            WaitTime = 10.0f;
            CurrentTimer = 0.0f;
            Enabled = false;

            switch(type)
            {
                // Each known type maps to a fixed message key; for example, TR_ROTATE_CARD uses
                // "rotate_text".
                case ReminderType.TR_HARVEST:
                    ReminderMessage = "harvest_reminder";
                    break;
                case ReminderType.TR_GET_CARD:
                    ReminderMessage = "build_reminder";
                    break;
                case ReminderType.TR_PLACE_CARD:
                    ReminderMessage = "place_reminder";
                    break;
                case ReminderType.TR_ROTATE_CARD:
                    ReminderMessage = "rotate_text";
                    break;
                case ReminderType.TR_BREAK_ROCKS:
                    ReminderMessage = "break_reminder";
                    break;
                case ReminderType.TR_PICKUP_TREASURE:
                    ReminderMessage = "pickup_treasure_reminder";
                    break;
                default:
                    // Types not listed above get this placeholder key.
                    ReminderMessage = "unknown_reminder_type";
                    break;
            }
        }

        public void ResetWaitTime(float newWaitTime)
        {
            WaitTime = newWaitTime;
            CurrentTimer = 0.0f;

            // A wait of zero or less disables the reminder, so ResetWaitTime(0) turns it off.
            if(newWaitTime > 0.0f)
            {
                Enabled = true;
            }
            else
            {
                Enabled = false;
            }
        }
    }
}
