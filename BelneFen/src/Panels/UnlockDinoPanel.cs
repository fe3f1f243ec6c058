/*
 * Shows intro cards for dinos, either one at a time from a queue of unseen dinos in the current
 * level or individually through ShowForDino during a level. Each card fills in title, name,
 * description, image and an optional preview sound, then plays the "in" animation sequence. The
 * continue button appears after a configurable delay counted down in Update. Pressing it plays
 * "out", and when the last animation of "out" ends, the next queued dino is shown. When the queue
 * is empty or intros are disabled, the panel hides and queues "dino_intros_finished".
 */
using System;
using System.Collections.Generic;
using AresInterop;
using AresInterop.Flow;
using LitJson;


namespace BelneFen.Panels
{
    public class UnlockDinoPanel : MenuPanel
    {
        /// <summary>
        /// Seconds left before the continue button turns on. Any negative value means no countdown
        /// is running.
        /// </summary>
        private float _ButtonTimer;
        private ButtonWidget _ContinueButton;
        private Queue<string> _UnseenDinos = new Queue<string>();
        /// <summary>
        /// Sound handle of the current preview sound, kept so that pressing continue can fade it
        /// out; -1 when none is playing.
        /// </summary>
        private int _DinoIntroSoundEffect = -1;
        private string _NewDinoText = "New Dino!";
        private string _OldDinoText = "Dino Info";

        public UnlockDinoPanel(string config)
            : base(config)
        {
        }

        public override void HandleMessage(Message msg)
        {
            base.HandleMessage(msg);
        }

        public override void HandleWidgetPress(string name, int controllerNum, int buttonNum)
        {
            base.HandleWidgetPress(name, controllerNum, buttonNum);

            if (name ==  "dino_intro_continue")
            {
                ResetAllAnimSequences(true);
                StartAnimSequence("out", false);
                Interop.FadeSoundOut(_DinoIntroSoundEffect, 0.1f, true);
                _DinoIntroSoundEffect = -1;
                Interop.PlaySoundCue("loadout_info_exit");
            }
        }

        public override void OnAnimationEnded(string asAnimName, LitJson.JsonData aData)
        {
            base.OnAnimationEnded(asAnimName, aData);

            if (GetLastAnimInSequence("out").CheckAnimationEndedMsg(asAnimName, aData))
            {
                ShowNextUnseenDino();
            }
        }

        public override void Enter()
        {
            base.Enter();

            _PanelData.SafeGet("new_dino_text", ref _NewDinoText);
            _PanelData.SafeGet("old_dino_text", ref _OldDinoText);
            _ContinueButton = FindAndAssertWidget("dino_intro_continue");	
            // The panel starts hidden with no countdown; SetupUnseenDinos or ShowForDino makes it
            // visible.
            _ButtonTimer = -1;
            Hide();
        }

        //show for dinos that have not been unlocked
        public void SetupUnseenDinos()
        {
            _UnseenDinos.Clear();
            List<String> dinosInLevel = GameComponents.LevelState.Instance.GetUnseenDinoCategoriesInLevel();

            foreach (string dinoName in dinosInLevel)
            {
                //if we have info for the dino, and we haven't already added it to the queue of dinos to show, add it.
                if (Config.Instance["dino_info"].Contains(dinoName) && !_UnseenDinos.Contains(dinoName))
                {
                    _UnseenDinos.Enqueue(dinoName);
                }
            }

            ShowNextUnseenDino();

            //give a delay before the continue button is enabled
            _PanelData.SafeGet("show_button_delay", ref _ButtonTimer);
            _ContinueButton.Disabled = true;
        }

        private void ShowNextUnseenDino()
        {
            // Switching intros off in GameConfig skips the cards but still hides the panel and
            // sends the finished message.
            if (_UnseenDinos.Count > 0 && GameConfig.Instance.NEW_DINO_INTROS_ENABLED)
            {
                string dinoType = _UnseenDinos.Dequeue();

                if (dinoType != null)
                {
                    if (ShowForDino(dinoType, true))
                        return;
                }
            }

            Hide();
            // Sent each time the sequence ends, including when nothing was queued.
            Switchboard.QueueMessage(new Message("dino_intros_finished", null));
        }

        //in mid-level, we want to show when you unlock the dino
        public bool ShowForDino(string dinoType, bool isNewDino = false)
        {
            // The panel is shown before the info check, and it stays visible if the check fails,
            // because the caller decides what comes next.
            Show();
            Logger.Assert(Config.Instance["dino_info"].Contains(dinoType), "dino_info doesn't have info for dinoType " + dinoType);
            if (!Config.Instance["dino_info"].Contains(dinoType))
                return false;

            Interop.PlaySoundCue("loadout_info_enter");
            JsonData dinoInfo = Config.Instance["dino_info"][dinoType];

            ButtonWidget tempWidget = FindAndAssertWidget("ui_title");
            if (isNewDino)
            {
                tempWidget.SetText(_NewDinoText);
            }
            else
            {
                tempWidget.SetText(_OldDinoText);
            }

            tempWidget = FindAndAssertWidget("dino_intro_name");
            tempWidget.SetText(Json.ReadString(dinoInfo, "name", "Name"));

            tempWidget = FindAndAssertWidget("dino_intro_description");
            tempWidget.SetText(Json.ReadString(dinoInfo, "desc", "Description"));

            tempWidget = FindAndAssertWidget("dino_intro_image");
            tempWidget.SetMaterial(Json.ReadString(dinoInfo, "description_material", string.Empty), null);

            string preview_sound = Json.ReadString(dinoInfo, "preview_sounds", string.Empty);

            // The handle is replaced only when there is a preview sound. If there is none it keeps
            // its previous value, which the continue handler resets to -1.
            if (preview_sound != null && preview_sound != "")
                _DinoIntroSoundEffect = Interop.PlaySoundCue(preview_sound);

            StartAnimSequence("in", false);

            return true;
        }

        public override void Update(float t, float dt)
        {
            base.Update(t, dt);

            if (_ButtonTimer >= 0)
            {
                _ButtonTimer -= dt;

                // Example: a delay of 1.5 with dt 0.5 goes 1.0, 0.5, 0.0, then -0.5, and the
                // button turns on in that fourth frame. It then stays negative, so the button is
                // turned on only once.
                if (_ButtonTimer < 0)
                {
                    _ContinueButton.Disabled = false;
                    _ContinueButton.SetState("bounce_enter");
                }
            }
        }
    }
}
