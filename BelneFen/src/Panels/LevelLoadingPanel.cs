/*
 * Loading-screen panel. The constructor picks its scene and camera by whether the current level
 * config names a loading tip mesh. Enter puts that mesh on the loading_tip widget, starts the
 * loading music and moves straight on to the next screen. Exit stops the music through the stored
 * handle. FindItemsToLoad asks for the tip mesh to be loaded when there is one.
 */
using System;
using System.Linq;
using AresInterop;
using AresInterop.Flow;
using LitJson;

namespace BelneFen.Panels
{
    public class LevelLoadingPanel : MenuPanel
    {
        private string _sTipMesh;

        /// <summary>
        /// Sound handle of the loading music while it plays, and -1 otherwise.
        /// </summary>
        private int _LoadingMusicLoop = -1;

        public LevelLoadingPanel(string asData)
            : base(asData)
        {
            JsonData level = Config.GetObjectFromPath(GameState.Instance.LevelConfigPath, null);
            if (level == null)
            {
                // A missing level config is only logged; construction carries on with the no-tip
                // scene.
                Logger.Error("Can't find levelData");
            }
            // The scene and camera pair is picked from the panel data by whether the level defines
            // a loading tip mesh; a missing level config has none.
            if (level != null && level.Contains("loading_tip_mesh"))
            {
                _sTipMesh = (string)level["loading_tip_mesh"];
                SetScene((string)_PanelData["tip_scene"]);
                SetCamera((string)_PanelData["tip_camera"]);
            }
            else
            {
                SetScene((string)_PanelData["no_tip_scene"]);
                SetCamera((string)_PanelData["no_tip_camera"]);
            }
        }

        public override void Enter()
        {
            base.Enter();
            // The value is null when the level has no tip mesh, and then the widget is left as it
            // is.
            if (_sTipMesh != null)
            {
                ButtonWidget tipWidget = FindWidget("loading_tip") as ButtonWidget;
                // A missing widget, or one that is not a ButtonWidget, is skipped.
                if (tipWidget != null)
                {
                    tipWidget.SetMesh(_sTipMesh);
                }
            }
             
            _LoadingMusicLoop = Interop.PlaySoundCue("loading_music");

            // The music keeps playing after moving on, until Exit stops it.
            GotoNextScreen();
        }

        public override void Exit()
        {
            Interop.StopSound(_LoadingMusicLoop);
            // Cleared to -1 so that this panel no longer holds a handle to the stopped sound.
            _LoadingMusicLoop = -1;
            base.Exit();
        }

        public void FindItemsToLoad()
        {
            if (_sTipMesh != null)
            {
                Load(_sTipMesh);
            }
        }
    }
}
