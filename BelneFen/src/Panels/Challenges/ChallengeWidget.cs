/*
 * Shows one challenge as a pressable button. SetChallengeInfo fills it from a challenge's JSON: a
 * hand of cards built from the loadout, the issuer or challenge name, the level's display name,
 * steak icons, a new badge and a trophy. It then records the challenge id. Update advances the
 * card hand and Clear empties it, so Clear needs SetChallengeInfo to have run first.
 */
using System;
using AresInterop;
using AresInterop.Flow;
using Microsoft.Xna.Framework;
using LitJson;

namespace BelneFen.Panels.Challenges
{
	/// <summary>
	/// Challenge button/widget which contains information about the challenge and can be pressed to start playing at the challenge
	/// </summary>
	public class ChallengeWidget : ButtonWidget
	{
		public ChallengeWidget( string asConfig, MenuPanel aParent ) : base( asConfig, aParent )
		{
			// Defaults are set before SafeGet receives these fields by ref.
			_SteakMeshNameFormat = "Steak0{0}";
			_CardsNodeName = "Cards";

			_WidgetData.SafeGet("steak_mesh_name_format", ref _SteakMeshNameFormat);
			_WidgetData.SafeGet("cards_node_name", ref _CardsNodeName);
		}

		private string _SteakMeshNameFormat;
		private string _CardsNodeName;

		private CardHand _Hand;
		private string _ChallengeId;

		public string ChallengeID { get { return _ChallengeId; } }

		public void SetLoading(bool loading)
		{
			// The loading widget is shown while loading is true and hidden otherwise; a missing
			// widget is ignored.
			ButtonWidget loadingWidget = (ButtonWidget)FindWidget("loading");
			if(loadingWidget != null)
				loadingWidget.Disabled = !loading;
		}

		public override void Update (float t, float dt)
		{
			base.Update (t, dt);
			if(_Hand != null)
				_Hand.Update(t, dt);
		}

		public void Clear()
		{
			_Hand.Clear();
		}

		public void SetChallengeInfo(string asChallengeId, JsonData aData, bool abIsNew = false, bool abIsComplete = false)
		{
			// Each call builds a new hand attached to the configured cards node.
			_Hand = new CardHand(_Parent, null);
			_Hand.SetAttachNode(GetChildNodeName(_CardsNodeName), Vector3.Zero);

			_Hand.Name = this.Name + "_card_hand";

			JsonData loadOut = aData["loadout"];

			// The loadout maps card id to count; for example {"a":2} adds two cards of card a.
			foreach(string cardId in ((System.Collections.IDictionary)loadOut).Keys)
			{
				int num = (int)(loadOut[cardId]);
				CardInfo info = CardManager.Instance.GetCardByID(cardId);
				for(int j = 0; j < num; j++)
				{
					_Hand.CreateCard(info);
				}
			}

			_Hand.UpdateModColors(true);

			//set the issuer of the level
			ButtonWidget issuerWidget = (ButtonWidget)FindWidget("name_text");
			ButtonWidget developerWidget = (ButtonWidget)FindWidget("dev_name_text");

			if(issuerWidget != null)
			{
				// Put either the challenge's name or the issuer's name in the "issuer" slot.
				string text = "Unknown";
				// A nonzero developerChallenge hides the issuer label, shows the developer label
				// and puts the challenge name there, falling back to "Unknown".
				if(aData.Contains("developerChallenge") && (int)aData["developerChallenge"] != 0)
				{
					// if the developerChallenge flag exists go to the challenge name.
					developerWidget.Disabled = false;
					issuerWidget.Disabled = true;
					aData.SafeGet("challengeName", ref text);
					developerWidget.SetText( text );
				}
				else
				{
					// else go with the player who created the challenge.
					aData.SafeGet("issuerName", ref text);
					// An empty issuer name also shows "Unknown".
					if( text.Length > 0 )
						issuerWidget.SetText( text );
					else
						issuerWidget.SetText("Unknown");
				}
			}
			
			ButtonWidget levelText = (ButtonWidget)FindWidget("level_text");
			if(levelText != null)
			{
				string world = (string)aData["world"];
				string level = (string)aData["level"];
				string text = GameState.GetLevelDisplayName( world, level );

				levelText.SetText(text);
			}

			int numSteaks = 1;
			aData.SafeGet("numSteaks", ref numSteaks);

			// The three passes write to only two nodes, Icons_Steak_On and Icons_Steak_Off, so the
			// last write to each wins. With numSteaks 2 and the default format, the On node ends
			// with Steak02 and the Off node with Steak03.
			for(int i = 1; i <= 3; i++)
			{
				string nodeName = "Icons_Steak_";
				nodeName += (i <= numSteaks ? "On" : "Off");

				SetMaterial( nodeName, string.Format(_SteakMeshNameFormat, i) );
			}

			ButtonWidget badge = (ButtonWidget)FindWidget("new_badge");
			if(badge != null)
				badge.SetDisabled(!abIsNew);

			// The trophy material is only applied here and is not reset when the flag is false.
			if(abIsComplete)
				SetMaterial("Icon_Trophy", "Trophy");

			_ChallengeId = asChallengeId;
		}
	}
}
