/*
 * Runs one scripted step of the tutorial, built from a JSON block: the constructor reads
 * state-change conditions, card and tower-placement restrictions, and a list of timed actions
 * sorted by delay. StartState applies the step's flags, HUD toggles and highlight UI, then checks
 * profile conditions and the no_other_condition event. Update is then called each frame to advance
 * the clock, offer the time_out event and run actions whose delay has passed. Events from actions
 * or from outside through CheckEventTrigger set one pending next state, which Update hands to
 * Tutorial.SetScriptedState once the action queue is empty or waiting is turned off. Widgets and
 * highlight entities it places are tracked so ExitState can remove them.
 */
namespace BelneFen.Panels
{
    using System;
    using System.Collections.Generic;
    using AresInterop;
    using AresInterop.Flow;
    using AresInterop.NativeComponents;
    using BelneFen.GameComponents;
    using LitJson;
    using Microsoft.Xna.Framework;

    /// <summary>
    /// Instances keep the widgets and entities they spawned until ExitState or a clear_special_ui
    /// action removes them.
    /// </summary>
    public class TutorialScriptState
    {
        private LitJson.JsonData _ConfigData;

        private string _ScriptType;

        /// <summary>
        /// Name of the state to switch to; once it is non-null, CheckEventTrigger and StartState
        /// leave it alone, so the first condition that matches wins.
        /// </summary>
        private string _PendingState;

        /// <summary>
        /// Seconds counted only while unpaused and either in game or allowed in pregame; compared
        /// against action delays and _MaxTime.
        /// </summary>
        private float _ElapsedTime;

        private bool _RunDuringPregame;

        /// <summary>
        /// Set after time_out has been offered, so it is not offered again every frame.
        /// </summary>
        private bool _HasTimeOutCondition;

        private float _MaxTime;

        /// <summary>
        /// Delay of the first action still waiting; it starts at 0, so the first Update after any
        /// time has elapsed runs PerformNextAction.
        /// </summary>
        private float _NextActionTime;

        public string ScriptType
        {
            get { return _ScriptType; }
        }

        /// <summary>
        /// When true, a pending state switch waits until every queued action has run;
        /// wait_for_delayed_actions can turn this off.
        /// </summary>
        private bool _WaitForDelayedActions = true;

        /// <summary>
        /// Maps each condition to the state it leads to: string keys are event names matched by
        /// CheckEventTrigger, other keys are checked by PlayerProfile.CheckCondition in StartState.
        /// </summary>
        private Dictionary<LitJson.JsonData, string> _ConditionArray = new Dictionary<LitJson.JsonData, string>();

        /// <summary>
        /// Action arrays kept in ascending delay order; entries are removed once performed.
        /// </summary>
        private List<LitJson.JsonData> _QueuedActions = new List<LitJson.JsonData>();

        /// <summary>
        /// Its Count also numbers new widget names, so names restart from 0 after a clear.
        /// </summary>
        private List<ButtonWidget> _SpawnedWidgets = new List<ButtonWidget>();

        private List<Entity> _SpawnedEntities = new List<Entity>();

        public TutorialScriptState(string scriptName, LitJson.JsonData configData)
        {
            _ScriptType = scriptName;
            _ConfigData = configData;
            // Single-condition form: change_state_on holds the trigger and next_state the
            // destination, and both must be read for the entry to be added.
            if (_ConfigData.Contains("change_state_on"))
            {
                string trigger = null;
                string nextState = null;
                if (_ConfigData.SafeGet("change_state_on", ref trigger) && _ConfigData.SafeGet("next_state", ref nextState))
                {
                    _ConditionArray.Add(trigger, nextState);
                }
            }

            if (_ConfigData.Contains("state_change"))
            {
                LitJson.JsonData conditions = _ConfigData["state_change"];
                // state_change is an object whose keys are destination states and whose values are
                // conditions, so the dictionary is filled inverted, condition to state.
                foreach (string nextState in ((System.Collections.IDictionary)conditions).Keys)
                {
                    _ConditionArray.Add(conditions[nextState], nextState);
                }
            }

            if (_ConfigData.Contains("can_only_select_cards_of_type"))
            {
                Tutorial.Instance.RequiredCardTypeForSelecting = (string)_ConfigData["can_only_select_cards_of_type"];
                // Both "any" and the empty string are stored as null, clearing the card
                // restriction.
                if (Tutorial.Instance.RequiredCardTypeForSelecting == "any" || Tutorial.Instance.RequiredCardTypeForSelecting == string.Empty)
                {
                    Tutorial.Instance.RequiredCardTypeForSelecting = null;
                }
            }

            if (_ConfigData.Contains("required_tower_type"))
            {
                string towerType = (string)_ConfigData["required_tower_type"];
                // Null, "any" and "none" clear the tower requirement and skip all placement setup
                // below.
                if (towerType == null || towerType == "any" || towerType == "none")
                {
                    Tutorial.Instance.RequiredTowerBuildType = null;
                }
                else
                {
                    AresInterop.Logger.Assert(_ConfigData.Contains("required_tower_placement") && _ConfigData.Contains(
                            "required_tower_type") && _ConfigData.Contains(
                            "required_tower_rotation"), 
                        "Need required_tower_type && required_tower_rotation");
                    // The stored value is the tower's type string read from the global config
                    // under entities/weapons/<towerType>/<full TowerBase type name>/type, not the
                    // key itself.
                    Tutorial.Instance.RequiredTowerBuildType =
                        (string)Config.GetObjectFromPath(
                            "entities/weapons/" + towerType + "/" +
                            typeof(GameComponents.TowerBase).FullName + "/type");
                    Tutorial.Instance.RequiredPlacement = Config.ReadPoint(_ConfigData["required_tower_placement"]);
                    // The rotation name is parsed ignoring case; Enum.Parse throws if it names no
                    // Rotation value.
                    Tutorial.Instance.RequiredRotation =
                        (Rotation)
                            Enum.Parse(
                                typeof(Rotation), (string)_ConfigData["required_tower_rotation"],
                                true);

                    // Highlights default to level/glowy_square; setting tower_highlight_type to an
                    // empty string turns them off. These squares are spawned here at construction,
                    // not in StartState.
                    string highlightEntityName = "level/glowy_square";
                    _ConfigData.SafeGet("tower_highlight_type", ref highlightEntityName);
                    if (highlightEntityName != null && highlightEntityName != string.Empty)
                    {
                        AddGlowySquaresForTower(
                            towerType, Tutorial.Instance.RequiredPlacement, Tutorial.Instance.RequiredRotation, highlightEntityName);
                    }
                }
            }

            // time_out_time is the elapsed time after which Update offers the time_out event once.
            _ConfigData.SafeGet("time_out_time", ref _MaxTime);
            _ConfigData.SafeGet("run_during_pregame", ref _RunDuringPregame);
            _ConfigData.SafeGet("wait_for_delayed_actions", ref _WaitForDelayedActions);
            LitJson.JsonData actions = null;
            if (_ConfigData.SafeGet("actions", ref actions))
            {
                AresInterop.Logger.Assert(actions.IsArray, "\"actions\" must be specified as a Json Array!");
                foreach (LitJson.JsonData actionConfig in actions)
                {
                    // "actionType", "infoForPerformingAction", "time in seconds after state starts to perform action".
                    AresInterop.Logger.Assert(
                        actionConfig.IsArray && actionConfig.Count >= 2 && actionConfig[0].IsString &&
                        (actionConfig.Count < 3 || actionConfig[2].IsNumeric),
                        "Expecting action to be [actionType, actionInfo, optionalDelayTime].  Got " +
                        actionConfig.ToJson());
                    // For example ["show_message", "Hello", 2.5] runs 2.5 seconds into the state;
                    // without the third element the delay is 0.
                    _QueuedActions.Add(actionConfig);
                }

                // Sorting lets PerformNextAction stop at the first action not yet due. List.Sort
                // is not stable, so actions sharing a delay are not guaranteed to keep their
                // listed order.
                _QueuedActions.Sort(CompareDelays);
            }
        }

        public void Update(float dt)
        {
            if (!Game.Instance.IsPaused)
            {
                // While the clock stays at 0 no action runs, not even zero-delay ones, because the
                // action check below is a strict greater-than.
                if (Game.Instance.GameStarted || _RunDuringPregame)
                {
                    _ElapsedTime += dt;
                }
            }

            // time_out changes state only if a time_out condition exists and no state is already
            // pending.
            if (_ElapsedTime > _MaxTime && !_HasTimeOutCondition)
            {
                CheckEventTrigger("time_out");
                _HasTimeOutCondition = true;
            }

            // After the queue empties, _NextActionTime keeps its last value, so PerformNextAction
            // runs every frame and re-offers finished_actions, which CheckEventTrigger ignores
            // once a state is pending.
            if (_ElapsedTime > _NextActionTime)
            {
                PerformNextAction();
            }

            // If we had an action that resulted in a state change we need to wait until all our actions are done to switch states.
            if (_PendingState != null)
            {
                // Only switch states IF we don't care about delayed actions, or we don't have any more to perform.
                if (_QueuedActions.Count == 0 || !_WaitForDelayedActions)
                {
                    Tutorial.Instance.SetScriptedState(_PendingState);
                }
            }
        }

        /// <summary>
        /// Runs every queued action whose delay has passed, in delay order, then removes exactly
        /// those. With delays 0, 0 and 2.5 and 0.016 s elapsed, the first two run, the loop stops
        /// at 2.5 and sets _NextActionTime to 2.5; the third runs on the first Update past 2.5 s,
        /// empties the queue and offers finished_actions.
        /// </summary>
        public void PerformNextAction()
        {
            for (int i = 0; i < _QueuedActions.Count; ++i)
            {
                LitJson.JsonData actionConfig = _QueuedActions[i];

                float actionDelay = GetActionDelay(actionConfig);
                // The list is sorted, so every later action is also not due and breaking here is
                // enough.
                if (actionDelay > _ElapsedTime)
                {
                    // Still waiting until the next action.
                    _NextActionTime = actionDelay;
                    break;
                }

                // actionConfig[1] carries each action's argument and its expected JSON kind
                // differs per case, such as a bool for toggle_spawning_trees and an int for
                // spawn_trees.
                string actionType = (string)actionConfig[0];
                switch (actionType)
                {
                    case "spawn_grid_obj":
                        LevelState.Instance.PlaceGridObjects(actionConfig[1]);
                        break;

                    case "set_saved_property":
                        PlayerProfile.Instance.SetProperty((string)actionConfig[1]);
                        break;

                    case "npc_message":
                        ShowMessage(actionConfig[1], "npc_text");
                        break;

                    case "rotate_message":
                        ShowMessage(actionConfig[1], "rotate_text");
                        break;

                    case "show_message":
                        ShowMessage(actionConfig[1]);
                        break;

                    case "hide_message":
                        MessagesPanel.Standard.HideMessage(false);
                        break;

                    case "hud":
                        ToggleHudElement(actionConfig[1]);
                        break;

                    case "clear_special_ui":
                        ClearAllSpecialUIElements();
                        break;

                    case "glowy_squares":
                        PlaceGlowySquares(actionConfig[1]);
                        break;

                    case "arrows_on_trees":
                        PlaceArrowsOnTrees(actionConfig[1]);
                        break;

                    case "arrows_on_collectables":
                        PlaceArrowsOnCollectables(actionConfig[1]);
                        break;

                    // RemoveCoinTimers ignores its argument and removes the timer from every
                    // collectable.
                    case "remove_coin_timer":
                        RemoveCoinTimers(actionConfig[1]);
                        break;

                    case "place_ui":
                        PlaceArrayOfSpecialUIWidgets(actionConfig[1]);
                        break;

                    // The argument is a key in the tutorial config or a card ID; ShowTutorialPanel
                    // tries them in that order.
                    case "show_introduction":
                        ShowTutorialPanel((string)actionConfig[1]);
                        break;

                    // The argument is not read for trigger_wave.
                    case "trigger_wave":
                        LevelState.Instance.Spawner.StartNextWave(true);
                        break;

                    case "toggle_spawning_trees":
                        ToggleSpawnTrees((bool)actionConfig[1]);
                        break;

                    case "toggle_reminders":
                        Tutorial.Instance.AllowReminders = (bool)actionConfig[1];
                        break;

                    case "spawn_trees":
                        SpawnTrees((int)actionConfig[1]);
                        break;

                    // Unknown types are only logged and are still removed from the queue below.
                    default:
                        AresInterop.Logger.Warn("Action of type \"" + actionType + "\" not implemented yet!");
                        break;
                }
            }

            // PerformableActions uses the same delay test as the loop above, so only the actions
            // just run are removed.
            _QueuedActions.RemoveAll(PerformableActions);
            if (_QueuedActions.Count == 0)
            {
                // With no actions configured this fires on the first Update after the clock
                // starts.
                CheckEventTrigger("finished_actions");
            }
        }

        /// <summary>
        /// Only UI and highlight entities are undone; tutorial flags set by the constructor and
        /// StartState keep their values.
        /// </summary>
        public void ExitState()
        {
            ClearAllSpecialUIElements();
        }

        /// <summary>
        /// Applies per-state flags and UI, then picks a pending state: non-string conditions are
        /// checked against the player profile first, and no_other_condition is offered only when
        /// none of them matched.
        /// </summary>
        public void StartState()
        {
            Logger.Log("Starting scripted tutorial state: " + _ScriptType);

            LitJson.JsonData specialUIConfig = null;
            LitJson.JsonData hudConfig = null;
            // These flags are written only when their key exists; otherwise this method leaves the
            // existing Tutorial value as it is.
            if (_ConfigData.Contains("skip_pregame"))
            {
                Tutorial.Instance.ShouldSkipPregame = (bool)_ConfigData["skip_pregame"];
            }

            if (_ConfigData.Contains("required_loadout_card"))
            {
                Tutorial.Instance.RequiredCardTypeForLoadout = (string)_ConfigData["required_loadout_card"];
            }

            if (_ConfigData.Contains("allow_finish_pregame"))
            {
                Tutorial.Instance.CanPressLoadoutReadyButton = (bool)_ConfigData["allow_finish_pregame"];
            }

            if (_ConfigData.SafeGet("hud", ref hudConfig))
            {
                ToggleHudElement(hudConfig);
            }

            // This has to be after the Hud elements are toggled since we are placing UI!
            if (_ConfigData.SafeGet("special_ui", ref specialUIConfig))
            {
                if (specialUIConfig.Contains("glowy_squares"))
                {
                    PlaceGlowySquares(specialUIConfig["glowy_squares"]);
                }

                if (specialUIConfig.Contains("place_ui"))
                {
                    PlaceArrayOfSpecialUIWidgets(specialUIConfig["place_ui"]);
                }
            }

            // The null check keeps the first match the dictionary enumeration yields; string keys
            // always give false in CheckCondition.
            foreach (LitJson.JsonData condition in _ConditionArray.Keys)
            {
                if (_PendingState == null && CheckCondition(condition))
                {
                    _PendingState = _ConditionArray[condition];
                }
            }

            // CheckEventTrigger returns at once if a profile condition already set the pending
            // state, so this event acts as a fallback.
            CheckEventTrigger("no_other_condition");
        }

        /// <summary>
        /// Accepts one widget config or an array of them, so place_ui can be written either way.
        /// </summary>
        private void PlaceArrayOfSpecialUIWidgets(LitJson.JsonData aConfig)
        {
            if (aConfig.IsArray)
            {
                for (int i = 0; i < aConfig.Count; ++i)
                {
                    PlaceSpecialUIWidgets(aConfig[i]);
                }
            }
            else
            {
                PlaceSpecialUIWidgets(aConfig);
            }
        }
        private void PlaceSpecialUIWidgets(LitJson.JsonData aConfig)
        {
            // Starts as an empty array, so a config without at_location places no widgets unless
            // SafeGet replaces it.
            LitJson.JsonData locationsConfig = new LitJson.JsonData(LitJson.JsonType.Array);
            aConfig.SafeGet(
                "at_location", ref locationsConfig); // Array of Vector2's for where we want the elements placed.

            for (int i = 0; i < locationsConfig.Count; ++i)
            {
                Vector2 position = Config.ReadVector2(locationsConfig[i]);
                // The same aConfig is reused for each location; PlaceWidget overwrites its
                // location_offset and name on every call.
                PlaceWidget(aConfig, position);
            }
        }

        /// <summary>
        /// Each widget is created at the offset in aConfig and then shifted by the tree's grid
        /// location converted to UI space, so the configured offset is relative to the tree.
        /// </summary>
        private void PlaceArrowsOnTrees(LitJson.JsonData aConfig)
        {
            Resource[] trees = EntityManager.GetAllComponents<Resource>();
            foreach (Resource tree in trees)
            {
                Vector3 treeLoc = Hud.Instance.GridPointToUIPoint(tree.GridLocation);

                ButtonWidget placedTutorialUI = PlaceWidget(aConfig);
                placedTutorialUI.Position += treeLoc;
            }
        }

        /// <summary>
        /// Only uncollected collectables whose parent has a Transform get a widget, shifted by that
        /// world position converted to UI space.
        /// </summary>
        private void PlaceArrowsOnCollectables(LitJson.JsonData aConfig)
        {
            GameComponents.CollectableComponent[] components =
                EntityManager.GetAllComponents<GameComponents.CollectableComponent>();
            if (components != null)
            {
                foreach (GameComponents.CollectableComponent component in components)
                {
                    if (component != null && !component.IsCollected)
                    {
                        Entity entityParent = component.Parent;
                        if (entityParent.As<Transform>() != null)
                        {
                            Vector3 loc = Hud.Instance.WorldPosToUIPoint(component.Parent.As<Transform>().Pos);
                            ButtonWidget placedTutorialUI = PlaceWidget(aConfig);
                            placedTutorialUI.Position = placedTutorialUI.Position + loc;
                        }
                    }
                }
            }
        }

        private void RemoveCoinTimers(LitJson.JsonData aConfig)
        {
            // This function will always try and remove all the coin timers.
            GameComponents.CollectableComponent[] components =
                EntityManager.GetAllComponents<GameComponents.CollectableComponent>();
            foreach (GameComponents.CollectableComponent component in components)
            {
                component.RemoveTimer();
            }
        }
        /// <summary>
        /// Writes [x, y, 0] into aConfig as location_offset before creating the widget, which
        /// changes the caller's JsonData, including data held in _ConfigData.
        /// </summary>
        private ButtonWidget PlaceWidget(LitJson.JsonData aConfig, Vector2 aPosition)
        {
            aConfig["location_offset"] = new LitJson.JsonData(LitJson.JsonType.Array);
            aConfig["location_offset"].Add(aPosition.X);
            aConfig["location_offset"].Add(aPosition.Y);
            aConfig["location_offset"].Add(0);
            return PlaceWidget(aConfig);
        }
        private ButtonWidget PlaceWidget(LitJson.JsonData aConfig)
        {
            Logger.Assert(aConfig.IsObject, "Expected widget data for tutorial UI object in " + ScriptType);
            // Names are unique while widgets are tracked; a script type intro gives
            // intro_tutorial_widget_0, then intro_tutorial_widget_1.
            string utorialWidgetName = _ScriptType + "_tutorial_widget_" + _SpawnedWidgets.Count;
            aConfig["name"] = utorialWidgetName;
            var createwidget = new AresInterop.Message("create_widget", aConfig);
            Hud.Instance.HandleMessage(createwidget);

            // The widget is created by message and then looked up by the name just written, so the
            // name must be set before the message is sent.
            ButtonWidget placedTutorialUI = ((Panel)Hud.Instance).FindAndAssertWidget(utorialWidgetName);
            _SpawnedWidgets.Add(placedTutorialUI);
            return placedTutorialUI;
        }

        /// <summary>
        /// aConfig is either a bare array of grid points or an object with locations and an
        /// optional entity_type; any other form fails the assert.
        /// </summary>
        private void PlaceGlowySquares(LitJson.JsonData aConfig)
        {
            string highlightEntityName = "level/glowy_square";
            LitJson.JsonData locations = null;

            // If this is a dictionary we have more information to parse.
            if (aConfig.IsObject)
            {
                aConfig.SafeGet("entity_type", ref highlightEntityName);
                aConfig.SafeGet("locations", ref locations);
            }
            else if (aConfig.IsArray)
            {
                locations = aConfig;
            }

            Logger.Assert(locations != null && locations.IsArray, "Invalid format! " + LitJson.JsonData.WriteJson(aConfig, false));

            for (int i = 0; i < locations.Count; ++i)
            {
                Point loc = Config.ReadPoint(locations[i]);
                Entity glowyE = Game.Instance.CreateEntityFromType(highlightEntityName);
                Logger.Assert(!glowyE.IsNull, "Must provide a valid entity type! Given: " + highlightEntityName);
                Transform glowyT = glowyE.As<Transform>();
                // Each grid cell becomes a world position; the entity is kept so
                // ClearAllSpecialUIElements can destroy it.
                glowyT.Pos = LevelState.Instance.GridToPos(loc);
                _SpawnedEntities.Add(glowyE);
            }
        }

        /// <summary>
        /// Highlights every cell of the tower's footprint as it would be built: each footprint
        /// offset from config is rotated by aRot, truncated to int and added to aLoc. A rotated
        /// offset of (1, -1) with aLoc (4, 3) highlights cell (5, 2).
        /// </summary>
        private void AddGlowySquaresForTower(string asTowerType, Point aLoc, Rotation aRot, string asEntityName)
        {
            LitJson.JsonData footprintData = Config.GetObjectFromPath(
                    "entities/weapons/" + asTowerType + "/" + typeof(GameComponents.TowerBase).FullName + "/footprint");
            for (int i = 0; i < footprintData.Count; ++i)
            {
                Vector2 rawPos = Config.ReadVector2(footprintData[i]);
                rawPos = GameComponents.GridObject.RotateCoord(rawPos, aRot);
                Point loc = new Point((int)rawPos.X + aLoc.X, (int)rawPos.Y + aLoc.Y);
                Entity glowyE = Game.Instance.CreateEntityFromType(asEntityName);
                Logger.Assert(!glowyE.IsNull, "Must provide a valid entity type! Given: " + asEntityName);
                Transform glowyT = glowyE.As<Transform>();
                glowyT.Pos = LevelState.Instance.GridToPos(loc);
                // The tower's rotation is applied on top of the highlight entity's own rotation so
                // shaped highlights line up with the rotated footprint.
                glowyT.Rot = (GameComponents.GridObject.RotToQuat(aRot)) * glowyT.Rot;
                _SpawnedEntities.Add(glowyE);
            }
        }
        /// <summary>
        /// Shared by ExitState and the clear_special_ui action; clearing the lists means a repeated
        /// call does nothing and widget naming restarts at 0.
        /// </summary>
        private void ClearAllSpecialUIElements()
        {
            if (_SpawnedWidgets != null)
            {
                foreach (ButtonWidget widget in _SpawnedWidgets)
                {
                    Hud.Instance.RequestRemoveWidget(widget);
                }

                _SpawnedWidgets.Clear();
            }

            if (_SpawnedEntities != null)
            {
                foreach (Entity entity in _SpawnedEntities)
                {
                    Game.Instance.DestroyEntity(entity);
                }

                _SpawnedEntities.Clear();
            }
        }

        /// <summary>
        /// A string toggles one HUD element name and an array toggles each entry; any other JSON
        /// kind is ignored.
        /// </summary>
        private void ToggleHudElement(LitJson.JsonData aActionConfig)
        {
            if (aActionConfig.IsString)
            {
                Hud.Instance.ToggleHudElements((string)aActionConfig);
                return;
            }
            else if (aActionConfig.IsArray)
            {
                for (int i = 0; i < aActionConfig.Count; ++i)
                {
                    Hud.Instance.ToggleHudElements((string)aActionConfig[i]);
                }
            }
        }

        /// <summary>
        /// The delay is the optional third element, 0 when absent.
        /// </summary>
        private float GetActionDelay(LitJson.JsonData aActionConfig)
        {
            if (aActionConfig.Count > 2)
            {
                return (float)aActionConfig[2];
            }

            return 0f;
        }

        /// <summary>
        /// Orders actions by ascending delay for List.Sort; equal delays compare as 0.
        /// </summary>
        private int CompareDelays(LitJson.JsonData aActionConfigA, LitJson.JsonData aActionConfigB)
        {
            float delayA = GetActionDelay(aActionConfigA);
            float delayB = GetActionDelay(aActionConfigB);

            if (delayA != delayB)
            {
                return delayA < delayB ? -1 : 1;
            }

            return 0;
        }

        /// <summary>
        /// RemoveAll predicate: true for actions whose delay has been reached.
        /// </summary>
        private bool PerformableActions(LitJson.JsonData actionConfig)
        {
            float delayTime = GetActionDelay(actionConfig);
            return delayTime <= _ElapsedTime;
        }

        /// <summary>
        /// Offers an event name to the string conditions and sets the pending state from the first
        /// one that matches; returns false without checking if a state is already pending.
        /// </summary>
        public bool CheckEventTrigger(string asMessageType)
        {
            if (_PendingState != null)
            {
                return false;
            }

            foreach (LitJson.JsonData condition in _ConditionArray.Keys)
            {
                if (condition.IsString && CheckEventOnMessage((string)condition, asMessageType))
                {
                    _PendingState = _ConditionArray[condition];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An exact name match returns true first. The two aggregate conditions are evaluated only
        /// on their per-item event and scan every collectable; with no collectables the result is
        /// true.
        /// </summary>
        private bool CheckEventOnMessage(string asCondition, string asMessageType)
        {
            if (asCondition == asMessageType)
            {
                return true;
            }

            switch (asCondition)
            {
                case "all_coins_landed":
                    {
                        if (asMessageType == "coin_landed")
                        {
                            CollectableComponent[] coins = EntityManager.GetAllComponents<CollectableComponent>();
                            bool allLanded = true;
                            foreach (CollectableComponent coin in coins)
                            {
                                allLanded = allLanded && coin.HasLanded;
                            }

                            return allLanded;
                        }
                    }

                    break;

                case "all_items_collected":
                    {
                        if (asMessageType == "item_collected")
                        {
                            CollectableComponent[] coins = EntityManager.GetAllComponents<CollectableComponent>();
                            bool allCollected = true;
                            foreach (CollectableComponent coin in coins)
                            {
                                allCollected = allCollected && coin.IsCollected;
                            }

                            return allCollected;
                        }
                    }

                    break;
            }

            return false;
        }

        /// <summary>
        /// String conditions are events handled by CheckEventTrigger, so they never pass here.
        /// </summary>
        private bool CheckCondition(LitJson.JsonData aCondition)
        {
            if (aCondition.IsString)
            {
                return false;
            }
            else
            {
                return PlayerProfile.Instance.CheckCondition(_ScriptType, aCondition);
            }
        }

        /// <summary>
        /// Asks the level entity to spawn count trees with a spawn_trees message carrying
        /// num_trees.
        /// </summary>
        private void SpawnTrees(int count)
        {
            JsonData msgdata = new JsonData(LitJson.JsonType.Object);
            msgdata["num_trees"] = count;
            LevelState.Instance.Parent.SendMessage("spawn_trees", msgdata);
        }

        /// <summary>
        /// Switches the resource spawner on the level entity on or off, asserting that it exists.
        /// </summary>
        private void ToggleSpawnTrees(bool abIsActive)
        {
            var spawner = LevelState.Instance.Parent.As<BelneFen.GameComponents.ResourceSpawner>();
            AresInterop.Logger.Assert(spawner != null, "Couldn't find resource spawner for this level!");
            spawner.IsActive = abIsActive;
        }

        /// <summary>
        /// A string is used as text in a Clone of tutorial/default_msg_settings; an object is used
        /// as the full message settings. Writes go to the Clone result rather than the shared
        /// config, and an object with no widget name override is sent as it is.
        /// </summary>
        private void ShowMessage(LitJson.JsonData config, string asWidgetName = null)
        {
            Message msg;
            if (config.IsString)
            {
                LitJson.JsonData msgConfig = Config.Instance["tutorial"]["default_msg_settings"].Clone(true);
                msgConfig["text"] = (string)config;
                if (asWidgetName != null)
                {
                    msgConfig["widget_name"] = asWidgetName;
                }

                msg = new Message("displayMessage", msgConfig);
            }
            else
            {
                if (asWidgetName != null)
                {
                    LitJson.JsonData msgConfig = config.Clone(true);
                    msgConfig["widget_name"] = asWidgetName;
                    msg = new Message("displayMessage", msgConfig);
                }
                else
                {
                    msg = new Message("displayMessage", config);
                }
            }

            MessagesPanel.Standard.HandleMessage(msg);
        }

        /// <summary>
        /// asTutorialType is first looked up as a key in the tutorial's config data; only if that
        /// lookup fails is it treated as a card ID.
        /// </summary>
        public void ShowTutorialPanel(string asTutorialType)
        {
            // Get the introduction title
            string introductionTitle = null;
            Tutorial.Instance.ConfigData.SafeGet("introduction_title", ref introductionTitle);

            IntroductionPanel panel = FlowManager.FindPanel("introduction_panel") as IntroductionPanel;
            Logger.Assert(panel != null, "Couldn't find panel called introduction_panel for tutorial!");

            // See if this is a tutorial string in the json data
            LitJson.JsonData tutorialData = null;
            CardInfo tower = null;
            if (!Tutorial.Instance.ConfigData.SafeGet(asTutorialType, ref tutorialData))
            {
                // if not see if it's an actual uppgrade/tower card
                tower = CardManager.Instance.GetCardByID(asTutorialType);
            }

            if (tutorialData != null)
            {
                // show the panel for the tutorial, as defined in the json data
                panel.ShowForData(introductionTitle, tutorialData);
            }
            else if (tower != null)
            {
                // Show the panel for the tower
                panel.ShowForCard(introductionTitle, tower);
            }
            else
            {
                // if it's neither, just trigger the 'introduction_finished' tutorial event, to not break the flow
                Tutorial.CheckTutorialEvent("introduction_finished");

                // Both values are null on this branch, so the assert always reports here.
                Logger.Assert(
                    tutorialData != null || tower != null,
                    "Tutorial introduction data not found for non-card " + asTutorialType +
                    ". There's a chance the game won't progress?");
            }
        }
    }
}
