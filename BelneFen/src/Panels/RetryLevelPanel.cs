/*
 * Game, hud and messages_panel stay loaded while this panel is constructed; Enter only runs the
 * base behavior.
 */
namespace BelneFen.Panels
{
    public class RetryLevelPanel : AresInterop.Flow.Panel
    {
        public RetryLevelPanel(string config)
            : base(config)
        {
            RetainLoadedItems("game");
            RetainLoadedItems("hud");
            RetainLoadedItems("messages_panel");
        }

        public override void Enter()
        {
            base.Enter();
        }
    }
}
