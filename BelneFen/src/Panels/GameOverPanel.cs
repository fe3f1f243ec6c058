/*
 * Runs the end-of-level screen. Enter shows the win or lose mesh named in the panel data, enables
 * buttons from profile progress and records a challenge run as attempted. Update counts down a
 * short delay, and until it runs out HandleWidgetPress ignores every press. After the delay, the
 * level select, main menu and retry presses move the flow to another screen and play the
 * transition sound.
 */
using AresInterop;
using AresInterop.Flow;
using LitJson;

namespace BelneFen.Panels
{
    public class GameOverPanel : MenuPanel
    {
        
        /// <summary>
        /// Seconds left before presses are accepted. It starts at 0.5 when the object is built and
        /// only Update lowers it, so presses within about half a second of the first updates are
        /// dropped.
        /// </summary>
        float _DelayTimer = 0.5f;

        public GameOverPanel(string config) : base(config)
        {
        }

        public override void Enter()
        {
            base.Enter();
            
            // set the mesh
            ButtonWidget winLoseButton = FindAndAssertWidget("win_lose");
            // The panel data must hold a "mesh" string, and the config chooses which win or lose
            // mesh this panel shows.
            string winorLoseMesh = (string)_PanelData["mesh"];
            winLoseButton.SetMesh(winorLoseMesh);
            
            
            if (!PlayerProfile.Instance.HasDoneEvent(PlayerEvents.BEEN_TO_STORE))
            {
                ButtonWidget back_to_store = FindWidget("back_to_store") as ButtonWidget;
                if (back_to_store != null)
                {
                    back_to_store.Disabled = true;
                }
            }

            if (GameState.Instance.IsChallenge)
            {
                ChallengeManager.Instance.AttemptedChallenge(GameState.Instance.CurrentChallenge, false);
            }

            ButtonWidget levelSelectButton = FindAndAssertWidget("levelselect");
            levelSelectButton.Disabled = !PlayerProfile.Instance.UnlockedLevelSelect;
            
            ButtonWidget mainMenuButton = FindAndAssertWidget("main_menu");
            // Exactly one of the level select and main menu buttons is enabled, chosen by whether
            // level select is unlocked.
            mainMenuButton.Disabled = PlayerProfile.Instance.UnlockedLevelSelect;

            ButtonWidget loadoutButton = FindAndAssertWidget("loadout");
            // The loadout button stays disabled during a challenge even when loadout is unlocked.
            loadoutButton.Disabled = !PlayerProfile.Instance.HasDoneEvent(PlayerEvents.UNLOCKED_LOADOUT) || GameState.Instance.IsChallenge;
        }

        public override void Update(float t, float dt)
        {
            base.Update(t, dt);
            

            if (_DelayTimer > 0)
            {
                _DelayTimer -= dt;
            }
        }

        public override bool OnLeftMouseClick(int x, int y)
        {
            base.OnLeftMouseClick(x, y);
            
            // eat all mouse clicks going through
            return true;
        }

        public override void HandleWidgetPress(string name, int controllerNum, int buttonNum)
        {
            if (_DelayTimer > 0)
            {
                return;
            }

            bool playDefaultScreenTransitionSound = true;
            switch(name)
            {
                case "levelselect":
                    GameState.Instance.LeaveGame();
                    FlowManager.GotoScreen("loading_levelselect");
                    break;

                case "main_menu":
                    GameState.Instance.LeaveGame();
                    FlowManager.GotoScreen("loading_title_screen");
                    break;

                case "retry":
                    FlowManager.GotoScreen("retry_level_screen");
                    break;

                default:
                    base.HandleWidgetPress(name, controllerNum, buttonNum);
                    // Presses handled by the base class skip the transition sound below.
                    playDefaultScreenTransitionSound = false;
                    break;
            }

            if(playDefaultScreenTransitionSound)
            {
                Interop.StopAllSounds(-1);
                Interop.PlaySoundCue("screen_transition");
            }
        }
    }
}
