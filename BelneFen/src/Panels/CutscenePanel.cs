/*
 * Shows a cutscene panel that ends on its own after a countdown or early when the player skips.
 * Enter reads the wait time and skip setting, starts the intro sequence and music, and Update
 * counts down. Each ending goes through EndCutscene, which runs only once. It marks the intro as
 * watched and then moves on by screen: in game it unpauses and returns to the base screen, on
 * level select it loads that screen, and otherwise it applies any next world and level before
 * advancing.
 */
using System.Linq;
using AresInterop;
using AresInterop.Flow;

namespace BelneFen.Panels
{
    class CutscenePanel : Panel
    {
        /// <summary>
        /// One-way guard that lets EndCutscene act once, whether triggered by a skip or by the
        /// timeout.
        /// </summary>
        private bool _bAlreadySkipped;
        private int _music;
        /// <summary>
        /// Seconds until the cutscene ends on its own; wait_time in the panel data replaces the
        /// default of 20.
        /// </summary>
        private float _fTimeRemaining = 20.0f;
        private bool _bAllowSkip = true;

        public CutscenePanel(string asConfig)
            : base(asConfig)
        {
        }

        public override void Enter()
        {
            base.Enter();

            // Read on each Enter, so the panel data decides the countdown and whether skipping is
            // allowed.
            _PanelData.SafeGet("wait_time", ref _fTimeRemaining);
            _PanelData.SafeGet("allow_skip", ref _bAllowSkip);

            // Resetting first makes a re-entered panel play its sequences from the start.
            ResetAllAnimSequences();

            if (HasAnimSequence("play_intro"))
            {
                StartAnimSequence("play_intro");
            }

            if (_PanelData.Contains("music"))
            {
                // The sound handle is kept so a skip can stop this music.
                _music = AresInterop.Interop.PlaySoundCue((string)_PanelData["music"]);
            }
            

        }

        public override void StartExit()
        {
            base.StartExit();
        }

        public override void Update(float t, float dt)
        {
            base.Update(t, dt);

            // Auto-go after the countdown has expired
            _fTimeRemaining -= dt;
            // A timeout ends the cutscene with the music left playing. The countdown keeps running
            // afterwards, but the guard stops a second ending.
            if (_fTimeRemaining < 0.0f && !_bAlreadySkipped)
            {
                EndCutscene(false);
            }
        }

        /// <summary>
        /// stopMusic is true for a player skip and false for the timeout.
        /// </summary>
        private void EndCutscene(bool stopMusic)
        {
            _bAlreadySkipped = true;

            // consider the animations we played watched.
            PlayerProfile.Instance.SetEventDone(PlayerEvents.HAS_PLAYED_INTRO_ANIM);

            if (stopMusic)
            {
                AresInterop.Interop.StopSound(_music);
            }

            // Different behavior for different States:
            // Game: unpause and return to base
            // Loading: Go continue on to the thing we care about

            if (AresInterop.Flow.FlowManager.CurScreen.Split('+')[0] == "game")
            {
                // Checks only the part of the screen name before the first plus sign, so a name
                // such as game+pause still counts as the game.
                Game.Instance.UnpauseGame(Game.PauseFlags.CutsceneUp);
                FlowManager.ReturnToBaseScreen();
            }
            else if (FlowManager.CurScreen.EndsWith("level_select"))
            {
                // Any screen name ending in level_select goes to the loading_levelselect screen.
                FlowManager.GotoScreen("loading_levelselect");
            }
            else
            {
                string setLevel = null;
                string setWorld = null;
                // Either setting is applied only when the panel data has the key, leaving the
                // current world or level otherwise.
                if (_PanelData.SafeGet("next_world", ref setWorld))
                    GameState.Instance.CurrentWorld = setWorld;
                if (_PanelData.SafeGet("next_level", ref setLevel))
                    GameState.Instance.CurrentLevel = setLevel;
                GotoNextScreen();

                // Stops all sounds after moving to the next screen, so this path also ends the
                // music even when stopMusic is false.
                Interop.StopAllSounds(-1);
            }
        }

        /// <summary>
        /// The platform flag is tested by bit mask, so mouse-click skipping works only when the
        /// Windows bit is set. The base handler runs either way.
        /// </summary>
        public override bool OnLeftMouseClick(int x, int y)
        {
            // Skip
            if ((AresPlatform.GetCurrentPlatform() & AresPlatform.PlatformEnum.kWindows) == AresPlatform.PlatformEnum.kWindows && 
                _bAllowSkip && !_bAlreadySkipped)
            {
                EndCutscene(true);
            }

            return base.OnLeftMouseClick(x, y);
        }

        /// <summary>
        /// Any controller button skips, when allowed, on every platform.
        /// </summary>
        public override bool HandleButtonPress(int controllerNumber, int playerNumber, int buttonNumber)
        {
            // Skip
            if (_bAllowSkip && !_bAlreadySkipped)
            {
                EndCutscene(true);
            }

            return base.HandleButtonPress(controllerNumber, playerNumber, buttonNumber);
        }

        /// <summary>
        /// Any key skips, when allowed, regardless of modifier keys.
        /// </summary>
        public override bool HandleKeyPress(int keyCode, bool ctrl, bool shift)
        {
            // Skip
            if (_bAllowSkip && !_bAlreadySkipped)
            {
                EndCutscene(true);
            }

            return base.HandleKeyPress(keyCode, ctrl, shift);
        }
    }
}
