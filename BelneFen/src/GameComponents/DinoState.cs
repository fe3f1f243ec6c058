/*
 * Runs one dino along the level's grid path. It reads tuning values and a table of animation
 * states from its JSON creation data. Each Update advances it along the path, blends its facing
 * from nearby path segments, and refreshes its distance to the goal. SetAnimState applies a
 * state's flags, messages and spawns, and records a queued next state plus a trigger that Update,
 * Move, OnHit, HandleEvent and OnAnimationEnded later check. Knockback, teleport, shock and stun
 * go through CheckStatusAnimState, and damage flows from OnHit into a second form, a death
 * animation or OnDeath, which settles wave counts, coins and treasure.
 */
using AresInterop;
using AresInterop.NativeComponents;
using BelneFen.GameComponents.Dinos;
using BelneFen.Panels;
using LitJson;
using Microsoft.Xna.Framework;
using System;
using System.Collections;
using System.Collections.Generic;

namespace BelneFen.GameComponents
{
	/// <summary>
	/// Sits on a dino entity and reads the inherited _CreationData. It expects sibling components
	/// on the same entity: a Transform, an OgreEntityComponent and at least one
	/// OgreBillboardComponent. A DinoEffectComponent, ParticleComponent, ShockComponent or
	/// ShrinkComponent is used only when present.
	/// </summary>
	public class DinoState : AresScriptComponent
	{
		/// <summary>
		/// The anim state key OnHit enters on a fatal hit when the config defines it. When this
		/// state's animation ends, OnAnimationEnded runs OnDeath.
		/// </summary>
		private const string DEATH_ANIM_STATE = "death_animation";

		// our current state
		private float _FacingAngle = 0.0f;
		private int _CoinsToDrop = 0;
		private string _CardAward = null;
		/// <summary>
		/// Path speed per second for the current state. SetAnimState resets it to _DefaultWalkSpeed
		/// and a state's "move_speed" overrides it. A negative value makes Move walk the path
		/// backwards.
		/// </summary>
		private float _CurrentWalkSpeed = 1.0f;
		private float _DefaultWalkSpeed = 1.0f;
		/// <summary>
		/// The knockback speed and arc height that KnockbackMove uses. Knockback(float) copies the
		/// defaults in, and the three-argument overload takes overrides instead.
		/// </summary>
		private float _CurrentKnockbackSpeed = 1.0f;
		private float _DefaultKnockbackSpeed = 1.0f;
		private float _CurrentKnockbackHeightMultiplier = 1.0f;
		private float _DefaultKnockbackHeightMultiplier = 1.0f;
		/// <summary>
		/// Playback multiplier from the current state's "anim_speed", reset to 1 on each state
		/// change. GetAdjustedAnimSpeed then scales it by active effects.
		/// </summary>
		private float _AnimSpeedMultiplier = 1.0f;
		/// <summary>
		/// Base distance to the goal at which the approach sound is triggered. Update widens it by
		/// one unit for each steak left beyond the first.
		/// </summary>
		private float _BbqThreatenDistance = 3.0f;
		/// <summary>
		/// Index into LevelState.Path of the point the dino walks toward, so segment n runs from
		/// Path[n-1] to Path[n]. It is -1 until Init sets it to 1.
		/// </summary>
		private int _CurrentPathNode = -1;
		/// <summary>
		/// Cached remaining path length to the goal, written by CalculateDistanceFromGoal.
		/// float.MaxValue marks it as unknown, as after Die.
		/// </summary>
		private float _CurBBQDist = float.MaxValue;
		/// <summary>
		/// Scales for the arctangent falloff in WeightCalc. The X scale stretches distance and the
		/// Y scale sets how fast weight drops.
		/// </summary>
		private float _TurnFunctionYScale = 1.0f;
		private float _TurnFunctionXScale = 1.0f;
		private float _MaxHealth = 1.0f;
		private float _Health = 1.0f;
		/// <summary>
		/// Every billboard on the entity is shown or hidden together, but only index 0 is resized
		/// to show health.
		/// </summary>
		private OgreBillboardComponent[] _HealthBars;
		private float _HealthBarWidth = 1.0f;
		private string _ExplosionNode = null;
		private string _DeathParticle = null;
		private float _ShrinkAnimSpeed = 0.5f;
		private float _ShrinkScaleMultiplier = 0.5f;
		/// <summary>
		/// Unshrunk height; the Height property scales it while a ShrinkComponent is attached.
		/// </summary>
		private float _Height = 0.0f;
		private bool _IsVisible = true;
		/// <summary>
		/// When true, UpdateVisibility treats attached entity 0 as a replacement mesh that
		/// _UseAlternateMesh swaps in for the main mesh.
		/// </summary>
		private bool _HasAlternateMesh = false;
		private bool _UseAlternateMesh = false;
		/// <summary>
		/// Damage multipliers keyed by damage type name, filled from "damage_type_multipliers" and
		/// applied in OnHit.
		/// </summary>
		private Dictionary<string, float> _DamageTypeMultipliers = new Dictionary<string,float>();
		private string _SoundSpecies = "";
		/// <summary>
		/// CheckCorner rolls only when the next path point is farther than this.
		/// </summary>
		private float _MinDistForStraightaway = 2.0f;
		private bool _ShockImmunity = false;
		private bool _FreezeImmunity = false;
		private bool _TeleportImmunity = false;
		private bool _ShrinkImmunity = false;
		private bool _StealthMode = false;
		/// <summary>
		/// The carrier transform while abducted. Move copies its position each frame, and Knockback
		/// is refused while it is set.
		/// </summary>
		private Transform _CarriedBy = null;
		private TeleporterBehavior _TeleportedBy = null;
		private string _DinoType = "(unknown dino type)";
		/// <summary>
		/// _SecondForm names the entity type that replaces this dino when its health reaches zero.
		/// </summary>
		private string _SpecialDinoType = null;
		private string _SecondForm = null;
		/// <summary>
		/// Starts as "(none)" so the first SetAnimState call from Init does not return early as
		/// "already in this state".
		/// </summary>
		private string _AnimState = "(none)";
		/// <summary>
		/// Clip name last passed to PlayAnim. SetAnimState compares against it so that states
		/// sharing a clip do not restart it.
		/// </summary>
		private string _CurrentPlayingAnim = null;
		/// <summary>
		/// Formatting argument substituted for {0} in anim names. It is kept across states until a
		/// state supplies a new "phase".
		/// </summary>
		private string _Phase = null;
		/// <summary>
		/// How the queued state is reached: "on_message", "timed_anim", "travel_dist",
		/// "dist_to_goal", "health_left", "on_finish_anim", "on_reach_corner" or another name read
		/// from "sequence_type".
		/// </summary>
		private string _TriggerMethod = null;
		private string _TriggerMessage = null;
		/// <summary>
		/// The thresholds for the timed, travel, distance-to-goal and health triggers. A value of
		/// -1 means the trigger is inactive, and SetAnimState resets all of them on every state
		/// change.
		/// </summary>
		private float _MaxStateDuration = -1.0f;
		private float _StateDuration = 0.0f;
		private float _StateMoveDist = 0.0f;
		private float _DistFromGoalForStateChange = -1.0f;
		private float _HealthToChangeState = -1.0f;
		/// <summary>
		/// The state to enter once the current trigger fires. SetAnimState clears it and
		/// PrepareSequencingInfo fills it from "next_state".
		/// </summary>
		private string _QueuedAnim = null;
		private bool _PreventRotationAndMovement = false;
		/// <summary>
		/// While true, CheckStatusAnimState does nothing, so knockback, shock, stun and teleport
		/// cannot replace the current state.
		/// </summary>
		private bool _IsAnimUninterruptible = false;
		/// <summary>
		/// True for states entered as status reactions. Such states do not overwrite _ReturnAnim,
		/// and Update re-checks status every frame while in one.
		/// </summary>
		private bool _IsStatusEffect = false;
		/// <summary>
		/// The state CheckStatusAnimState returns to once no status applies. It is the last
		/// non-status state, or that state's "after_interrupt".
		/// </summary>
		private string _ReturnAnim = null;
		/// <summary>
		/// Remaining stun time in seconds. It counts down in Update, and the "stun" state applies
		/// while it is positive.
		/// </summary>
		private float _StunTime = 0;
		private bool _IsInKnockback = false;
		private bool _IsInInvulnerableAnim = false;
		private bool _IsTeleporting = false;
		/// <summary>
		/// Seconds alive, carried over to the dinos made by SpawnDinoFromMe.
		/// </summary>
		private float _Lifetime = 0;
		/// <summary>
		/// Ends of the current knockback. Both come from path positions with Y set to 0, and
		/// KnockbackMove interpolates between them.
		/// </summary>
		private Vector3 _KnockbackLandingPoint = Vector3.Zero;
		private Vector3 _KnockbackStartingPoint = Vector3.Zero;
		private int _WaveNum = -1;  // which wave this dino came from
		private int _SpawnAheadDist = 0;  // how many cells ahead of us should we spawn a new dino?
		/// <summary>
		/// Entities attached from "attach_to_me" and "world_info". Die destroys them, and
		/// UpdateVisibility treats index 0 specially when there is an alternate mesh.
		/// </summary>
		private List<Entity> _AttachedEntities = new List<Entity>();
		private bool _TargetedByMeteor = false;
		private DinoEffectComponent _EffectComp = null;
		private ParticleComponent _ParticleComp = null;
		private Transform _TransComp = null;
		/// <summary>
		/// From "special_grand_stego_death". On a fatal hit into the death state, every other
		/// DinoState is killed and all waves are stopped.
		/// </summary>
		private bool _BossDeathLogic = false;
		private bool _PendingDeath = false;
		/// <summary>
		/// The damage type of the fatal hit. OnDeath checks it against "mine" before awarding the
		/// close call.
		/// </summary>
		private string _KilledBy = null;
		/// <summary>
		/// Die stops this handle.
		/// </summary>
		public int PlayingSound = -1; // the handle of the sound currently playing

		/// <summary>
		/// OnHit adds each non-null type once.
		/// </summary>
		private List<string> _DamagedBy = new List<string>(); // what types has this dino been damaged by?
		
		public bool IsInvulnerable
		{
			get { return _IsInInvulnerableAnim; }
		}

		/// <summary>
		/// Counts every active effect, including ones that freeze immunity makes GetAdjustedSpeed
		/// ignore.
		/// </summary>
		public bool HasNegativeEffect
		{
			get { return _EffectComp.ActiveEffects.Count > 0; }
		}

		public int CurrentPathNode
		{
			get { return _CurrentPathNode; }
		}

		public string DinoType
		{
			get { return _DinoType; }
		}

		public string SpecialDinoType
		{
			get { return _SpecialDinoType; }
		}

		public List<Entity> AttachedEntities
		{
			get { return _AttachedEntities; }
		}

		/// <summary>
		/// For example, a height of 4 with a shrink multiplier of 0.5 gives 2 while shrunk.
		/// </summary>
		public float Height
		{
			get
			{
				// adjust height based on dino size
				if (IsShrunk)
				{
					return _Height * _ShrinkScaleMultiplier;
				}
				return _Height;
			}
		}

		public float Health
		{
			get { return _Health; }
		}

		public string AnimState
		{
			get { return _AnimState; }
		}

		/// <summary>
		/// A missing Transform is treated as "no live entity". IsStateInvalid and
		/// CalculateDistanceFromGoal depend on this test.
		/// </summary>
		public bool HasEntity
		{
			get { return Parent.As<Transform>() != null; }
		}

		public int SpawnAheadDist
		{
			get { return _SpawnAheadDist; }
		}

		public int WaveNum
		{
			get { return _WaveNum; }
			set { _WaveNum = value; }
		}

		public int CoinsToDrop
		{
			get { return _CoinsToDrop; }
			set { _CoinsToDrop = value; }
		}

		public string CardAward
		{
			get { return _CardAward; }
			set { _CardAward = value; }
		}

		public bool IsAbducted
		{
			get { return _CarriedBy != null; }
		}

		public bool IsBeingKnockedBack
		{
			get { return _IsInKnockback; }
		}

		/// <summary>
		/// Ground position used for path logic. While carried it is the carrier's position, and
		/// during knockback it is already the landing point. Y is always zeroed.
		/// </summary>
		public Microsoft.Xna.Framework.Vector3 PathPosition
		{
			get 
			{
				Microsoft.Xna.Framework.Vector3 lPathPosition = _TransComp.Pos;
				if (IsAbducted)
				{
					lPathPosition = _CarriedBy.Pos;
				}
				else if (IsBeingKnockedBack)
				{
					lPathPosition = _KnockbackLandingPoint;
				}
				lPathPosition.Y = 0;
				return lPathPosition;
			}
		}

		public bool StealthMode
		{
			get { return _StealthMode; }
		}

		public bool FreezeImmunity
		{
			get { return _FreezeImmunity; }
		}

		public bool ShockImmunity
		{
			get { return _ShockImmunity; }
		}

		public bool TeleportImmunity
		{
			get { return _TeleportImmunity; }
		}

		public bool ShrinkImmunity
		{
			get { return _ShrinkImmunity; }
		}

		public bool TargetedByMeteor
		{
			get { return _TargetedByMeteor; }
			set { _TargetedByMeteor = value; }
		}

		/// <summary>
		/// Setting this directly does not re-evaluate the anim state; StartTeleport and
		/// StopTeleport do that as well.
		/// </summary>
		public bool Teleport
		{
			get { return _IsTeleporting; }
			set { _IsTeleporting = value; }
		}

		public bool IsShocked
		{
			get { return Parent.As<ShockComponent>() != null; }
		}
		
		public bool IsShrunk
		{
			get { return Parent.As<ShrinkComponent>() != null; }
		}

		public float ShrinkScaleMultiplier
		{
			get { return _ShrinkScaleMultiplier; }
		}
		
		public float ShrinkAnimSpeed
		{
			get { return _ShrinkAnimSpeed; }
		}

		public string SoundSpecies
		{
			get { return _SoundSpecies; }
		}

		/// <summary>
		/// Used as a predicate to remove dead or detached dinos before targeting. Health at exactly
		/// 0 already counts as invalid.
		/// </summary>
		public static bool IsStateInvalid(DinoState dino)
		{
			return ((dino == null) || !dino.HasEntity || (dino.Health <= 0));
		}

		public static bool IsStealth(DinoState dino)
		{
			return ((dino != null) && (dino.StealthMode == true));
		}

		/// <summary>
		/// Does not check validity itself; ChooseValidTarget removes invalid entries before using
		/// it.
		/// </summary>
		public static bool IsNonStealth(DinoState dino)
		{
			return ((dino != null) && !dino.StealthMode && !dino.IsInvulnerable);
		}

		public static bool IsNotInvulnerable(DinoState dino)
		{
			return (!DinoState.IsStateInvalid(dino) && !dino.IsInvulnerable);
		}
		
		/// <summary>
		/// Changes the caller's list in place by removing invalid dinos and sorting what remains.
		/// It returns the first entry that passes the stealth rule, or null. With canTargetStealth,
		/// stealthed dinos are allowed but invulnerable ones are still skipped.
		/// </summary>
		public static DinoState ChooseValidTarget(ref List<DinoState> aListOfTargets, Comparison<DinoState> aSortMethod, bool canTargetStealth = false)
		{
			DinoState lChosenDino = null;
			
			// erase any invalid dinos from the list before we do other stuff
			aListOfTargets.RemoveAll(DinoState.IsStateInvalid);
			
			// must be at least TWO entries, else why are we sorting?
			if ((aListOfTargets.Count > 1) && (aSortMethod != null))
			{
				// sort according to caller specified function
				aListOfTargets.Sort(aSortMethod);
			}
			// An empty list after removal gives null.
			if (aListOfTargets.Count > 0)
			{
				if (!canTargetStealth)
				{
					lChosenDino = aListOfTargets.Find(DinoState.IsNonStealth);
				}
				else
				{
					lChosenDino = aListOfTargets.Find(DinoState.IsNotInvulnerable);
				}
				Logger.Assert((lChosenDino == null) || !DinoState.IsStateInvalid(lChosenDino), "Choosing an invalid dino to target!");
			}
			
			return lChosenDino;
		}

		/// <summary>
		/// Reads every tuning value from the creation data passed to the base class. Fields not
		/// mentioned in the data keep the initializer values above as defaults.
		/// </summary>
		public DinoState(Entity e, string data)
			: base(e, data)
		{
			_CreationData.SafeGet("walk_speed", ref _DefaultWalkSpeed);
			// Has to follow the read above so the current speed starts at the configured default.
			_CurrentWalkSpeed = _DefaultWalkSpeed;
			
			_CreationData.SafeGet("knockback_speed", ref _DefaultKnockbackSpeed);
			_CreationData.SafeGet("knockback_height_multiplier", ref _DefaultKnockbackHeightMultiplier);
			_CreationData.SafeGet("bbq_threaten_distance", ref _BbqThreatenDistance);

			_CreationData.SafeGet("health", ref _MaxHealth);
			// Health starts full, so this must follow the "health" read.
			_Health = _MaxHealth;
			_CreationData.SafeGet("explosion_node", ref _ExplosionNode);
			_CreationData.SafeGet("death_particle", ref _DeathParticle);
			_CreationData.SafeGet("height", ref _Height);

			_CreationData.SafeGet("special_grand_stego_death", ref _BossDeathLogic);
			_CreationData.SafeGet("phase", ref _Phase);
			_CreationData.SafeGet("type", ref _DinoType);
			_CreationData.SafeGet("special_type", ref _SpecialDinoType);
			_CreationData.SafeGet("second_form", ref _SecondForm);

			_CreationData.SafeGet("spawn_ahead_dist", ref _SpawnAheadDist);

			_CreationData.SafeGet("turn_function_x_scale", ref _TurnFunctionXScale);
			_CreationData.SafeGet("turn_function_y_scale", ref _TurnFunctionYScale);

			_CreationData.SafeGet("shrink_size_multiplier", ref _ShrinkScaleMultiplier);
			
			_CreationData.SafeGet("shrink_anim_speed", ref _ShrinkAnimSpeed);

			_CreationData.SafeGet("min_dist_for_straightaway", ref _MinDistForStraightaway);

			_CreationData.SafeGet("has_alternate_mesh", ref _HasAlternateMesh);

			_CreationData.SafeGet("shock_immunity", ref _ShockImmunity);
			_CreationData.SafeGet("freeze_immunity", ref _FreezeImmunity);
			_CreationData.SafeGet("teleport_immunity", ref _TeleportImmunity);
			_CreationData.SafeGet("shrink_immunity", ref _ShrinkImmunity);

			_CreationData.SafeGet("stealth_mode", ref _StealthMode);

			_CreationData.SafeGet("sound_species", ref _SoundSpecies);

			// For example, {"fire": 2.0} doubles every "fire" hit in OnHit. The assert requires an
			// object of name-to-number pairs.
			JsonData lDamageTypeMultipliers = null;
			if (_CreationData.SafeGet("damage_type_multipliers", ref lDamageTypeMultipliers))
			{
				Logger.Assert(lDamageTypeMultipliers.IsObject, "Expecting a \"damage_type_multipliers\" to be in the format { \"damage_type_1\": <damage_multiplier>, ... }");
				foreach (string lType in ((IDictionary)lDamageTypeMultipliers).Keys)
				{
					_DamageTypeMultipliers.Add(lType, (float)lDamageTypeMultipliers[lType]);
				}
			}
		}

		/// <summary>
		/// Caches sibling components, places the dino at the start of the path and chooses its
		/// first state. It then builds attachments, registers its sound species and computes its
		/// first goal distance. It indexes _HealthBars[0], so at least one billboard must exist.
		/// </summary>
		public override void Init()
		{
			_HealthBars = Parent.AsAll<OgreBillboardComponent>();
			_HealthBarWidth = _HealthBars[0].GetWidth();
			SetHealthBarsVisible(false);

			_EffectComp = Parent.As<DinoEffectComponent>();
			_ParticleComp = Parent.As<ParticleComponent>();
			_TransComp = Parent.As<Transform>();

			// Places the dino at the world position of the first path point.
			_TransComp.Pos = LevelState.Instance.GridToPos(LevelState.Instance.Path[0]);

			OgreEntityComponent ogreEntity = Parent.As<OgreEntityComponent>();

			// Set before SetAnimState because a "check_corner" initial state calls CheckCorner,
			// which reads Path[CurrentPathNode].
			_CurrentPathNode = 1;
			SetAnimState(ChooseInitialAnimState());
			UpdateVisibility();

			JsonData dataPacket = null;
			if (_CreationData.SafeGet("attach_to_me", ref dataPacket))
			{
				for (int i = 0; i < dataPacket.Count; i++)
				{
					Utils.AttachmentsHelper(dataPacket[i], ref _AttachedEntities, ogreEntity, Parent);
				}
			}

			JsonData worldData = null;
			// Per-world attachments, looked up by the current world's key under "world_info".
			if (_CreationData.Contains("world_info") &&
				_CreationData["world_info"].SafeGet(GameState.Instance.CurrentWorld, ref worldData) &&
				worldData.SafeGet("attached_items", ref dataPacket))
			{
				// choose randomly from an array of arrays
				if (dataPacket.Count > 0 && dataPacket[0][0].IsArray)
				{
					// When the first entry's first element is itself an array, the list holds
					// alternative attachment sets and one is picked at random. For example, [[a,
					// b], [c]] yields either [a, b] or [c].
					dataPacket = dataPacket[Utils.RandomInt(0, dataPacket.Count)];
				}
				
				for (int i = 0; i < dataPacket.Count; i++)
				{
					Utils.AttachmentsHelper(dataPacket[i], ref _AttachedEntities, ogreEntity, Parent);
				}
			}
			
			// Paired with RemoveDino in Die.
			DinoSoundManager.Instance.AddDino(_SoundSpecies);
			
			// Fills _CurBBQDist so GetDistanceFromGoal is valid before the first Update.
			CalculateDistanceFromGoal();
		}

		/// <summary>
		/// Clears the goal distance and destroys attached entities that still have a Transform. It
		/// also unregisters the sound species added in Init and stops the tracked sound.
		/// </summary>
		public void Die()
		{
			_CurBBQDist = float.MaxValue;
			foreach (Entity lEntity in _AttachedEntities)
			{
				if (!lEntity.IsNull && lEntity.As<Transform>() != null)
				{
					Game.Instance.DestroyEntity(lEntity);
				}
			}
			DinoSoundManager.Instance.RemoveDino(_SoundSpecies);
			Interop.StopSound (PlayingSound);
		}

		public void OnAnimationEnded(string asAnimName)
		{
			// called by the client when an animation's ended
			if (_TriggerMethod == "on_finish_anim")
			{
				// An "on_finish_anim" trigger is checked first, so a death state with that trigger
				// advances to its queued state instead of calling OnDeath.
				SetAnimState(_QueuedAnim);
			}
			else if (_AnimState == DEATH_ANIM_STATE)
			{
				OnDeath();
			}
		}

		public void SetTargetPathNode(int aiTargetNode)
		{
			_CurrentPathNode = aiTargetNode;
		}

		public string ChooseInitialAnimState()
		{
			// pick an initial animation state
			string lAnimState = "walk";  //default animation state
			// Reads "starting_anim_state". It is either a plain state name or a weighted list.
			// When the key is absent, the result is "walk".
			JsonData justInitData = null;
			if (_CreationData.SafeGet("starting_anim_state", ref justInitData))
			{
				if (justInitData.IsString) // plain text
				{
					lAnimState = (string)justInitData;
				}
				else if (justInitData.IsArray)
				{
					// assume its in format [ {"anim_name", <weight>}, {"anim_name", <weight>}, ...]
					
					// sum weights
					float lWeightSum = 0;
					// The first pass sums the weights, after asserting that each entry is a [name,
					// number] pair.
					for (int i = 0; i < justInitData.Count; ++i)
					{
						Logger.Assert(justInitData[i].IsArray && (justInitData[i].Count == 2) && justInitData[i][0].IsString && justInitData[i][1].IsNumeric, string.Format("{0} is improper format.  Expected something like [\"anim_name\", 1.0]", justInitData[i].ToJson(true)));
						lWeightSum += (float)justInitData[i][1];
					}

					// Rolls with the level's random source. For example, [["walk", 3], ["run", 1]]
					// sums to 4. A roll of 3.5 leaves 0.5 after walk, then -0.5 after run, so
					// "run" is chosen.
					float lChosenWeight = Utils.RandomFloat(0, lWeightSum, LevelState.Instance.LevelRandom);
					
					for (int i = 0; i < justInitData.Count; ++i)
					{
						lChosenWeight -= (float)justInitData[i][1];
						if (lChosenWeight <= 0)
						{
							lAnimState = (string)justInitData[i][0];
							break;
						}
					}
				}
			}
			
			return lAnimState;
		}

		/// <summary>
		/// Switches to a named state from "anim_states". It resets the previous state's speed,
		/// trigger and flag values, then applies the new state's config. The config can cover
		/// immunities, particles, messages, waves, mesh, components, spawns, sequencing and the
		/// clip. It may recurse through CheckStatusAnimState or an already-met health trigger.
		/// </summary>
		public void SetAnimState(string asAnimState)
		{
			// Re-entering the current state neither reapplies its config nor resets its timers.
			if (_AnimState == asAnimState)
			{
				return;  // already in this state
			}

			// A null or unknown state name only logs a warning; the current state and all its
			// values stay as they were.
			if (!AnimStateExists(asAnimState))
			{
				if (asAnimState == null)
				{
					Logger.Warn("Can't change to a null anim state!");
				}
				else if (_CreationData.Contains("anim_states"))
				{
					Logger.Warn("Couldn't find anim named " + asAnimState + " for dino of type " + _DinoType);
				}
				else
				{
					Logger.Warn("Couldn't find anims section for dino of type " + _DinoType);
					
				}
				return;
			}
			
			Logger.Trace(_DinoType + ": Changing anim state from " + _AnimState + " to " + asAnimState);
			_AnimState = asAnimState;

			// The resets below keep the old state's triggers, thresholds and speed from leaking
			// into the new one.
			_StateDuration = 0;
			_CurrentWalkSpeed = _DefaultWalkSpeed;

			// make sure we clear out our queued anim state stuff
			_AnimSpeedMultiplier = 1.0f;
			_MaxStateDuration = -1;
			_StateMoveDist = -1;
			_DistFromGoalForStateChange = -1;
			_HealthToChangeState = -1;
			_TriggerMethod = null;
			_TriggerMessage = null;
			_QueuedAnim = null;

			string lNewAnimName = null;
			bool lbLoopAnim = false;
			bool lbStartParticles = false;
			bool lbStopParticles = false;
			bool lbRestartAnim = false;

			bool lbNewAnimNames = false;
			_IsStatusEffect = false;
			_IsInInvulnerableAnim = false;

			// Remembered so that leaving an uninterruptible state can re-check statuses that were
			// held off meanwhile.
			bool lbLastStateWasUninterruptible = _IsAnimUninterruptible;
			_IsAnimUninterruptible = false;

			_PreventRotationAndMovement = false;

			JsonData animState = _CreationData["anim_states"][asAnimState];
			// Each state must be an object. Its "phase" persists into later states that do not set
			// their own.
			Logger.Assert(animState.IsObject, "Anim state not in proper format.  Expected {\"anim_name\": <name>}");
			animState.SafeGet("phase", ref _Phase);
			animState.SafeGet("anim_name", ref lNewAnimName);
			animState.SafeGet("loop", ref lbLoopAnim);
			// Leaves the default speed set above when the state has no "move_speed".
			animState.SafeGet("move_speed", ref _CurrentWalkSpeed);
			animState.SafeGet("is_status_effect", ref _IsStatusEffect);
			animState.SafeGet("is_uninterruptible", ref _IsAnimUninterruptible);
			animState.SafeGet("prevent_rotation_and_movement", ref _PreventRotationAndMovement);
			animState.SafeGet("should_restart_same_anim", ref lbRestartAnim);
			animState.SafeGet("invulnerable", ref _IsInInvulnerableAnim);

			// Status states leave _ReturnAnim alone, so after a knockback or stun the dino goes
			// back to its last normal state or that state's "after_interrupt".
			if (!_IsStatusEffect)
			{
				_ReturnAnim = asAnimState;
				animState.SafeGet("after_interrupt", ref _ReturnAnim);
			}

			// this doesnt make sense... but this names a "return to my initial animation state" fake anim name
			// that ends up only being useful when we use uninterruptible anims to interrupt other anims (some sort of weird interrupt chain, maybe?)
			if (_ReturnAnim == "initial_anim")
			{
				// "initial_anim" is replaced by a fresh pick, which may differ from the state the
				// dino started in.
				_ReturnAnim = ChooseInitialAnimState();
			}

			bool lbSetStealthMode = false;
			// Finding any immunity or stealth key in the state is enough to make towers retarget,
			// even when the value does not change.
			lbSetStealthMode = animState.SafeGet("shock_immunity", ref _ShockImmunity) ? true : lbSetStealthMode;
			lbSetStealthMode = animState.SafeGet("freeze_immunity", ref _FreezeImmunity) ? true : lbSetStealthMode;
			lbSetStealthMode = animState.SafeGet("teleport_immunity", ref _TeleportImmunity) ? true : lbSetStealthMode;
			lbSetStealthMode = animState.SafeGet("shrink_immunity", ref _ShrinkImmunity) ? true : lbSetStealthMode;
			lbSetStealthMode = animState.SafeGet("stealth_mode", ref _StealthMode) ? true : lbSetStealthMode;

			if (lbSetStealthMode)
			{
				NotifyTargetingChange();
			}

			if (_ParticleComp != null)
			{
				// When both flags are set, starting takes precedence over stopping.
				animState.SafeGet("start_particles", ref lbStartParticles);
				animState.SafeGet("stop_particles", ref lbStopParticles);
				if (lbStartParticles)
				{
					_ParticleComp.Start();
				}
				else if (lbStopParticles)
				{
					_ParticleComp.StopFade();
				}
			}

			if (animState.Contains("send_message"))
			{
				JsonData lMessages = animState["send_message"];
				//this should be either a string or a object (type name, extra data)
				if (lMessages.IsString)
				{
					// A string sends a message with no data. An object sends one message per key,
					// with that key's value as the data.
					Parent.SendMessage((string)lMessages);
				}
				else
				{
					Logger.Assert(lMessages.IsObject, "Invalid message data given! " + lMessages.ToJson());
					foreach (string msg in ((IDictionary)lMessages).Keys)
					{
						Parent.SendMessage(msg, lMessages[msg]);
					}
				}
			}

			bool lbTriggerNextWave = false;
			// The next wave starts only when the key is present and true.
			if (animState.SafeGet("trigger_next_wave", ref lbTriggerNextWave))
			{
				if (lbTriggerNextWave)
				{
					LevelState.Instance.Spawner.StartNextWave(false);
				}
			}

			// The visibility refresh runs only when the state mentions "use_alternate_mesh".
			if (animState.SafeGet("use_alternate_mesh", ref _UseAlternateMesh))
			{
				UpdateVisibility();
			}

			animState.SafeGet("anim_speed", ref _AnimSpeedMultiplier);
			// Applies the new multiplier together with any active effects.
			UpdateAnimSpeed();
			
			if (animState.Contains("add_components"))
			{
				EntityManager.AddComponentsFromConfig(Parent._iId, animState["add_components"].ToJson());
			}

			if (animState.Contains("spawn_dinos"))
			{
				JsonData lbSpawnDinosFromSky = null;
				// With "spawn_from_sky", the drop config is stamped with this dino's wave number
				// and handed to DinoDropper. Otherwise the new dinos appear at this dino's
				// position.
				if (animState.SafeGet("spawn_from_sky", ref lbSpawnDinosFromSky) && lbSpawnDinosFromSky != null)
				{
					lbSpawnDinosFromSky["wave_num"] = _WaveNum;
					DinoDropper.DropMultipleDinosFromConfig(animState["spawn_dinos"], lbSpawnDinosFromSky);
				}
				else
				{
					// The optional "spawned_dino_knockback" is a [min, max] pair. Without it,
					// spawned dinos get a knockback distance of 0.
					float minSpawnKnockback = 0;
					float maxSpawnKnockback = 0;
					if (animState.Contains("spawned_dino_knockback"))
					{
						minSpawnKnockback = (float)animState["spawned_dino_knockback"][0];
						maxSpawnKnockback = (float)animState["spawned_dino_knockback"][1];
					}

					SpawnDinos(animState["spawn_dinos"], minSpawnKnockback, maxSpawnKnockback);
				}
			}

			// Called after the resets above so the trigger values it writes survive.
			PrepareSequencingInfo(animState);

			// add phase to the anim name, if needed
			if (_Phase != null && lNewAnimName != null)
			{
				// For example, "walk_{0}" with phase "2" plays "walk_2".
				lNewAnimName = string.Format(lNewAnimName, _Phase);
			}

			if (lNewAnimName != null)
			{
				// assume all new anim playing should override the current uninterruptible anim playing
				// dont reset the current animation
				if (_CurrentPlayingAnim != lNewAnimName || lbRestartAnim)
				{
					// The clip is restarted only when its name changes or
					// "should_restart_same_anim" is set.
					_CurrentPlayingAnim = lNewAnimName;
					Parent.As<OgreEntityComponent>().PlayAnim(lNewAnimName, lbLoopAnim);
				}
			}

			if (lbLastStateWasUninterruptible && !_IsAnimUninterruptible)
			{
				// CheckStatusAnimState returned early while the old state was uninterruptible.
				// Running it now applies any knockback, shock, stun or teleport that started
				// meanwhile.
				CheckStatusAnimState();
			}
			
			// handle incoming queued anim state changes from last time
			// if we have low enough health and we have a queued state to get to, do that now-ish
			if (_Health > 0 && _QueuedAnim != null && _Health <= _HealthToChangeState)
			{
				// A "health_left" state entered when health is already low moves on at once. For
				// example, a threshold of 50 with health at 30 jumps straight to the queued state.
				SetAnimState(_QueuedAnim);
			}
		}

		/// <summary>
		/// For each type and count in aDinosList, creates that many "dinos/&lt;type&gt;" entities
		/// at this position and facing. Each copies the path node, facing and wave number, and is
		/// knocked back a random distance in the given range. The wave's remaining count grows by
		/// each count.
		/// </summary>
		private void SpawnDinos(JsonData aDinosList, float afMinKnockback = 0, float afMaxKnockback = 0)
		{
			DinoWave lDinoWave = LevelState.Instance.Spawner.GetWave(WaveNum);

			foreach (string lDinoType in ((IDictionary)aDinosList).Keys)
			{
				string lTypeName = "dinos/" + lDinoType;
				string lSpawnedDinoName = "(unknown dino type)";
				int lNumToSpawn = (int)aDinosList[lDinoType];
				for (int j = 0; j < lNumToSpawn; j++)
				{
					Entity lNewDino = Game.Instance.CreateEntityFromType(lTypeName);
					Transform lNewDinoTransform = lNewDino.As<Transform>();
					lNewDinoTransform.Pos = Parent.As<Transform>().Pos;
					lNewDinoTransform.Rot = Parent.As<Transform>().Rot;

					// copy over some of our state stuffs to the new dino
					DinoState lNewDinoState = lNewDino.As<DinoState>();
					// The private fields of the new instance are written directly, which the class
					// allows for its own type.
					lNewDinoState._CurrentPathNode = this.CurrentPathNode;
					lNewDinoState._FacingAngle = this._FacingAngle;
					lNewDinoState._WaveNum = _WaveNum;
					lSpawnedDinoName = lNewDinoState._DinoType;
					// A positive distance moves the new dino back toward the start of the path;
					// see Knockback.
					lNewDinoState.Knockback(Utils.RandomFloat(afMinKnockback, afMaxKnockback));
				}
				if (!lDinoWave.DinosRemaining.ContainsKey(lSpawnedDinoName))
				{
					lDinoWave.DinosRemaining[lSpawnedDinoName] = lNumToSpawn;
				}
				else
				{
					lDinoWave.DinosRemaining[lSpawnedDinoName] += lNumToSpawn;
				}
			}
		}

		/// <summary>
		/// Requires a non-null name and an "anim_states" section that contains it.
		/// </summary>
		private bool AnimStateExists(string asAnimState)
		{
			// make sure this anim state is ok to go into
			return asAnimState != null && _CreationData.Contains("anim_states") && _CreationData["anim_states"].Contains(asAnimState);
		}

		private void PrepareSequencingInfo(JsonData data)
		{
			// prep some data for this anim state, if needed
			JsonData justSequenceTypeData = null;
			// "sequence_type" is either a bare trigger name or [name, value]. For example,
			// ["timed_anim", 2.5] leaves the state after 2.5 seconds.
			data.SafeGet("sequence_type", ref justSequenceTypeData);

			// A state with no "next_state" gets no trigger, since SetAnimState has already cleared
			// the trigger fields.
			if (data.SafeGet("next_state", ref _QueuedAnim))
			{
				if (_QueuedAnim == "initial_anim")
				{
					_QueuedAnim = ChooseInitialAnimState();
				}

				// A next state without a sequence type fails this assert.
				Logger.Assert(justSequenceTypeData != null, "Must supply sequence_type for an animation to have a next state! " + data.ToJson());
				if (justSequenceTypeData.IsString) // just the plain text
				{
					_TriggerMethod = (string)justSequenceTypeData;
				}
				else
				{
					Logger.Assert(justSequenceTypeData.IsArray && justSequenceTypeData[0].IsString, "Invalid sequence_type! " + justSequenceTypeData.ToJson());
					_TriggerMethod = (string)justSequenceTypeData[0];
				}

				// "on_finish_anim", "on_reach_corner" and unknown names need no value; only the
				// five names below read one.
				switch (_TriggerMethod)
				{
				case "on_message":
					_TriggerMessage = (string)justSequenceTypeData[1];
					break;
				case "timed_anim":
					_MaxStateDuration = (float)justSequenceTypeData[1];
					break;
				case "travel_dist":
					_StateMoveDist = (float)justSequenceTypeData[1];
					break;
				case "dist_to_goal":
					_DistFromGoalForStateChange = (float)justSequenceTypeData[1];
					break;
				case "health_left":
					_HealthToChangeState = (float)justSequenceTypeData[1];
					break;
				}
			}
			else if (justSequenceTypeData != null)
			{
				// we got a sequencing type, but no next state, what gives?
				Logger.Warn("No next state set for " + _AnimState + " to go to with sequencing info: " + justSequenceTypeData.ToJson());
			}

			// logic for determining the next state given this state's anim... I think we should expand this to be general though!
			if (_AnimState == "check_corner")
			{
				// A "check_corner" state always replaces the queued state with a choice between
				// rolling and walking. When it advances still depends on its sequence_type.
				_QueuedAnim = CheckCorner();
			}
		}

		private string CheckCorner()
		{
			// see if we should roll or walk around the corner (in the roll/walk anim state)
			Microsoft.Xna.Framework.Vector3 cornerPos = LevelState.Instance.GridToPos(LevelState.Instance.Path[CurrentPathNode]);
			// Uses the path point the dino is currently heading for.
			Microsoft.Xna.Framework.Vector3 toCorner = cornerPos - _TransComp.Pos;
			float distToCorner = toCorner.Length();
		
			// With the default of 2, a corner 1.5 units away gives "walk" and one 5 units away
			// gives "start_roll". Exactly 2 counts as too close.
			if (!((cornerPos - _TransComp.Pos).Length() > _MinDistForStraightaway))
			{
				return "walk"; // too close to corner, walk over it
			}
		
			return "start_roll";
		}

		/// <summary>
		/// Advances one frame in this order: stun countdown, status check, timers, a timed trigger,
		/// movement and rotation, goal distance, the approach sound, then the distance-to-goal
		/// trigger. A state change partway through affects the steps after it in the same frame.
		/// </summary>
		public override void Update(float t, float dt)
		{
			if (_PendingDeath)
			{
				OnDeath();
				return;
			}

			// The countdown stops once the value drops below zero, so a stun of 0 or less is
			// treated as no stun.
			if (_StunTime >= 0)
			{
				_StunTime -= dt;
			}

			// Re-evaluated every frame while in a status state so the dino leaves it, for example
			// when the stun time runs out.
			if (_IsStatusEffect)
			{
				CheckStatusAnimState();
			}

			_Lifetime += dt;

			_StateDuration += dt;
			// The timed trigger fires once _StateDuration passes the limit. SetAnimState then
			// resets the limit to -1.
			if (_MaxStateDuration >= 0 && _StateDuration > _MaxStateDuration)
			{
				if (_QueuedAnim != null)
				{
					SetAnimState(_QueuedAnim);
				}
			}
				
			// Movement and turning happen only while the path exists and the node index lies
			// inside it. The assert expects node 0 never to be current.
			if (LevelState.Instance.Path != null && CurrentPathNode < LevelState.Instance.Path.Length)
			{
				Logger.Assert(CurrentPathNode > 0, "Path node should be at least 1 to represent the first path segment: " + CurrentPathNode);
				Move(dt);
				UpdateRotation(dt);
			}

			CalculateDistanceFromGoal();
			// For example, a base of 3 with 3 steaks left gives 3 + 2 = 5 units.
			float lfDynamicBBQThreatenDistance = _BbqThreatenDistance + (LevelState.Instance.NumSteaksLeft - 1) * 1.0f;

			if (GetDistanceFromGoal() < lfDynamicBBQThreatenDistance)
			{
				DinoSoundManager.Instance.ApproachBbq(_SoundSpecies);
			}

			// A threshold of 0 or less never fires this trigger.
			if (_DistFromGoalForStateChange > 0 && _QueuedAnim != null)
			{
				if (GetDistanceFromGoal() <= _DistFromGoalForStateChange)
				{
					SetAnimState(_QueuedAnim);
				}
			}
		}

		/// <summary>
		/// Unwraps engine animation notices. Any other message type is treated as an event name, so
		/// messages such as "death" or an "on_message" trigger name work directly.
		/// </summary>
		public override void HandleMessage(Message msg)
		{
			switch (msg.MessageType)
			{
			case "AnimationEnded":
				OnAnimationEnded((string)msg.Data["anim_name"]);
				break;
			case "AnimationEvent":
				HandleEvent((string)msg.Data["event_name"]);
				break;
			default:
				HandleEvent(msg.MessageType);
				break;
			}
		}

		public void HandleEvent(string asEventName)
		{
			// called by the client when a custom anim event was triggered
			if (asEventName == "camera_shake")
			{
				// Handled independently of the checks below, so one event can both shake the
				// camera and change state.
				Game.Instance.DoCameraShake();
			}

			// "death" takes priority over a matching "on_message" trigger.
			if (asEventName == "death")
			{
				OnDeath();
			}
			else if (_TriggerMethod == "on_message" && _TriggerMessage == asEventName)
			{
				if (_QueuedAnim != null)
				{
					SetAnimState(_QueuedAnim);
				}
			}
		}

		/// <summary>
		/// Turns the dino toward a weighted blend of the path's direction near it. The current
		/// segment has weight 1, and neighboring segments behind and ahead lose weight with path
		/// distance. For example, offsets of 0 (weight 1) and π/2 (weight 0.5) blend to
		/// (0.5·π/2)/1.5 = π/6 added to the facing.
		/// </summary>
		public void UpdateRotation(float dt, bool forceRotation = false)
		{
			if (_PreventRotationAndMovement && !forceRotation)
			{
				return;
			}

			LevelState lLevelState = LevelState.Instance;

			Vector3 originalPos = _TransComp.Pos;

			// Both arrays are indexed by path node. Segments the recursion never reaches keep
			// weight 0 and add nothing.
			float[] lWeights = new float[lLevelState.Path.Length];
			float[] lAngles = new float[lLevelState.Path.Length];

			for (int i = 0; i < lWeights.Length; i++)
			{
				lWeights[i] = 0.0f;
				lAngles[i] = 0.0f;
			}

			// The first call starts at the segment behind and walks toward the start of the path.
			// The second starts at the current segment and walks toward the goal.
			RotateRecursiveHelper(CurrentPathNode - 1, originalPos, 0, ref lWeights, ref lAngles);
			RotateRecursiveHelper(CurrentPathNode, originalPos, 0, ref lWeights, ref lAngles);

			float totalAngle = 0;
			float totalWeight = 0;
			for (int i = 0; i < lWeights.Length; i++)
			{
				totalWeight += lWeights[i];
				totalAngle += lWeights[i] * lAngles[i];
			}

			if (totalWeight > 0)
			{
				totalAngle = _FacingAngle + totalAngle / totalWeight;
				FaceTowardAngle(totalAngle);
			}
		}

		/// <summary>
		/// Records the weight and angle offset for one segment, then recurses to the next one in
		/// the same direction until a weight reaches 0 or the index leaves 1 to Path.Length - 1.
		/// afPrevDist carries the path distance from the dino accumulated so far.
		/// </summary>
		private void RotateRecursiveHelper(int aiPathNodeNumber, Vector3 aLastPoint, float afPrevDist, ref float[] aWeights, ref float[] aAngles)
		{
			LevelState lLevelState = LevelState.Instance;

			// Segments at or after the current one are walked toward the goal, and earlier ones
			// toward the start.
			Boolean dirSign = (aiPathNodeNumber >= CurrentPathNode);

			if (aiPathNodeNumber < lLevelState.Path.Length && aiPathNodeNumber > 0)
			{
				Vector3 prev = lLevelState.GridToPos(lLevelState.Path[aiPathNodeNumber-1]);
				Vector3 final = lLevelState.GridToPos(lLevelState.Path[aiPathNodeNumber]);

				// Going forward, the distance grows by the gap from the last point to this
				// segment's start. Going backward, it grows by the gap to this segment's end.
				// Either way the total is measured along the path from the dino.
				float curDist = afPrevDist;

				if (dirSign)
				{
					// heading towards the finish
					curDist += (prev - aLastPoint).Length();
				}
				else
				{
					// heading towards the start
					curDist += (final - aLastPoint).Length();
				}

				// The current segment always gets full weight. Its angle is measured from the
				// dino's own position, and the distance restarts at 0 for the segments that
				// follow.
				if (aiPathNodeNumber == CurrentPathNode)
				{
					aWeights[aiPathNodeNumber] = 1.0f;

					prev = aLastPoint;
					curDist = 0.0f;
				}
				else
				{
					aWeights[aiPathNodeNumber] = WeightCalc(curDist);
				}

				if(aWeights[aiPathNodeNumber] > 0)
				{
					aAngles[aiPathNodeNumber] = GetFacingAngleDiff(prev, final);

					// Going forward, this segment's start is passed on, so the next segment adds
					// this segment's length. Going backward, its end is passed on.
					RotateRecursiveHelper(aiPathNodeNumber + (dirSign ? 1 : -1), (dirSign ? prev : final), curDist, ref aWeights, ref aAngles);
				}
			}
		}

		private float GetFacingAngleDiff(Vector3 aPointPrev, Vector3 aPointFinal)
		{
			// Atan2(dx, dz) gives a heading where 0 points along +Z. The loops then wrap the
			// difference from the current facing into (-π, π]. For example, a raw difference of
			// 3π/2 becomes -π/2.
			float clockwiseDist = (float) System.Math.Atan2(aPointFinal.X - aPointPrev.X, aPointFinal.Z - aPointPrev.Z) - _FacingAngle;
			for(; clockwiseDist <= -(float)System.Math.PI; clockwiseDist += (float) System.Math.PI*2);
			for(; clockwiseDist > (float)System.Math.PI; clockwiseDist -= (float) System.Math.PI*2);
			return clockwiseDist;
		}

		/// <summary>
		/// Weight is 1 - Y·atan(X·dist), clamped to [0, 2]. With both scales at 1, distance 0 gives
		/// 1, distance 1 gives about 0.21, and from about 1.56 onward it gives 0. That ends the
		/// recursion.
		/// </summary>
		private float WeightCalc(float afDist)
		{
			// calculate the weight by doing some shit with arctangent
			return Math.Max(0f, Math.Min(2f, 1.0f - _TurnFunctionYScale * (float)Math.Atan(_TurnFunctionXScale * afDist)));
		}

		public void FaceTowardAngle(float afNewAngle)
		{
			_FacingAngle = afNewAngle;
			
			Transform lMyTransform = Parent.As<Transform>();
			// The facing is a rotation about the vertical axis.
			lMyTransform.Rot = Quaternion.CreateFromAxisAngle(Vector3.UnitY, _FacingAngle);
		}

		/// <summary>
		/// Moves the dino for one frame. Movement lock, being carried and knockback are checked in
		/// that order, and each replaces normal path walking. It also applies the "travel_dist" and
		/// "on_reach_corner" triggers.
		/// </summary>
		private void Move(float dt)
		{
			if (_PreventRotationAndMovement)
			{
				return;
			}
			
			if (IsAbducted)
			{
				_TransComp.Pos = _CarriedBy.Pos;
				return;
			}
			
			if (_IsInKnockback)
			{
				KnockbackMove(dt);
				return;
			}
				
			LevelState lLevelState = LevelState.Instance;
			
			bool lDidChangeGoal = false;
			
			Vector3 position = _TransComp.Pos;
			float distToMove = GetAdjustedSpeed() * dt;
			// A negative speed walks the path backwards; MoveAlongPath takes the size and the
			// direction separately.
			bool bMovingBackwards = distToMove < 0;
			distToMove = System.Math.Abs(distToMove);
			
			// "travel_dist" caps the step at the distance left. For example, 0.3 left with a 0.5
			// step moves 0.3 and changes state; otherwise the step is subtracted from what
			// remains.
			if (_TriggerMethod == "travel_dist" && _QueuedAnim != null && _QueuedAnim != _AnimState)
			{
				if (_StateMoveDist < distToMove)
				{
					distToMove = _StateMoveDist;
					lDidChangeGoal = true;
				}
				else
				{
					_StateMoveDist -= distToMove;
				}
			}
			
			// When reaching a corner should change state, MoveAlongPath is told to stop exactly at
			// the corner, and a change of path node marks the arrival.
			bool lbMightChangeStates = (_TriggerMethod == "on_reach_corner" && _QueuedAnim != null && _QueuedAnim != _AnimState);
			
			int priorPathNode = CurrentPathNode;
			Vector3 laMovedTo = MoveAlongPath(ref _CurrentPathNode, position, distToMove, bMovingBackwards, !lbMightChangeStates );
			
			if (lbMightChangeStates && priorPathNode != CurrentPathNode)
			{
				lDidChangeGoal = true;
			}
			
			// update our actual position
			_TransComp.Pos = laMovedTo;
			
			// Runs after the position write above, so the new state (for example "check_corner")
			// sees where the dino ended up.
			if (lDidChangeGoal)
			{
				SetAnimState(_QueuedAnim);
			}

		}

		/// <summary>
		/// Walks a point along the level path by a distance and updates the caller's node index by
		/// ref. It spends distance segment by segment and stops at either end of the path. For
		/// example, 1 unit short of Path[n] and moving 2.5 reaches Path[n], advances to n+1, and
		/// goes 1.5 toward Path[n+1].
		/// </summary>
		public static Vector3 MoveAlongPath(ref int aiNextPathNode, Vector3 position, float distToMove, bool movingBackwards = false, bool abCanMovePastCorner = true)
		{
			// Node 0 has no segment behind it to walk back along.
			if (movingBackwards && aiNextPathNode == 0)
			{
				return position;
			}

			LevelState lLevelState = LevelState.Instance;
			
			// Backwards, the target is the start of the current segment, Path[node-1]. The assert
			// requires the movement to stay in the ground plane.
			Vector3 vecToMoveTo = lLevelState.GridToPos(lLevelState.Path[aiNextPathNode + (movingBackwards ? -1 : 0)]);
			Logger.Assert(Math.Abs(vecToMoveTo.Y - position.Y) < 0.01f, "Should only be moving in the X and Z direction!");
			
			float distToChangeTargetGrid = (vecToMoveTo - position).Length();
			while ((movingBackwards ? aiNextPathNode >= 1 : aiNextPathNode < lLevelState.Path.Length) && distToMove >= distToChangeTargetGrid)
			{
				distToMove -= distToChangeTargetGrid;
				position = vecToMoveTo;
				
				// At the last point going forward, or at Path[0] going backward, the point stops
				// there without changing the node index.
				if (movingBackwards ? aiNextPathNode <= 1 : aiNextPathNode >= lLevelState.Path.Length - 1)
				{
					return position;
				}
				
				if (movingBackwards)
					--aiNextPathNode;
				else
					++aiNextPathNode;
				
				// Without permission to pass corners, any leftover distance is dropped so the
				// point rests exactly on the corner.
				if (!abCanMovePastCorner)
				{
					distToMove = 0;
				}
				
				
				vecToMoveTo = lLevelState.GridToPos(lLevelState.Path[movingBackwards ? aiNextPathNode - 1 : aiNextPathNode]);
				
				distToChangeTargetGrid = (vecToMoveTo - position).Length();
			}
			
			// The remaining distance is spent in a straight line toward the current target point.
			Vector3 delta = vecToMoveTo - position;
			delta.Normalize();
			position += distToMove * delta;
			
			return position;
		}
		
		/// <summary>
		/// Moves the dino one frame along its knockback. Ground position is interpolated between
		/// the fixed start and landing points by the planar distance still to go, and an arc is
		/// added on top. The flag is cleared on landing.
		/// </summary>
		private void KnockbackMove(float dt)
		{
			// The total length comes from the fixed endpoints, so the progress ratio below does
			// not drift as the dino moves.
			float totalKnockbackDistance = (_KnockbackLandingPoint - _KnockbackStartingPoint).Length();
			
			// planar distance to travel, used to determine how far along the parabola we've come
			Vector3 PlanarDelta = _KnockbackLandingPoint - _TransComp.Pos;
			PlanarDelta.Y = 0;
			float PlanarDistanceToMove = PlanarDelta.Length();
			PlanarDistanceToMove -= dt * _CurrentKnockbackSpeed;
			
			// check to see if landed
			if(PlanarDistanceToMove <= 0 || totalKnockbackDistance <= 0)
			{
				// Landing or a zero-length knockback snaps to the landing point and ends the
				// knockback.
				_TransComp.Pos = _KnockbackLandingPoint;
				_IsInKnockback = false;
			}
			else
			{
				// interper is used to figure out where in the bad boy we are
				float interper = PlanarDistanceToMove / totalKnockbackDistance;
				// For example, with a total of 4 and 3 still to go, the ratio is 0.75, giving 75%
				// start and 25% landing.
				Vector3 distanceToMove = (interper) * _KnockbackStartingPoint + (1.0f - interper) * _KnockbackLandingPoint;
				
				// offset y by parabola
				float yDelta = _CurrentKnockbackHeightMultiplier * (float)System.Math.Sqrt( 
					System.Math.Min(PlanarDistanceToMove, totalKnockbackDistance - PlanarDistanceToMove));
				// The height is the multiplier times the square root of the distance to the nearer
				// end. With a total of 4 it peaks at sqrt(2) times the multiplier at the midpoint
				// and reaches 0 at both ends.
				distanceToMove.Y += yDelta;
				
				// update actual position
				_TransComp.Pos = distanceToMove;
			}
		}

		/// <summary>
		/// Applies one hit and returns true only when it kills. A fatal hit leads to the second
		/// form, the death state or OnDeath. A surviving hit may fire the health trigger, resize
		/// the health bar, show a damage number, apply extra effects and flash.
		/// </summary>
		public bool OnHit(float fDamage, string asType, JsonData extraEffect = null, bool bDoDamageFlash = true)
		{
			// Dead dinos, including those still playing the death state, and invulnerable ones
			// ignore hits.
			if (_Health <= 0 || IsInvulnerable)
			{
				return false;
			}
			// Zero or negative damage counts only when an effect comes with it, and is then
			// treated as exactly 0.
			if (fDamage <= 0)
			{
				if (extraEffect == null) //do nothing if no damage and no effect
				{
					return false;
				}
				else
				{
					fDamage = 0;
				}
			}
			
			// damage multiplier for shrunk status
			if(IsShrunk)
			{
				// The shrink multiplier is applied first, then the type multiplier. For example,
				// 10 damage × 1.5 × 2 = 30.
				fDamage *= Parent.As<ShrinkComponent>().DamageMultiplier;
			}
			
			// damage multiplier for this dino type/wep type combo
			if (_DamageTypeMultipliers.ContainsKey(asType))
			{
				fDamage *= _DamageTypeMultipliers[asType];
			}
			
			Logger.Trace(String.Format("Dino damage to #{0} of {1} with {2}", Parent._iId, fDamage, extraEffect == null ? "null" : extraEffect.ToJson()));

			// A null type is not recorded.
			if (asType != null && !_DamagedBy.Contains(asType))
			{
				_DamagedBy.Add(asType);
			}

			bool wasKilled = false;
			_Health -= fDamage;
			if (_Health <= 0)
			{
				if (_SecondForm != null)
				{
					// The replacement takes over, and this dino is destroyed without OnDeath, so
					// it reports no kill.
					ChangeIntoSecondForm();
					return false;
				}
				else
				{
					_KilledBy = asType;
					wasKilled = true;
					// With a death state, health stays at or below 0 so later hits are ignored.
					// OnDeath then runs when that animation ends or a "death" event arrives.
					if (_CreationData.Contains("anim_states") && _CreationData["anim_states"].Contains(DEATH_ANIM_STATE))
					{
						SetAnimState(DEATH_ANIM_STATE);
						if (_CreationData.Contains("boss_death_sound"))
						{
							Interop.PlaySoundCue((string)_CreationData["boss_death_sound"]);
						}
						
						// hack for GSG's death anim, in case we kill it piecemeal.  Kill all other GSGs
						// in this level!
						if (_BossDeathLogic)
						{
							// Each other DinoState gets a "death" message, which HandleEvent turns
							// into OnDeath.
							DinoState[] dinosAlive = EntityManager.GetAllComponents<DinoState>();
							if (dinosAlive != null)
							{
								Message msg = new Message("death");
								foreach (DinoState d in dinosAlive)
								{
									if (d != this)
									{
										d.HandleMessage(msg);
									}
								}
							}
							
							// No further waves are necessary if the boss died early
							LevelState.Instance.Spawner.StopAllWaves();
						}
						
					}
					else
					{
						// Without a death state the dino dies at once and skips the health bar,
						// damage text, effects and flash below.
						OnDeath();
						return wasKilled;  //don't do shockwave and other junk!  
					}
				}
			}
			else if (_QueuedAnim != null && _Health <= _HealthToChangeState)
			{
				// A non-fatal hit that brings health down to the "health_left" threshold or below
				// advances the state.
				SetAnimState(_QueuedAnim);
			}

			SetHealthBarsVisible(true);
			if (!GameConfig.Instance.DINO_HEALTH_BARS_DISABLED)
			{
				// For example, health 25 of 100 with a bar width of 2 gives 0.5. Health below 0
				// clamps the width to 0.
				float lfHealthRatio = _Health / _MaxHealth;
				float lfHealthBarWidth = Math.Max(_HealthBarWidth * lfHealthRatio, 0.0f);
				_HealthBars[0].SetWidth(lfHealthBarWidth);
			}
			
			if (GameState.Instance.ShowDinoDamage)
			{
				// A text entity spawned at the dino's position shows the final damage after
				// multipliers.
				Entity lDinoDamageText = Game.Instance.CreateEntityFromType("level/vis_money");
				Transform lDOTrans = lDinoDamageText.As<Transform>();
				Vector3 newPosition = lDOTrans.Pos;
				newPosition = newPosition + Parent.As<Transform>().Pos;
				lDOTrans.Pos = newPosition;
				lDinoDamageText.As<OgreTextComponent>().Text = fDamage.ToString();
			}
			
			// dont do a flash for dead guys
			if (!wasKilled && extraEffect != null)
			{
				// On a killing hit the effects are skipped. Each top-level key is a component type
				// name, and its config sits under the same key.
				foreach (string key in ((IDictionary)extraEffect).Keys)
				{
					ApplyEffect(key, extraEffect);
				}
				CheckStatusAnimState();
			}

			if (bDoDamageFlash)
			{
				DinoEffectComponent lEffectComp = Parent.As<DinoEffectComponent>();
				if (lEffectComp != null)
				{
					// The flash runs even for a killing hit through the death state, unless the
					// caller turns it off.
					lEffectComp.DoImpact();
				}
			}
			
			return wasKilled;
		}

		public void ApplyEffect(string asEffectType, JsonData aEffectConfig)
		{
			// special case cant apply shock again / multiple shrinks!
			switch (asEffectType)
			{
			// Adds the named effect component. Shock is skipped when already shocked or immune,
			// shrink only when immune, and slow is always added. Any other name is ignored.
			case "BelneFen.GameComponents.ShockComponent":
				if(!IsShocked && !_ShockImmunity)
				{
					EntityManager.AddComponentFromConfig(Parent, asEffectType, aEffectConfig[asEffectType]);
				}
				break;
			case "BelneFen.GameComponents.Dinos.ShrinkComponent":
				if(!ShrinkImmunity)
				{
					EntityManager.AddComponentFromConfig(Parent, asEffectType, aEffectConfig[asEffectType]);
				}
				break;
			case "BelneFen.GameComponents.Dinos.SlowComponent":
				EntityManager.AddComponentFromConfig(Parent, asEffectType, aEffectConfig[asEffectType]);
				break;
			}
		}

		public void SetVisible(bool abIsVisible)
		{
			_IsVisible = abIsVisible;
			UpdateVisibility();
		}

		public void UpdateVisibility()
		{
			//update visibility for the main mesh
			Parent.As<OgreEntityComponent>().SetVisible(!_UseAlternateMesh && _IsVisible);
			
			//update visibility for attached entities
			for(int i = 0; i < _AttachedEntities.Count; i++)
			{
				// Each attachment must have an OgreEntityComponent.
				OgreEntityComponent lOgreComp = _AttachedEntities[i].As<OgreEntityComponent>();
				Logger.Assert(lOgreComp != null, "No ogre entity for attached component in entity " + _AttachedEntities[i]._iId);
				
				bool lbAttachedVisibility = _IsVisible;
				// With an alternate mesh, attachment 0 shows only while the alternate is in use,
				// and every other attachment only while it is not. Hiding the dino hides all of
				// them.
				if(_IsVisible && _HasAlternateMesh)
				{
					lbAttachedVisibility = (_UseAlternateMesh == (i == 0));
				}
				
				lOgreComp.SetVisible(lbAttachedVisibility);
			}
		}

		public bool OnSnowballHit(RollingSnowball aSnowball)
		{
			// If "snowball_knockback" is defined, a non-zero value knocks the dino back, the
			// snowball explodes, and the dino is not picked up.
			float fKnockback = 0;
			if (_CreationData.SafeGet("snowball_knockback", ref fKnockback))
			{
				if (fKnockback != 0)
				{
					Knockback(fKnockback);
				}
				aSnowball.Explode();
				return false;
			}
			// Otherwise "picked_up_by_snowballs" decides, and defaults to true.
			bool bpickedup = true;
			_CreationData.SafeGet("picked_up_by_snowballs", ref bpickedup);
			return bpickedup;
		}

		public void Abduct(Transform aAbductor)
		{
			Logger.Assert(aAbductor != null, "Was passed an invalid transform to carry this dino!");
			// Cancels any knockback in progress so Move follows the carrier.
			_CarriedBy = aAbductor;
			_IsInKnockback = false;
		}

		public void StopAbduction()
		{
			_CarriedBy = null;
			// After being dropped, the path node is found again from the dino's grid position.
			Reorient(LevelState.Instance.PosToGridVector2(Parent.As<Transform>().Pos));
		}

		public void StartTeleport(TeleporterBehavior aTeleporter)
		{
			_TeleportedBy = aTeleporter;
			// The status check below switches to "teleport" if the dino defines it. StopTeleport's
			// check returns through _ReturnAnim.
			Teleport = true;
			this.CheckStatusAnimState();
		}

		public void StopTeleport()
		{
			_TeleportedBy = null;
			Teleport = false;
			this.CheckStatusAnimState();
		}

		public void Knockback(float afDistance)
		{
			Knockback(afDistance, _DefaultKnockbackSpeed, _DefaultKnockbackHeightMultiplier);
		}

		/// <summary>
		/// Pushes the dino along the path and starts the knockback arc. A positive distance moves
		/// it back toward the start, and a negative one toward the goal. The path node is updated
		/// immediately to the landing segment.
		/// </summary>
		public void Knockback(float afDistance, float afKnockbackSpeedOverride, float afKnockbackHeightMultiplierOverride)
		{
			// Can't be knocked back if we're already being knocked back or carried
			if (_IsInKnockback || IsAbducted)
			{
				return;
			}

			_CurrentKnockbackSpeed= afKnockbackSpeedOverride;
			_CurrentKnockbackHeightMultiplier = afKnockbackHeightMultiplierOverride;
			
			// PathPosition has Y set to 0, so the arc starts from the ground.
			int fromNode = CurrentPathNode;
			_KnockbackStartingPoint = PathPosition;
			_KnockbackLandingPoint = DinoState.MoveAlongPath(ref _CurrentPathNode, _KnockbackStartingPoint, (float)Math.Abs(afDistance), afDistance > 0);

			_IsInKnockback = true;
			CheckStatusAnimState();
		}

		public void Stun(float afTimeToStun)
		{
			// The longest stun wins. For example, 0.5 s during a remaining 1 s leaves 1 s.
			this._StunTime = Math.Max(this._StunTime, afTimeToStun);
			this.CheckStatusAnimState();
		}

		/// <summary>
		/// Sets the path node from a grid position that must sit on a row or column center. It
		/// scans segments and takes the first aligned segment that contains the point or ends at
		/// its cell.
		/// </summary>
		public void Reorient(Microsoft.Xna.Framework.Vector2 aGridPos)
		{
			// mesh bad, is on a couple cells on the path for some reason, let me fix it..
			int lPosX = (int)(aGridPos.X + 0.5f);
			// Rounds to the nearest cell. For example, (3.0, 4.4) gives column 3 exactly, but row
			// 4 is not exact.
			int lPosY = (int)(aGridPos.Y + 0.5f);
			bool lIsCorrectColumn = Math.Abs(aGridPos.X - lPosX) < 0.001f;
			bool lIsCorrectRow = Math.Abs(aGridPos.Y - lPosY) < 0.001f;
			
			Logger.Assert(lIsCorrectColumn || lIsCorrectRow, String.Format("Dino #{0} is not near the center of a path square! {1}", Parent._iId, aGridPos));
			
			for (int i = 1; i < LevelState.Instance.Path.Length; i++)
			{
				Microsoft.Xna.Framework.Point lLastPoint = LevelState.Instance.Path[i-1];
				Microsoft.Xna.Framework.Point lCurPoint = LevelState.Instance.Path[i];
				
				bool foundPathPoint;
				// For example, (3, 4.4) lies on segment (3,2)→(3,6) because 2 > 4.4 and 6 > 4.4
				// disagree, so the node becomes that segment's end index.
				if (lIsCorrectColumn && lLastPoint.X == lPosX && lCurPoint.X == lPosX)
				{
					if (lIsCorrectRow && (lLastPoint.Y == lPosY || lCurPoint.Y == lPosY))
						foundPathPoint = true;
					else
						foundPathPoint = (lLastPoint.Y > aGridPos.Y) != (lCurPoint.Y > aGridPos.Y);
				}
				else if (lIsCorrectRow && lLastPoint.Y == lPosY && lCurPoint.Y == lPosY)
				{
					if (lIsCorrectColumn && (lLastPoint.X == lPosX || lCurPoint.X == lPosX))
						foundPathPoint = true;
					else
						foundPathPoint = (lLastPoint.X > aGridPos.X) != (lCurPoint.X > aGridPos.X);
				}
				else
				{
					foundPathPoint = false;
				}
				
				if (foundPathPoint)
				{
					_CurrentPathNode = i;
					return;
				}
			}
			Logger.Assert(false, String.Format("Couldn't find where dino #{0} is on the path! {1}", Parent._iId, aGridPos));
		}

		/// <summary>
		/// Picks the state a status calls for, in the order teleport, knockback, shock, stun. A
		/// status with no matching state in the config is passed over. With no status, a dino in a
		/// status state goes back to _ReturnAnim. Otherwise it asks for the current state, which
		/// SetAnimState ignores.
		/// </summary>
		public void CheckStatusAnimState()
		{
			// SetAnimState calls this again when the dino leaves an uninterruptible state.
			if (_IsAnimUninterruptible)
			{
				return;
			}
			
			string lAnimState = _AnimState;
			if (_IsTeleporting && AnimStateExists("teleport"))
			{
				lAnimState = "teleport";
			}
			else if (_IsInKnockback && AnimStateExists("knockback"))
			{
				lAnimState = "knockback";
			}
			else if (IsShocked && AnimStateExists("shock"))
			{
				lAnimState = "shock";
			}
			else if (_StunTime > 0 && AnimStateExists("stun"))
			{
				lAnimState = "stun";
			}
			else if (_IsStatusEffect)
			{
				lAnimState = _ReturnAnim;
			}
			SetAnimState(lAnimState);
		}

		private void NotifyTargetingChange()
		{
			// tell towers to retarget this dino, as its targetability may have changed!
			TowerBase[] lTowers = EntityManager.GetAllComponents<TowerBase>();
			// Each tower gets "retarget_dinos" with {"dino": <entity id>}.
			if (lTowers != null)
			{
				JsonData lMessageData = new JsonData(JsonType.Object);
				lMessageData["dino"] = Parent._iId;
				foreach (TowerBase lTower in lTowers)
				{
					lTower.Parent.SendMessage("retarget_dinos", lMessageData);
				}
			}
		}

		public void SetHealthBarsVisible(bool visible)
		{
			// With health bars turned off in the config, hiding still goes through but showing is
			// refused.
			if (GameConfig.Instance.DINO_HEALTH_BARS_DISABLED) {
				if (visible) {
					return;
				} //if setting visible on health bars that are disabled, do not enable health bars

			}
			for (int i = 0; i < _HealthBars.Length; i++)
			{
				_HealthBars[i].SetVisible(visible);
			}
		}

		/// <summary>
		/// Creates the given entity type at this dino's ground position and rotation. It copies the
		/// rewards, path node, facing, lifetime and wave number, and adds one to the wave's
		/// remaining count for the new type.
		/// </summary>
		private DinoState SpawnDinoFromMe(string dinoType)
		{
			Logger.Assert(dinoType != null, "Must have dino type specified!");
			Entity newDino = Game.Instance.CreateEntityFromType(dinoType);
			Transform newTransform = newDino.As<Transform>();
			Vector3 newPosition = Parent.As<Transform>().Pos;
			newPosition.Y = 0;
			newTransform.Pos = newPosition;
			newTransform.Rot = Parent.As<Transform>().Rot;

			DinoState newState = newDino.As<DinoState>();
			newState.CoinsToDrop = this.CoinsToDrop;
			newState.CardAward = this.CardAward;
			newState._CurrentPathNode = this.CurrentPathNode;
			newState._FacingAngle = this._FacingAngle;
			newState._Lifetime = this._Lifetime;
			newState._WaveNum = _WaveNum;

			DinoWave lDinoWave = LevelState.Instance.Spawner.GetWave(WaveNum);
			if (!lDinoWave.DinosRemaining.ContainsKey(newState._DinoType))
			{
				// An untracked type gets an entry of 0 before the increment.
				lDinoWave.DinosRemaining[newState._DinoType] = 0;
			}
			lDinoWave.DinosRemaining[newState._DinoType] += 1;

			return newState;
		}

		public void ChangeIntoSecondForm()
		{
			Logger.Assert(_SecondForm != null, "Must have second form specified!");
			// The new form is counted before this dino's count is lowered below.
			DinoState newDino = SpawnDinoFromMe(_SecondForm);

			DinoWave lDinoWave = LevelState.Instance.Spawner.GetWave(WaveNum);
			Logger.Assert(lDinoWave.DinosRemaining.ContainsKey(_DinoType), "Transforming dino of type that the wave isn't tracking! " + _DinoType);
			lDinoWave.DinosRemaining[_DinoType] -= 1;
			
			// Avatars and the teleporter are told of the swap so they can move their references to
			// the new dino.
			Avatar.ApplyToAllAvatars(delegate(Avatar x)
			                         {
				x.OnDinoChangeForm(this, newDino);
			});

			if (_TeleportedBy != null)
			{
				_TeleportedBy.OnDinoChangeForm(this, newDino);
			}

			// A burst plays at this position and the entity is destroyed. No OnDeath runs, so no
			// coins or treasure are awarded here.
			Entity lBloodBurst = Game.Instance.CreateEntityFromType(_DeathParticle);
			lBloodBurst.As<ParticleComponent>().Start();
			lBloodBurst.As<Transform>().Pos = Parent.As<Transform>().Pos;
			Game.Instance.DestroyEntity(Parent);
		}

		private bool CheckSpecialBossDeathLogic()
		{
			// Only special boss logic for ones being tracked by the spawner (ex. the Gargantosaurus minis aren't,
			// so ignore those)
			if (LevelState.Instance.Spawner.IsActive)
			{
				// Returns false while the spawner is active. Otherwise it returns true only when
				// no pending dinos remain or all of them are this dino's type.
				return false;
			}
			Dictionary<string, int> pendingDinos = LevelState.Instance.Spawner.GetAllPendingDinosToKill();
			int numDifferentDinos = pendingDinos.Keys.Count;
			
			// must kill all remaining dinos at once
			if (numDifferentDinos > 1 || (numDifferentDinos == 1 && !pendingDinos.ContainsKey(_DinoType) ))
			{
				return false;
			}
			
			return true;
		}

		public void OnDeath()
		{
			// Health -1 makes IsStateInvalid true for this dino from now on.
			_Health = -1;
			// When there is no game or the game is over, only the tutorial below is notified.
			if (Game.Instance != null && !Game.Instance.IsGameOver)
			{
				PlayerStateLevel.Instance.OnDinoDied(this);

				Entity lBloodBurst = Game.Instance.CreateEntityFromType(_DeathParticle);
				lBloodBurst.As<ParticleComponent>().Start();
				// The burst is placed at its template position offset by what FindNode returns for
				// _ExplosionNode.
				lBloodBurst.As<Transform>().Pos = lBloodBurst.As<Transform>().Pos + Parent.As<OgreEntityComponent>().FindNode(_ExplosionNode);

				Interop.PlaySoundCue("dino_death");

				// This dino's type must still be counted in its wave.
				DinoWave lDinoWave = LevelState.Instance.Spawner.GetWave(WaveNum);
				Logger.Assert(lDinoWave.DinosRemaining.ContainsKey(_DinoType), "Killing dino of type that the wave isn't tracking! " + _DinoType);
				lDinoWave.DinosRemaining[_DinoType] -= 1;

				// dinos spawning stuff when they die
				JsonData custom = null;
				// Death spawns are created before the wave and last-dino checks, so they count as
				// remaining dinos and keep the wave going and the treasure away.
				if (_CreationData.SafeGet("spawn_dinos_on_death", ref custom))
				{
					// Each spawned child is added to the wave count through SpawnDinoFromMe.
					foreach (string dinoType in ((IDictionary)custom).Keys)
					{
						int creationNum = (int)custom[dinoType];
						for (int numToCreate = 0; numToCreate < creationNum; ++numToCreate)
						{
							SpawnDinoFromMe("dinos/" + dinoType);
						}
					}
				}

				// See if we're the last dino alive in the wave
				if (lDinoWave.TotalDinosRemaining == 0)
				{
					// Wave killed "bonus", increments based on how many consecutive waves have been killed
					CoinsToDrop = lDinoWave.GetBonusForLastInWave(CoinsToDrop);
					// Runs only when this was the wave's last counted dino. The wave bonus
					// replaces CoinsToDrop and the wave may hand out a card.
					CardAward = lDinoWave.GetCardForLastInWave();
					LevelState.Instance.OnWaveDestroyed(WaveNum);
				}

				// The last dino alive means spawning has finished and the spawner counts none
				// remaining.
				bool lbLastDinoAlive = (!LevelState.Instance.StillSpawningDinos() && LevelState.Instance.Spawner.NumDinosRemaining == 0);
				{
					// NOTE: technically, the last alive dino might not be in the spawner's alive dino list
					// if it was killed offscreen.  But we can only kill dinos onscreen, so this scenario can't happen
					// unless we've run out of lives, in which case we dont care anyhow.  Because this dino will roll offscreen => player death.

					if (lbLastDinoAlive)
					{
						string lTreasureToCreate = "level/treasure";
						
						// Any megacoins in the spawner switch to the other treasure type.
						if (LevelState.Instance.Spawner.TreasureMegaCoins > 0)
						{
							lTreasureToCreate = "level/treasure_for_megacoins";
						}

						Entity lNewTreasure = Game.Instance.CreateEntityFromType(lTreasureToCreate);

						TreasureBox lNewTreasureBox = lNewTreasure.As<TreasureBox>();

						int lnCompletionBonus = 0;
						// The key depends on steaks left, for example "3_steak_completion_bonus".
						// It stays 0 when the level config lacks it. For example, 5 dino coins +
						// 20 treasure coins + 10 bonus gives 35.
						Game.Instance.LevelConfig.SafeGet(string.Format("{0}_steak_completion_bonus", LevelState.Instance.NumSteaksLeft), ref lnCompletionBonus);
						lNewTreasureBox.TreasureBoxCoinsAwarded = CoinsToDrop + LevelState.Instance.Spawner.TreasureCoins + lnCompletionBonus;

						// On a level not yet beaten, the spawner's treasure card takes priority
						// and zeroes the box coins. Without one, the dino's card award goes in the
						// box.
						if (!PlayerProfile.Instance.HasBeatenCurrentLevel())
						{
							string lTreasureCard = LevelState.Instance.Spawner.TreasureCard;
							if (lTreasureCard == null)
							{
								// default to this guy if the dino is giving out a card award (the dino kill bonus)
								lNewTreasureBox.TreasureCardAward = CardAward;

								// NOTE: caller can (for now) override the box's card award if provided a specific one
								// We 0 out the box coins if its a treasure card award, but coins from dino kill bonuses
								// and completion bonuses still count (intended, I think! :p)
							}

							if (lTreasureCard != null)
							{
								lNewTreasureBox.TreasureCardAward = lTreasureCard;
								lNewTreasureBox.TreasureBoxCoinsAwarded = 0;
							}
						}

						// The treasure is placed on the ground under the dino.
						Vector3 lnPos = Parent.As<Transform>().Pos;
						lnPos.Y = 0;
						lNewTreasure.As<Transform>().Pos = lnPos;

						Game.Instance.KillLastDino();
					}
					else
					{
						// drop coins if we haven't gotten all of the coins
						DropCoins();
					}

					// A close call needs the last dino, dying within CLOSE_CALL_DISTANCE of the
					// goal with one steak left, and a kill not of type "mine".
					float fCloseCallDist = GameConfig.Instance.CLOSE_CALL_DISTANCE;
					if (lbLastDinoAlive && GetDistanceFromGoal() < fCloseCallDist && LevelState.Instance.NumSteaksLeft == 1 && _KilledBy != "mine")
					{
						PlayerProfile.Instance.SetProperty("close_call");
					}

					// This runs for every death that reaches this block, after the rewards above.
					Game.Instance.DestroyEntity(Parent);
				}
			}

			if (Tutorial.Instance != null)
			{
				Tutorial.Instance.OnDinoKilled();
			}
		}

		public Entity CreateDinoParts()
		{
			JsonData nDinoPartsList = null;
			// "dino_parts" is a single name or an array to pick from at random. Without it,
			// NullEntity is returned.
			if (_CreationData.SafeGet("dino_parts", ref nDinoPartsList))
			{
				string nDino = null;
				if (nDinoPartsList.IsString)
					nDino = (string)nDinoPartsList;
				else if (nDinoPartsList.IsArray)
					nDino = (string)nDinoPartsList[Utils.RandomInt(0, nDinoPartsList.Count)];

				if (nDino != null)
				{
					return Game.Instance.CreateEntityFromConfigPath("entities/dinos/parts/" + nDino);
				}
			}

			return Entity.NullEntity;
		}

		public void DropCoins()
		{
			// Coins drop only when the profile has unlocked coins from dinos. The drop lands on
			// the ground under the dino.
			if (CoinsToDrop > 0 && PlayerProfile.Instance.HasDoneEvent(PlayerEvents.CAN_GET_COINS_FROM_DINOS))
			{
				Vector3 dropPos = Parent.As<Transform>().Pos;
				dropPos.Y = 0;
				TreasureBox.DropCoinsSomewhere(CoinsToDrop, dropPos, "_coin_template");
			}
		}

		public float GetDistanceFromGoal()
		{
			return _CurBBQDist;
		}

		public void CalculateDistanceFromGoal()
		{
			// A missing node or entity marks the distance as unknown with float.MaxValue.
			if (CurrentPathNode < 0 || !HasEntity)
			{
				_CurBBQDist = float.MaxValue;
				return;
			}

			LevelState lLevelState = LevelState.Instance;
			Point decodedAheadPoint = lLevelState.Path[CurrentPathNode];
			Vector3 aheadPoint = lLevelState.GridToPos(decodedAheadPoint);

			Vector3 diff = aheadPoint - Parent.As<Transform>().Pos;
			diff.Y = 0;
			// Adds the planar gap to the next path point to the precomputed distance from that
			// point to the goal. For example, 1.5 + 12 = 13.5.
			_CurBBQDist = diff.Length() + lLevelState.DistToGoalAtPathPoint[CurrentPathNode];
		}

		/// <summary>
		/// Scales the state's walk speed by each active effect type only once, at its first listed
		/// instance. For example, two 0.5 slows of the same type give 0.5, while two of different
		/// types give 0.25.
		/// </summary>
		public float GetAdjustedSpeed()
		{
			float walkSpeed = _CurrentWalkSpeed;
			if (_EffectComp != null)
			{
				List<string> seenEffectTypes = new List<string>();
				
				// have to do it this way instead of by just multiplying 
				// because the fact that we're freeze immune can change over
				// the course of these calculations
				
				// to be sure, take the freeze immunity first to check for any
				// other freeze effects
				if (_FreezeImmunity)
				{
					// Freeze immunity pre-marks the "Snowflake Sentry Beam" effect type as seen,
					// so effects of that type are skipped.
					seenEffectTypes.Add("Snowflake Sentry Beam");
				}
				
				foreach (EffectMods lEffect in _EffectComp.ActiveEffects) {
					
					if (!seenEffectTypes.Contains(lEffect.EffectType))
					{
						walkSpeed *= lEffect.SpeedAdjust;
						
						seenEffectTypes.Add(lEffect.EffectType);
					}
					
				}
			}
			return walkSpeed;
		}

		public float GetAdjustedAnimSpeed()
		{
			// Uses the same once-per-type and immunity rule as GetAdjustedSpeed, starting from the
			// state's anim multiplier.
			float animSpeed = _AnimSpeedMultiplier;
			if (_EffectComp != null) 
			{
				List<string> seenEffectTypes = new List<string>();
				// have to do it this way instead of by just multiplying 
				// because the fact that we're freeze immune can change over
				// the course of these calculations
				
				// to be sure, take the freeze immunity first to check for any
				// other freeze effects
				if (_FreezeImmunity)
				{
					seenEffectTypes.Add("Snowflake Sentry Beam");
				}
				
				foreach (EffectMods lEffect in _EffectComp.ActiveEffects)
				{
					if (!seenEffectTypes.Contains(lEffect.EffectType))
					{
						animSpeed *= lEffect.AnimSpeedAdjust;
						
						seenEffectTypes.Add(lEffect.EffectType);
					}
				}
			}
			return animSpeed;
		}
			
		public void UpdateAnimSpeed()
		{
			// Walk speed is read afresh on every Move, but the model's anim speed only changes
			// here. That is why every state or effect change calls this.
			OgreEntityComponent lModel = Parent.As<OgreEntityComponent>();
			if (lModel != null)
				lModel.AnimSpeed = GetAdjustedAnimSpeed();
		}

		public void AddDinoEffect(EffectMods effect)
		{
			// Without an effect component the effect is dropped, but the anim speed is still
			// refreshed.
			if (_EffectComp != null) 
			{
				_EffectComp.ActiveEffects.Add(effect);
			}
			UpdateAnimSpeed();
		}

		public void RemoveDinoEffect(EffectMods effect)
		{
			if (_EffectComp != null)
			{
				_EffectComp.ActiveEffects.Remove(effect);
			}
			UpdateAnimSpeed();
		}
		
		/// <summary>
		/// Lists the entity types and packages a dino config refers to, from its "attach_to_me",
		/// "world_info" attachments, spawned dinos, parts, death particle, second form and sound
		/// package.
		/// </summary>
		public static string[] Load(string asType, string asData)
		{
			List<string> result = new List<string>();
			JsonData creationData = JsonMapper.ToObject(asData);
			
			//Attachments 
			JsonData dataPacket = null;
			if (creationData.SafeGet("attach_to_me", ref dataPacket))
			{
				Utils.LoadAttachedObjects(dataPacket, ref result);
			}
			
			JsonData worldData = null;
			// The current world's attachments are read only when there is at least one entry.
			if (creationData.Contains("world_info") &&
			    creationData["world_info"].SafeGet(GameState.Instance.CurrentWorld, ref worldData) &&
			    worldData.SafeGet("attached_items", ref dataPacket) && dataPacket.Count > 0)
			{
				// array of arrays, randomly choose one!
				if (dataPacket[0].Count == 0 || dataPacket[0][0].IsArray)
				{
					// Every alternative set is listed because Init chooses one at random only at
					// spawn time. An empty first entry is also treated as a list of sets here.
					for (int i = 0; i < dataPacket.Count; i++)
					{
						Utils.LoadAttachedObjects(dataPacket[i], ref result);
					}
				}
				else
				{
					Utils.LoadAttachedObjects(dataPacket, ref result);
				}
			}
			
			JsonData anims = null;
			if (creationData.SafeGet("anim_states", ref anims))
			{
				//Anim Components
				JsonData addCompData = null;
				JsonData lSpawnDinosComponents = null;
				// Spawned dino types are listed for every anim state.
				foreach (JsonData state in ((IDictionary)anims).Values)
				{
					state.SafeGet("add_components", ref addCompData);
					if (state.SafeGet("spawn_dinos", ref lSpawnDinosComponents))
					{
						foreach (string dinoType in ((IDictionary)lSpawnDinosComponents).Keys)
						{
							result.AddRange(EntityManager.LoadComponentsFromType("dinos/" + dinoType));
						}
					}
				}
			}
			
			JsonData parts = null;
			// Parts are listed whether they are given as a single name or as an array.
			if (creationData.SafeGet("dino_parts", ref parts))
			{
				if (parts.IsArray)
				{
					for (int i = 0; i < parts.Count; i++)
					{
						result.AddRange(EntityManager.LoadComponentsFromType("dinos/parts/" + (string)parts[i]));
					}
				}
				else if (parts.IsString) // plain text
				{
					result.AddRange(EntityManager.LoadComponentsFromType("dinos/parts/" + (string)parts));
				}
			}
			
			string deathPataticle = null;
			if (creationData.SafeGet("death_particle", ref deathPataticle))
			{
				result.AddRange(EntityManager.LoadComponentsFromType(deathPataticle));
			}
			
			// The same local is reused for the second form's type name.
			if (creationData.SafeGet("second_form", ref deathPataticle))
			{
				result.AddRange(EntityManager.LoadComponentsFromType(deathPataticle));
			}
			
			//SFX
			string lDinoSoundPackage = null;
			// The sound package name is added as given.
			if (creationData.SafeGet("sound_package", ref lDinoSoundPackage))
			{
				result.Add(lDinoSoundPackage);
			}
			
			return result.ToArray();
		}
	}
}
