/*
 * Modal popup that plays its show animation on Enter. When ok is pressed it plays the hide
 * animation, then announces PopupPanel.Closed and returns to the screen that was current when the
 * popup was built.
 */
using AresInterop;
using AresInterop.Flow;
using AresInterop.NativeComponents;
using LitJson;
using Microsoft.Xna.Framework;
using BelneFen.GameComponents;
using BelneFen;
using BelneFen.Platforms;

namespace BelneFen.Panels
{
	public class PopupPanel : MenuPanel
	{
		private string _CurrentScreen;
		private string _ShowAnim;
		private string _HideAnim;

		//-------------------------------------------------------
		public PopupPanel( string aConfig )
		: base( aConfig )
		{
			// Captured at construction, so the return target is the screen current when this
			// object was created, not when it is entered.
			_CurrentScreen = FlowManager.CurScreen;

			Logger.Assert( _PanelData.SafeGet( "show_anim", ref _ShowAnim ), "Messages panel must have show_anim field!" );
			Logger.Assert( _PanelData.SafeGet( "hide_anim", ref _HideAnim ), "Messages panel must have hide_anim field!" );
		}

		//--------------------------------------------
		public override void Enter()
		{
			base.Enter();
			SetFocusSharing(false);
			PlayOgreSceneAnim( _ShowAnim, true );
		}

		//--------------------------------------------
		public override void OnAnimationEnded( string asAnimName, JsonData aData )
		{
			// Closing waits for the hide animation to finish; other animations ending are ignored.
			if ( asAnimName == _HideAnim )
			{
				Switchboard.QueueMessage( new Message( "PopupPanel.Closed", new JsonData() ) );
				FlowManager.GotoScreen( _CurrentScreen );
			}
		}

		//--------------------------------------------
		public override void HandleMessage( Message msg )
		{
			base.HandleMessage( msg );
		}

		//--------------------------------------------
		public override void HandleWidgetPress( string name, int controllerNum, int buttonNum )
		{
			// Only ok is handled here; other presses are not passed on to MenuPanel.
			switch ( name )
			{
			case "ok":
				PlayOgreSceneAnim( _HideAnim, true );
				break;
			}
		}
	}
}
