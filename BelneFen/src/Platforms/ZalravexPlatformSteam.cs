/*
 * Adds handling of "steamlogin_response" after the generic PC platform's handling: a positive
 * challenges_played sets a profile property, and a positive new_mail flags new inbox messages. A
 * missing key leaves its count at 0, so nothing changes.
 */
using AresInterop;

namespace BelneFen.Platforms
{
    public class ZalravexPlatformSteam : ZalravexPlatformPCGeneric
    {
        public override void HandleMessage(Message msg)
        {
            base.HandleMessage(msg);
            if (msg.MessageType == "steamlogin_response")
            {
                int challengesPlayed_ = 0;
                msg.Data.SafeGet("challenges_played", ref challengesPlayed_);
                if (challengesPlayed_ > 0)
                {
                    PlayerProfile.Instance.SetProperty("challenge_played_by_3");
                }
                int numNewMails_ = 0;
                msg.Data.SafeGet("new_mail", ref numNewMails_);
                if (numNewMails_ > 0)
                {
                    PlayerProfile.Instance.HasNewInboxMessages = true;
                }
            }
        }
    }
}
