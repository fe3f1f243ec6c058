/*
 * Runs a single pop-up dialog inside a panel. Enter finds the pop-up and its yes, no and ok
 * buttons and hides them. Popup shows text with either the yes/no pair or the ok button, and
 * Dismiss plays the exit state. Popup and Dismiss use the widgets Enter looked up, so Enter must
 * come first.
 */
using AresInterop;
using AresInterop.Flow;
using Microsoft.Xna.Framework;
using LitJson;

namespace BelneFen.Panels.DinoStore
{
	/// <summary>
	/// A zalravex-specific pop up panel to handle the loading displays and earned dialog windows
	/// </summary>
	public class StorePopupPanel : MenuPanel
	{
		public bool IsActive { get { return _IsActive; } }

		private bool _IsActive;

		private ButtonWidget _PopUpWidget;
		private ButtonWidget _YesWidget;
		private ButtonWidget _NoWidget;
		private ButtonWidget _OkWidget;

		public StorePopupPanel(string aConfig) : base(aConfig)
		{
		}

		public override void Enter()
		{
			base.Enter();

			_PopUpWidget = FindAndAssertWidget("popup_widget");

			_YesWidget = _PopUpWidget.FindAndAssertWidget("yes") as ButtonWidget;
			_NoWidget = _PopUpWidget.FindAndAssertWidget("no") as ButtonWidget;
			_OkWidget = _PopUpWidget.FindAndAssertWidget("ok") as ButtonWidget;

			// Hidden, with every hit box off, until Popup is called.
			_PopUpWidget.Disabled = true;
			_YesWidget.HitBoxEnabled = false;
			_NoWidget.HitBoxEnabled = false;
			_OkWidget.HitBoxEnabled = false;
			SetFocusSharing(true);
			_IsActive = false;
		}

		/// <summary>
		/// Display a popup with the given text and Yes/No/OK buttons.
		/// </summary>
		/// <param name="aText">The text to display.</param>
		public void Popup(string aText, bool abShowYesNo)
		{
			_PopUpWidget.SetText(aText);
			_PopUpWidget.Disabled = false;
			_PopUpWidget.SetState("enter");
			// Focus sharing is turned off while the pop-up is showing and restored by Dismiss.
			SetFocusSharing(false);

			// True enables yes and no and hides ok; false does the opposite.
			_YesWidget.HitBoxEnabled = abShowYesNo;
			_NoWidget.HitBoxEnabled = abShowYesNo;
			_OkWidget.HitBoxEnabled = !abShowYesNo;

			_YesWidget.Disabled = !abShowYesNo;
			_NoWidget.Disabled = !abShowYesNo;
			_OkWidget.Disabled = abShowYesNo;

			_IsActive = true;

		}

		/// <summary>
		/// Dismisses the pop-up.
		/// </summary>
		public void Dismiss()
		{
			// Only the exit state is set; the buttons lose their hit boxes but keep their Disabled
			// values.
			_PopUpWidget.SetState("exit");
			SetFocusSharing(true);
			_IsActive = false;

			_YesWidget.HitBoxEnabled = false;
			_NoWidget.HitBoxEnabled = false;
			_OkWidget.HitBoxEnabled = false;
		}

		public override void HandleMessage (Message msg)
		{
			base.HandleMessage (msg);
		}

		public override void HandleWidgetPress(string name, int controllerNum, int buttonNum)
		{
			// Presses are ignored while no pop-up is showing.
			if(!_IsActive)
				return;

			// Button names arrive prefixed with the pop-up's name, and any of the three closes it.
			if(name == "popup_widget:yes" ||
			   name == "popup_widget:no" ||
			   name == "popup_widget:ok")
			{
				Dismiss();
			}
		}
	}
}
