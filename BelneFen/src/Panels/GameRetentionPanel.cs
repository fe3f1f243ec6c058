/*
 * Panel that behaves like its base panel, except that entering it also turns on focus sharing.
 */
using AresInterop;
using AresInterop.Flow;
using AresInterop.NativeComponents;
using BelneFen.GameComponents;
using Microsoft.Xna.Framework;

namespace BelneFen.Panels
{
    public class GameRetentionPanel : Panel
    {
        public GameRetentionPanel(string config)
            : base(config)
        {
        }


        public override void Enter()
        {
            base.Enter();
            // Runs after base.Enter, so focus sharing is switched on once the base entry steps
            // have finished.
            SetFocusSharing(true);
        }

        public override void Exit()
        {
            base.Exit();
        }
    }
}
