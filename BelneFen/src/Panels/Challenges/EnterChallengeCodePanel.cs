/*
 * A modal panel where the player types a challenge code made of digits 0-9 and letters A-F, with a
 * blinking I-bar cursor. Confirming sends "acceptChallenge_request" and disables input while it
 * waits. CheckIfChallengeFound handles the reply: it shows failure, "same user" or "already have",
 * or on success registers the challenge and tells "challenges_panel" to rebuild its list.
 * _FetchingCode blocks repeat requests from the moment a code is sent until a reply that allows
 * retrying, or until "enter_another" is pressed. Leaving always plays the hide animation or goes
 * back directly, and OnAnimationEnded returns to the previous screen when the hide animation
 * finishes.
 */
using System;
using System.Collections.Generic;
using AresInterop;
using AresInterop.Flow;
using AresInterop.Inputs;
using LitJson;


namespace BelneFen.Panels.Challenges
{
	public class EnterChallengeCodePanel : MenuPanel
	{
		/// <summary>
		/// Set when a request goes out. It is cleared on every non-success reply and by
		/// "enter_another", but stays set after success so that okay and Return cannot send the
		/// same code again.
		/// </summary>
		private bool _FetchingCode = false;

        private string _ShowAnim;
        private string _HideAnim;
		
		private string _Code = "";
		private float _BlinkSpeed = 0.4f;
		private int _MaxCodeLength = 15;
		/// <summary>
		/// While true, UpdateCodeWidget leaves the code widget untouched, so the blink cannot bring
		/// it back during loading or after success.
		/// </summary>
		private bool _HidingCodeWidget = false;
		private bool _ShowIBar = false;
		private float _CurrentBlink = 0;		
		
		private ButtonWidget _CodeWidget;
		
		private ButtonWidget _StatusWidget;
		private string _EnterChallenge = "Enter Challenge Code:";
		private string _Loading = "Finding Challenge...";
		private string _Success = "Success!";
		private string _Failed = "Could not find challenge!";
		private string _SameUser = "You made that challenge!";
		private string _AlreadyHave = "You already have that challenge!";
		
		public EnterChallengeCodePanel(string aConfig) : base(aConfig)
		{		
			// show_anim and hide_anim are required. The other settings and the "strings" overrides
			// are optional and keep the defaults set above when missing.
			Logger.Assert(_PanelData.SafeGet("show_anim", ref _ShowAnim), "Messages panel must have show_anim field!");
			Logger.Assert(_PanelData.SafeGet("hide_anim", ref _HideAnim), "Messages panel must have hide_anim field!");
			_PanelData.SafeGet("max_code_length", ref _MaxCodeLength);
			_PanelData["strings"].SafeGet("enter_challenge", ref _EnterChallenge);
			_PanelData["strings"].SafeGet("loading", ref _Loading);
			_PanelData["strings"].SafeGet("success", ref _Success);
			_PanelData["strings"].SafeGet("failed", ref _Failed);
			_PanelData["strings"].SafeGet("same_user", ref _SameUser);
			_PanelData["strings"].SafeGet("already_have", ref _AlreadyHave);
		}
		
		public override void Enter()
		{
            base.Enter();
			SetFocusSharing(false);
			
            PlayOgreSceneAnim(_ShowAnim, true);
			
			_CodeWidget = FindAndAssertWidget("code");			
			_StatusWidget = FindAndAssertWidget("status");
            _StatusWidget.SetText(_EnterChallenge);
		}
		
		public override void Update(float t, float dt)
		{
			base.Update (t, dt);
			
			// Every _BlinkSpeed seconds (0.4 by default) the cursor switches between shown and
			// hidden.
			_CurrentBlink -= dt;
			if(_CurrentBlink <= 0)
			{
				ToggleBlink();
			}
		}
		
		private void ToggleBlink()
		{
			_ShowIBar = !_ShowIBar;
			_CurrentBlink = _BlinkSpeed;
			UpdateCodeWidget();
		}
		
		/// <summary>
		/// With the cursor showing, the widget displays the code followed by "|". With the cursor
		/// off, an empty code hides the widget entirely, and otherwise the widget shows just the
		/// code.
		/// </summary>
		private void UpdateCodeWidget()
		{
			if(!_HidingCodeWidget)
			{
				if(_ShowIBar)
				{
					_CodeWidget.Disabled = false;
					_CodeWidget.SetText(_Code + "|");
				}
				else
				{
					if(_Code.Length == 0)
						_CodeWidget.Disabled = true;
					
					else
					{
						_CodeWidget.Disabled = false;
						_CodeWidget.SetText(_Code);
					}
				}
			}
		}
		
		/// <summary>
		/// Loading disables the code, okay and cancel widgets and shows the spinner.
		/// "enter_another" and "okay_done" are hidden in every case; only the success path
		/// re-enables them afterward.
		/// </summary>
		private void SetStatus(string asStatus, bool abLoading)
		{
			_CodeWidget.Disabled = abLoading;
			_HidingCodeWidget = abLoading;
			_StatusWidget.SetText(asStatus);
			
			FindAndAssertWidget("loading_spinner").Disabled = !abLoading;
			
			FindAndAssertWidget("okay").Disabled = abLoading;
			FindAndAssertWidget("cancel").Disabled = abLoading;
			
			FindAndAssertWidget("enter_another").Disabled = true;
			FindAndAssertWidget("okay_done").Disabled = true;
		}
		
		private void ResetCode()
		{
			_Code = "";
			UpdateCodeWidget();
		}
		
		private void ConfirmChallengeCode()
		{
			// Stops a second request while one is still waiting, whether it comes from okay or
			// Return.
			if(_FetchingCode)
				return;
			
			_FetchingCode = true;
			SetStatus(_Loading, true);
			
			JsonData codeRequest = new JsonData(JsonType.Object);
			codeRequest["cryptChallengeID"] = _Code;
			
			GameDataServerProxy.Instance.SendServerMessage("acceptChallenge_request", codeRequest, CheckIfChallengeFound);
		}
		
		public override void OnAnimationEnded(string asAnimName, JsonData aData)
		{
			// Cancel and okay_done only start the hide animation; the screen changes here, when
			// that animation ends.
			if(asAnimName == _HideAnim)
				GotoPrevScreen();
		}
		
		public override void HandleMessage(Message msg)
		{
			base.HandleMessage(msg);
		}

		public override void HandleWidgetPress(string name, int controllerNum, int buttonNum)
		{
			switch(name)
			{
			case "okay": ConfirmChallengeCode(); break;
			case "cancel": 
                PlayOgreSceneAnim(_HideAnim, true);
				break;
			case "okay_done":
                PlayOgreSceneAnim(_HideAnim, true);
				break;
			case "enter_another":
				// The code is not cleared here, so after a failure or success the previous text
				// stays available for editing.
				_FetchingCode = false;
				SetStatus(_EnterChallenge, false);
				break;
			}
		}
		
		public override bool HandleKeyPress(int keyCode, bool ctrl, bool shift)
		{
			// The digit value comes from the offset from KC_1, which relies on KC_1 to KC_9 being
			// consecutive; for example, the fourth code after KC_1 gives "4". KC_0 is handled
			// separately below.
			if(keyCode >= (int)Keyboard.KeyCode.KC_1 && keyCode <= (int)Keyboard.KeyCode.KC_9)
			{
				if(_Code.Length < _MaxCodeLength)
					_Code = _Code + (keyCode - (int)Keyboard.KeyCode.KC_1 + 1).ToString();
			}
			else if(keyCode == (int)Keyboard.KeyCode.KC_0)
			{
				if(_Code.Length < _MaxCodeLength)
					_Code = _Code + "0";
			}
			//NOW FOR THE LETTERS
			else if(keyCode == (int)Keyboard.KeyCode.KC_A)
			{
				_Code = _Code + "A";
			}
			else if(keyCode == (int)Keyboard.KeyCode.KC_B)
			{
				_Code = _Code + "B";
			}
			else if(keyCode == (int)Keyboard.KeyCode.KC_C)
			{
				_Code = _Code + "C";
			}
			else if(keyCode == (int)Keyboard.KeyCode.KC_D)
			{
				_Code = _Code + "D";
			}
			else if(keyCode == (int)Keyboard.KeyCode.KC_E)
			{
				_Code = _Code + "E";
			}
			else if(keyCode == (int)Keyboard.KeyCode.KC_F)
			{
				_Code = _Code + "F";
			}
			//BACKSPACE
			else if(keyCode == (int)Keyboard.KeyCode.KC_BACK)
			{
				if(_Code.Length > 0)
					_Code = _Code.Remove(_Code.Length-1);
			}
			else if(keyCode == (int)Keyboard.KeyCode.KC_RETURN)
			{
				if(_Code.Length > 0)
					ConfirmChallengeCode();
			}
			else if(keyCode == (int)Keyboard.KeyCode.KC_ESCAPE && !_FetchingCode)
			{
				GotoPrevScreen();
			}
			// Redraws after every key so that typed characters show up at once, without waiting
			// for the next blink.
			UpdateCodeWidget();
			
			return base.HandleKeyPress(keyCode, ctrl, shift);
		}
		
		private void CheckIfChallengeFound(Message aRequest, Message aResponse)
		{
			// On a server error the code is kept so the player can correct it, and the panel
			// returns to a ready state.
			if(aResponse.IsError)
			{
				_FetchingCode = false;
				SetStatus(_Failed, false);
				return;
			}
			
			bool sameUser = false;
			aResponse.Data.SafeGet("sameUser", ref sameUser);
			if(sameUser)
			{
				_FetchingCode = false;
				ResetCode();
				SetStatus(_SameUser, false);
				return;
			}
			
			string challengeID = null;
			aResponse.Data.SafeGet("challengeID", ref challengeID);			
			// AddNewChallenge returning false means the player already holds this challenge, so
			// the code is cleared and nothing is loaded.
			if(!ChallengeManager.Instance.AddNewChallenge(challengeID))
			{
				_FetchingCode = false;
				ResetCode();
				SetStatus(_AlreadyHave, false);
				return;
			}
			ChallengeManager.Instance.LoadChallengeInfo(aResponse);
			
			ChallengesPanel parentPanel = AresInterop.Flow.FlowManager.FindPanel("challenges_panel") as ChallengesPanel;
			// The challenges panel rebuilds its list one frame later, so the new challenge is
			// there when this modal closes.
			parentPanel.DestroyAndReinitializeChallengeList();
			
			// SetStatus shows okay and cancel again, so the lines after it hide those, hide the
			// code, and offer only "enter another" or "done".
			SetStatus(_Success, false);
			_HidingCodeWidget = true;
			_CodeWidget.Disabled = true;
			FindAndAssertWidget("cancel").Disabled = true;
			FindAndAssertWidget("okay").Disabled = true;
			FindAndAssertWidget("enter_another").Disabled = false;
			FindAndAssertWidget("okay_done").Disabled = false;
		}
	}
}
