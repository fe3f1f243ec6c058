/*
 * On entering, this panel runs the base enter logic, then creates the entities listed under its
 * viewer config path.
 */
using AresInterop;
using AresInterop.Flow;


namespace BelneFen.Panels
{
    public class ViewerPanel : Panel
    {
        public ViewerPanel(string config) : base(config) { }

        public override void Enter()
        {
            base.Enter();
            CreateEntitiesFromList("screens/viewer_panel/entities");
        }

    }
}
