/*
 * Menu panel whose exit, game, title and dinostore buttons leave the panel or jump to a loading
 * screen; any other widget falls through to MenuPanel.
 */
using AresInterop.Flow;

namespace BelneFen.Panels
{
	public class JumpToScreenPanel : MenuPanel
	{
		public JumpToScreenPanel(string aConfig) : base(aConfig)
		{
		}

		public override void HandleWidgetPress(string name, int controllerNum, int buttonNum)
		{
			switch(name)
			{
				case "exit":
					StartExit();
					break;
				case "game":
					FlowManager.GotoScreen("loading_game_screen");
					break;
				case "title":
					FlowManager.GotoScreen("loading_title_screen");
					break;
				case "dinostore":
					FlowManager.GotoScreen("loading_dinostore");
					break;
				default:
					base.HandleWidgetPress(name, controllerNum, buttonNum);
					break;
			}
		}
	}
}
