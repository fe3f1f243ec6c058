using System;
using Microsoft.Xna.Framework;
using AresInterop;
using AresInterop.Flow;
using LitJson;


namespace BelneFen.Panels
{
	/// <summary>
	/// Level select screen.  This is responsible for spawning in all of the level widgets at the beginning
	/// and also for doing logic specific to world changes
	/// </summary>
	public class LevelSelectPanel : MenuPanel
	{
		public LevelSelectPanel (string aConfig) : base (aConfig)
		{
			// Defaults used when the panel config gives no level_text or num_worlds; the preview
			// format is not configurable.
			_LevelText = "World {0}\nLevel {1}";
			_LevelPreviewMaterialFormat = @"level_preview_{0}{1}";
			_NumWorlds = 2;
			_proceedSound = -1;

			_PanelData.SafeGet("level_text", ref _LevelText);
			_PanelData.SafeGet("num_worlds", ref _NumWorlds);
		}

		private const string _ButtonNameFormat = "levelbutton-";
		private const string _CinematicButtonNameFormat = "cinematic_";

		private string _LevelText;
		private string _LevelPreviewMaterialFormat;
		
		private int _NumWorlds;
		private int _proceedSound;
		
		public override void Enter()
		{
			base.Enter();

			// Leaving the game here clears any in-level state before the buttons are built from
			// the profile.
			Logger.Assert(!GameState.Instance.IsChallenge, "Shouldn't still be in challenge mode on the level select screen!");
			GameState.Instance.LeaveGame();

			//creating the button for each world
			for(int i = 1; i <= _NumWorlds; i++)	
				CreateLevelButtonsForWorld( "world_" + i );

			//give some sunlight to the level you're currently on.
			AddSunburstToNextLevel();

			// Anim sequences are reset before UpdateWorld starts the current world's sequence, so
			// the start animation plays from its beginning.
			ResetAllAnimSequences(true);
			UpdateWorld();	
			UpdateSwitchNodes();

			JsonData nodeNames = null;
			if(_PanelData.SafeGet("meat_grill_nodes", ref nodeNames))
				ToggleVeggieMode(nodeNames, !PlayerProfile.Instance.VeggieModeActive);
			if(_PanelData.SafeGet("veggie_grill_nodes", ref nodeNames))
				ToggleVeggieMode(nodeNames, PlayerProfile.Instance.VeggieModeActive);

			UpdatePlayerProgress();
			// A synthetic mouse move refreshes hover state for whatever is under the cursor now
			// that the buttons exist.
			this.OnMouseMove(0, 0, (int)(Input.GetMousePosition().X), (int)(Input.GetMousePosition().Y));
			TitlePanel.StartTitleLoop();
		}

		private void AddSunburstToNextLevel()
		{
			string world;
			string level;
			PlayerProfile.Instance.SelectNextLevel(out world, out level);

			// A cleared world gets no highlight.
			if(PlayerProfile.Instance.HasClearedWorld(world))
				return;

			// levelNum stays -1 if the name is not level_N, which would give a parent widget
			// suffix of -2.
			int levelNum = -1;
			if( level.StartsWith("level_") )
				Int32.TryParse( level.Substring("level_".Length), out levelNum );

			JsonData scriptData = new JsonData(JsonType.Object);
			scriptData["style"] = "current_level_highlight";
			// Buttons are numbered from zero, so level_3 highlights levelbutton-world_1-2.
			scriptData["parent_widget"] = _ButtonNameFormat + world + "-" + (levelNum - 1);
			HandleMessage(new Message("create_widget", scriptData));
		}

		/// <summary>
		/// Recursive function to toggle visibility of nodes in the veggie/steak mode scenarios
		/// </summary>
		/// <param name="aNodeNames">The input Json Data / tree of nodes</param>
		/// <param name="abVisible">should the output be visible?</param>
		private void ToggleVeggieMode( JsonData aNodeNames, bool abVisible )
		{
			// Only strings and arrays are handled; objects and other JSON types are skipped, and
			// arrays may nest.
			if( aNodeNames == null )
				return;

			if(aNodeNames.IsString)
			{
				SetNodeVisibility( (string)aNodeNames, abVisible);
			}
			else if(aNodeNames.IsArray)
			{
				for( int i = 0; i < aNodeNames.Count; i++)
					ToggleVeggieMode( aNodeNames[i], abVisible );
			}



		}
		
		/// <summary>
		/// Creates the button for a world
		/// </summary>
		/// <remarks>
		/// I don't feel good about this.  It feels wrong to plop a bunch of json 
		/// data into the panel and then immediately take it out and build
		/// another json structure with it.  The structure is good though, it enables
		/// us to only push one message to the widget manager and it creates the
		/// widgets all in the same frame which is nice.  Alternatively we could create
		/// the widgets ourselves but then we have to spread them out into different
		/// frames for smooth performance.
		/// 
		/// Not sure if this is an ideal solution, or if there is a better way to 
		/// do this.
		/// </remarks>
		/// <param name='worldName'>
		/// World name.
		/// </param>
		private void CreateLevelButtonsForWorld( string worldName )
		{
			int worldNum = -1;
			if( worldName.StartsWith("world_") )
				Int32.TryParse( worldName.Substring("world_".Length), out worldNum );

			// worldNum selects the attach entry below, so world_2 uses index 1 of the template's
			// attach array.
			Logger.Assert( worldNum > 0, "World not in proper format! Expecting world_# and got " + worldName );
			JsonData worldData = Config.Instance["levels"][worldName];

			Logger.Assert( Config.Instance["levels"].Contains(worldName), "Could not find level data for world! " + worldName );

			// Clone deep-copies the template so each world's edits leave the panel data unchanged
			// for the next world.
			JsonData scriptData = _PanelData["_level_select_template"].Clone(true);
			scriptData["number"] = worldData.Count;

			// set the attach node for this world
			scriptData["attach"] = scriptData["attach"][worldNum-1];


			//instance that wraps all the widgets to be created.
			JsonData widgetCreationData = new JsonData(JsonType.Object);
			// The widget manager appends the zero-based index, giving names like
			// levelbutton-world_1-0 that OnLevelButtonPressed splits on '-'.
			widgetCreationData["name"] = _ButtonNameFormat + worldName + "-"; // - will be appended in C# code

			//Those styles represent getting all the styles from the config.
			JsonData overriddenStyles = new JsonData(JsonType.Array);
			// The pair ["style", [...]] gives one style per created button, in level order.
			overriddenStyles.Add("style");
			overriddenStyles.Add(new JsonData(JsonType.Array));

			for(int i = 0; i < worldData.Count; i++)
			{
				string level = "level_" + (i + 1);
				// Progress 3 means all three medals, which switches the button to the gold style
				// shared by all worlds.
				overriddenStyles[1].Add( PlayerProfile.Instance.GetLevelProgress( worldName, level ) == 3 ?
				                        string.Format("levelselect_gold_{0}", PlayerProfile.Instance.VeggieModeActive ? "veggie" : "steak") :
				                        string.Format("levelselect_{0}_{1}", PlayerProfile.Instance.VeggieModeActive ? "veggie" : "steak", worldName ) );

			}
			
			// The pair ["children", [...]] gives each button its own list of child widgets,
			// matched by index to the styles.
			JsonData widgetInstanceInfo = new JsonData(JsonType.Array);
			widgetInstanceInfo.Add("children");
			widgetInstanceInfo.Add(new JsonData(JsonType.Array));

			//overrides the text on each widget to be the level_text
			for(int i = 0; i < worldData.Count; i++)
			{
				JsonData now = new JsonData(JsonType.Array);

				JsonData levelPreview = new JsonData(JsonType.Object);
				levelPreview["name"] = _ButtonNameFormat + worldName + "_PREVIEW";
				levelPreview["style"] = "level_preview_overlay";
				// Preview materials use a two-digit level, so world 1 level 7 gives
				// level_preview_107.
				levelPreview["material"] = string.Format(_LevelPreviewMaterialFormat, worldNum, (i+1).ToString("00"));


				JsonData levelNum = new JsonData(JsonType.Object);
				levelNum["name"] = _ButtonNameFormat + worldName + "_LEVELNUM";
				string level = "level_" + (i + 1);
				levelNum["style" ] = string.Format("levelselect_text_overlay_{0}", PlayerProfile.Instance.GetLevelProgress( worldName, level ) == 3 ? "gold" : worldName ); // since gold is not one of my world names and it has a different style I have to check here.
				levelNum["text"] = string.Format(_LevelText, worldNum, (i+1));

				// Two-digit level numbers take a smaller label scale from
				// double_digits_level_num_scale, which must then exist in the panel data.
				if(i + 1 >= 10)
				{
					//shall the level number display be scaled down?
          			levelNum["label_scale"] = (int)_PanelData["double_digits_level_num_scale"];
				}
				

				now.Add(levelPreview);
				now.Add(levelNum);
				widgetInstanceInfo[1].Add(now);
			}
			
			widgetCreationData["widget_instance_info"] = new JsonData(JsonType.Array);
			widgetCreationData["widget_instance_info"].Add(overriddenStyles);
			widgetCreationData["widget_instance_info"].Add(widgetInstanceInfo);

			// append the data for a single button
			scriptData["widgets"].Add(widgetCreationData);
						
			Message toSend = new Message("create_widget_list", scriptData);

			// sets all the styles for a single button and creates a childwidget for each level.
			HandleMessage(toSend);

		}

		
		public override bool CanExit()
		{
			// The panel stays until the cinematic transition sound finishes, so the cue is not cut
			// off by the screen change.
			return base.CanExit() && !Interop.IsSoundPlaying(_proceedSound);
		}

		public override void OnAnimationEnded(string asAnimName, JsonData aData)
		{
			base.OnAnimationEnded(asAnimName, aData);
			// The lock is released only when the last anim of the running world change ends.
			if( _LastWorldChangeAnim != null && GetLastAnimInSequence( _LastWorldChangeAnim ).CheckAnimationEndedMsg( asAnimName, aData ) )
				_LastWorldChangeAnim = null;
		}

		public override void HandleWidgetPress(string name, int controllerNum, int buttonNum)
		{
			// Presses are ignored while a world change animation runs, so the shown world and
			// CurrentWorld stay in step.
			if( _LastWorldChangeAnim != null )
				return;

			if( name.StartsWith(_ButtonNameFormat) )
				OnLevelButtonPressed(name);
			else if( name.StartsWith(_CinematicButtonNameFormat) )
				OnCinematicButtonPressed(name.Substring(_CinematicButtonNameFormat.Length) );
			else if( name.StartsWith("switch_") )
				HandleWorldChangeWidgetPress(name);
			else switch(name)
			{
				case "back":
					GotoPrevScreen();
					Interop.PlaySoundCue( "screen_transition_back" );
					break;
			}
				
		}

		public void HandleWorldChangeWidgetPress( string asWidgetName, bool abForce = false )
		{
			// Find the new world and old world
			string[] worlds = asWidgetName.Split('_');
			// Names are switch_old_new; a part that fails to parse becomes 0, not the initial 1.
			Logger.Assert( worlds.Length == 3, "Expecting widget named as switch_#_#, got " + asWidgetName );
			int newWorldNum = 1;
			int oldWorldNum = 1;

			Int32.TryParse( worlds[1], out oldWorldNum );
			Int32.TryParse( worlds[2], out newWorldNum );


			// Ignore if this switch is happening somewhere out of sync.
			if( GameState.Instance.CurrentWorld != "world_" + oldWorldNum && !abForce )
				return;
			
			//update the game state
			GameState.Instance.CurrentWorld = "world_" + newWorldNum;
				
			// Perform transition
			AnimateBetweenWorlds( oldWorldNum, newWorldNum );

		}

		public void UpdateWorld()
		{
			int worldNum;
			// CurrentWorld must start with "world_", or Substring throws before TryParse runs.
			if( Int32.TryParse(GameState.Instance.CurrentWorld.Substring( "world_".Length ), out worldNum ) )
			{
				AnimateBetweenWorlds( worldNum, worldNum );
			}
			else
				Logger.Warn("Invalid world name! " + GameState.Instance.CurrentWorld);
		}

		private string _LastWorldChangeAnim;
		public void AnimateBetweenWorlds( int aiOldWorldNum, int aiNewWorldNum )
		{
			// Figure out what our current status is and file that world's graphics
			// Play that animation sequence to set the current world and switch button.
			string animName;
			// Equal numbers mean no transition, just set the world's look without a change
			// animation.
			if( aiNewWorldNum == aiOldWorldNum )
				animName = "start_world_" + aiNewWorldNum;
			else
				animName = string.Format( "change_world_{0}_{1}", aiOldWorldNum, aiNewWorldNum );

			if( HasAnimSequence(animName) )
			{
				// If the sequence is missing, the press lock is not set and the world graphics are
				// left unchanged.
				_LastWorldChangeAnim = animName;
				StartAnimSequence(animName, false);
			}
			else
				Logger.Warn("Couldn't find animation for " + animName );

		}

		public override bool HandleKeyPress (int keyCode, bool ctrl, bool shift)
		{
			// Key codes here are keyboard scan codes; these shortcuts exist only when cheats are
			// enabled.
			if( GameConfig.Instance.CHEATS_ENABLED )
			{
				int worldNum = 0;
				Int32.TryParse(GameState.Instance.CurrentWorld.Substring( "world_".Length ), out worldNum );
				switch( keyCode )
				{
					case 1: //escape
						GotoPrevScreen();
						return true;
					case 2: // 1
						HandleWorldChangeWidgetPress("switch_2_1", true);
						return true;
					case 3: // 2
						if( worldNum == 1 )
							HandleWorldChangeWidgetPress("switch_1_2", true);
						else
							HandleWorldChangeWidgetPress("switch_3_2", true);
						return true;
					case 4: // 3
						HandleWorldChangeWidgetPress("switch_2_3", true);
						return true;
					case 203: // <
						// Arrow switches stay within 1 to _NumWorlds and are not forced, so they
						// obey the sync check.
						if( worldNum > 1 )
							HandleWorldChangeWidgetPress( string.Format("switch_{0}_{1}", worldNum, worldNum - 1 ) );
						return true;
					case 205: // >
						if( worldNum < _NumWorlds )
							HandleWorldChangeWidgetPress( string.Format("switch_{0}_{1}", worldNum, worldNum + 1 ) );
						return true;
					case 22: // u
						// Testing tool for testers / finding QA issues.
						PlayerProfile.Instance.UnlockAllLevels( GameState.Instance.CurrentWorld, -1 );
						UpdatePlayerProgress();
						return true;
					case 74:
						PlayerProfile.Instance.LockCurrentLevel();
						UpdatePlayerProgress();
						return true;
					case 46: // c key
						PlayerProfile.Instance.ClearAllLevels( GameState.Instance.CurrentWorld );
						//jump to world 1; Debug back to world 1 if we're in world 1
						if( GameState.Instance.CurrentWorld == "world_1" )
							PlayerProfile.Instance.ResetSaveDataToInitialConfiguration();
						UpdatePlayerProgress();
						return true;

					case 78: // n
						PlayerProfile.Instance.UnlockNextLevel();
						UpdatePlayerProgress();
						return true;

				}
			}

			return base.HandleKeyPress (keyCode, ctrl, shift);
		}

		public override void HandleMessage (Message msg)
		{
			base.HandleMessage(msg);
		}
		
		public void FindItemsToLoad()
		{
		}

		/// <summary>
		/// Updates the player progress graphics with what is in the Player profile
		/// </summary>
		public void UpdatePlayerProgress()
		{ 

			//update the play buttons
			JsonData progressData = PlayerProfile.Instance.PlayerProgress;
			for(int i = 1; i <= _NumWorlds; i++)
			{
				string world = "world_" + i;
				JsonData worldData = Config.Instance["levels"][world];
				int levels = worldData.Count;

				// A missing world entry in the progress counts as no progress, leaving only its
				// first level open.
				JsonData unlockData = progressData != null && progressData.Contains(world) ? progressData[world] : null;

				for(int lvl = 0; lvl < levels; lvl++)
				{
					if( unlockData != null )
						Logger.Assert( unlockData.IsArray, "Progress data for a world " + world + " must be an array of ints for level info!  Given: " + unlockData.ToJson() );
					LevelSelectButton ch = FindAndAssertWidget( _ButtonNameFormat + world + "-" + lvl) as LevelSelectButton;
					if( unlockData != null && lvl < unlockData.Count)
					{
						Logger.Assert( unlockData[lvl].IsInt, "Level info for " + world + " level " + (lvl+1) + " is not an int! Given: " + unlockData[lvl].ToJson());
						int num = (int)(unlockData[lvl]);
						// A negative entry marks the level locked; zero or more is unlocked with
						// that many medals.
						bool unlocked = num >= 0;
						
						ch.SetLocked(!unlocked);
						ch.SetMedals( unlocked ? num : 0 );
	
					}
					else
					{
						//means this level is locked.
						ch.SetLocked(lvl != 0);
						ch.SetMedals(0);
					}

				}


			}

			// Switch nodes follow world unlocks, which the cheat keys above can change.
			UpdateSwitchNodes();
			
			JsonData cinematics = _PanelData["cinematic_buttons"];
			for( int i = 0; i != cinematics.Count; ++i )
			{
				string cinematicWidgetName = (string)(cinematics[i]);
				UpdateCinematicLockStatus(cinematicWidgetName);
			}

		}

		private void UpdateSwitchNodes()
		{
			// Switch pairs exist only between neighbouring worlds, so there are _NumWorlds - 1
			// pairs, each toggled in both directions.
			for(int i = 1; i < _NumWorlds; i++)
			{
				//this will compute the world #  at the porselected index
				string selectedWorld = "world_" + (i + 1);
				
				AresInterop.Flow.ButtonWidget lSelectNode1 = FindAndAssertWidget( string.Format("switch_{0}_{1}", i, i +1) );
				AresInterop.Flow.ButtonWidget lSelectNode2 = FindAndAssertWidget( string.Format("switch_{1}_{0}", i, i +1) );
				
				if( !PlayerProfile.Instance.IsWorldUnlocked(selectedWorld) )
				{
					lSelectNode1.Disabled = true;
					lSelectNode2.Disabled = true;
				}
				else
				{
					lSelectNode1.Disabled = false;
					lSelectNode2.Disabled = false;
				}
			}
		}

		private void UpdateCinematicLockStatus(string asWidgetName)
		{
			ButtonWidget cinematicWidget = FindAndAssertWidget( asWidgetName );
			ButtonWidget lockWidget = cinematicWidget.FindAndAssertWidget( "lock" ) as ButtonWidget;
			Logger.Assert( asWidgetName.StartsWith( _CinematicButtonNameFormat ), "Cinematic buttons must start with \"cinematic_\"!  Given: " + asWidgetName);
			// cinematic_intro looks up the cinematics condition named intro.
			string conditionName = asWidgetName.Remove( 0, _CinematicButtonNameFormat.Length );
			JsonData condition = ( Config.Instance["progression_info"]["cinematics"] as JsonData )[ conditionName ];
			bool bUnlocked = PlayerProfile.Instance.CheckCondition( asWidgetName, condition );
			cinematicWidget.SetHitBoxEnabled( bUnlocked );
			// The lock overlay is disabled exactly when the cinematic is unlocked.
			lockWidget.Disabled = bUnlocked;
		}

		/// <summary>
		/// Handles the normal level selection process
		/// </summary>
		/// <param name="buttonName">Name of button pressed</param>
		private void OnLevelButtonPressed( string buttonName )
		{
			Logger.Assert( buttonName.StartsWith( _ButtonNameFormat ), "Expected button with name in format \"levelbutton-%d\". Got " + buttonName);
			string[] comps = buttonName.Split('-');
			// The empty middle part from the double dash in levelbutton--world_1-0 is not counted,
			// since Split leaves world at index 1 and the index at 2.
			Logger.Assert( comps.Length == 3, "Incorrect number of \"-\"'s in " + buttonName + ", Expected levelbutton--world_#-#" );
			string world = comps[1];
			int levelIndex = -1;
			if( !Int32.TryParse(comps[2], out levelIndex ) )
			{
				Logger.Assert( Int32.TryParse(comps[2], out levelIndex ), "Expected button with name in format \"levelbutton--world_#-#\". Got " + buttonName);
				return;
			}
			
			if( levelIndex < 0 )
			{
				// Locked.
				return;
			}
			
			// Button indices are zero-based, config level names one-based.
			string level = "level_" + (levelIndex+1);
			
			if( !(Config.Instance["levels"][world]).Contains( level ) )
			{
				return;
			}
			
			// The profile is checked again on press so a stale button cannot start a locked level.
			if( !PlayerProfile.Instance.IsLevelUnlocked( world, levelIndex, false ) )
			{
				// Level locked.
				return;
			}
			
			GameState.Instance.CurrentWorld = world;
			GameState.Instance.CurrentLevel = level;
			GameState.Instance.GoToLevelFirstScreen();
			Interop.StopSound( TitlePanel.TitleLoop );
			Interop.PlaySoundCue("screen_transition");
		}

		/// <summary>
		/// Handles the case when a cinematic level has been selected.
		/// </summary>
		private void OnCinematicButtonPressed( string asCinematicName )
		{
			JsonData condition = ( Config.Instance["progression_info"]["cinematics"] as JsonData )[ asCinematicName ];
			if( ! PlayerProfile.Instance.CheckCondition( "cinematic " + asCinematicName, condition ) )
			{
				return;
			}

			Interop.StopSound( TitlePanel.TitleLoop );
      		// The cue id is kept so CanExit can hold the screen until the sound ends.
      		_proceedSound = Interop.PlaySoundCue("screen_transition");
			FlowManager.GotoScreen( "loading_cinematic_screen_" + asCinematicName + "_level_select");
			
		}
	}
}
