/*
 * Plays the configured unlock animation on entry and shows the first card under the level's
 * unlocked_cards on the new_card button, using that card's material and the shared card mesh.
 */
namespace BelneFen.Panels
{
    using AresInterop;
    using AresInterop.Flow;
    using LitJson;

    internal class UnlockPanel : MenuPanel
    {
        public string _UnlockAnim;
        private bool _bFixedResults;

        public UnlockPanel(string aConfig) : base(aConfig)
        {
            this._UnlockAnim = (string) this._PanelData["anim_name"];
        }

        public override void Enter()
        {
            base.Enter();
            base.PlayOgreSceneAnim(this._UnlockAnim, false);
            JsonData objectFromPath = Config.GetObjectFromPath(GameState.Instance.LevelConfigPath + "/unlocked_cards", null);
            ButtonWidget widget = base.FindAndAssertWidget("new_card");
            // The first unlocked_cards entry must be a card ID known to CardManager, since
            // GetCardByID returns null for unknown IDs.
            widget.SetMaterial(CardManager.Instance.GetCardByID((string) objectFromPath[0]).MaterialName, CardManager.Instance.CardMeshName);
        }

        public override void Update(float t, float dt)
        {
            base.Update(t, dt);
            // _bFixedResults makes this branch run only once, on the first update after the unlock
            // animation stops.
            if (!base.IsAnimPlaying(this._UnlockAnim) && !this._bFixedResults)
            {
                Logger.Trace("Fixing output anim!");
                Panel panel = FlowManager.FindPanel("results_panel");
                this._bFixedResults = true;
            }
        }
    }
}
