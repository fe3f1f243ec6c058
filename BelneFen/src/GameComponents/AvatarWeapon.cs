using AresInterop;
using AresInterop.NativeComponents;
using LitJson;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace BelneFen.GameComponents
{
	/// <summary>
	/// Created when the avatar gets a ScriptConfig with the specified name in ctor.  Does nothing by default,
	/// but subclasses can override various methods to do their thing.  
	/// 
	/// @note: The avatar ScriptComponent needs to exist before this is created.  Be sure it's loaded before
	/// any subclass.
	/// </summary>
	public class AvatarWeapon : AresScriptComponent
	{
		/// <summary>
		/// The setter tears down Swarm clones before switching away, then rebuilds attachments,
		/// timers and sound loops through UpdateEquipment.
		/// </summary>
		public Powers EquippedWeapon
		{
			get
			{
				return _EquippedWeapon;
			}
			set
			{
				if (value != _EquippedWeapon
					|| value != Powers.None)
				{
					if (_EquippedWeapon == Powers.POWER_Swarm)
					{
						_Avatar.DestroyClones();
					}

					Interop.PlaySoundCue("powerup_start_sfx");
					_EquippedWeapon = value;
					UpdateEquipment();
				}
			}
		}

		public DinoState FocusedDino
		{
			get
			{
				return _FocusedDino;
			}
			set
			{
				if (value != _FocusedDino)
				{
					DinoState oldDino = _FocusedDino;
					_FocusedDino = value;
					UpdateFocusedDino(oldDino, value);
				}
			}
		}

		public DinoState CurrentDinoTarget
		{
			get
			{
				return _TargetDino;
			}
		}

		public bool IsDeployed
		{
			get { return (_Avatar.CurrentOrders == null); }
		}

		/// <summary>
		/// True only when the avatar has orders and they are not a chase of the currently focused
		/// dino. A deployed avatar (no orders) never counts as having lost its target.
		/// </summary>
		public bool NoLongerTargetingDino
		{
			get
			{
				return (_Avatar.CurrentOrders != null // Isn't deployed
					&& (_Avatar.CurrentOrders is Avatar.ChaseDinoOrder == false
						|| (_Avatar.CurrentOrders as Avatar.ChaseDinoOrder).TargetedDino != this.FocusedDino));
			}
		}

		/// <summary>
		/// This BaseComponent's type name is used to load it into the system.
		/// For a subclass, if needed, one can also provide the GetType().FullName() parameter.
		/// The ComponentRegistry will search for that exact name first.
		/// </summary>
		/// <param name="e">System-supplied parameter - the entity assigned to this component.</param>
		/// <param name="data">System-supplied parameter - special scriptdata supplied when it was loaded, as JSON.</param>
		public AvatarWeapon(Entity e, string data)
			: base(e, data)
		{
			_AttachedEntitiesForPowerUp = new Queue<Entity>();
			_AttachNodeName = string.Empty;
			_DinoArrow = Entity.NullEntity;
			_HiddenVestigialRock = Entity.NullEntity;

			// These flash defaults apply unless the creation data overrides them in the SafeGet
			// calls below.
			_FlashStartTimeSlow = 5.0f;
			_FlashStartTimeFast = 2.0f;
			_FlashDuration      = 0.1f;
			_FlashIntervalSlow  = 2.0f;
			_FlashIntervalFast  = 0.5f;
			
			PowerupSoundLoop = -1;
			_MinRotationSpeed = 360;
			_WeaponCooldown = 1.5f;
			_DefaultCooldown = 1.5f;
			_DefaultFireWarmupTime = 0.25f;
			_TotalBuildTime = 3.0f;
			_BuildTimeLeft = 0.3f;
			_WhirlwindExitDuration = 1.0f;

			_PossibleTargets = new List<DinoState>();
			_ProjectileSpawn = "";
			_whirlwindSoundLoop = -1;
			_gopherSwarmLoop = -1;

			// Get our node names.
			_CreationData.SafeGet("rotate_node", ref _RotateNode);
			_CreationData.SafeGet("min_rotation_speed", ref _MinRotationSpeed);
			_CreationData.SafeGet("projectile_spawn", ref _ProjectileSpawn);
			_CreationData.SafeGet("attach_node", ref _AttachNodeName);

			_CreationData.SafeGet("default_cooldown", ref _DefaultCooldown);
			_CreationData.SafeGet("fire_anim_delay", ref _DefaultFireWarmupTime);

			// UPD - add these to level files as needed; here to supply safe defaults.
			_CreationData.SafeGet("start_slow_flashing_at", ref _FlashStartTimeSlow);
			_CreationData.SafeGet("start_fast_flashing_at", ref _FlashStartTimeFast);
			_CreationData.SafeGet("length_of_flash", ref _FlashDuration);
			_CreationData.SafeGet("time_between_slow_flashes", ref _FlashIntervalSlow);
			_CreationData.SafeGet("time_between_fast_flashes", ref _FlashIntervalFast);
		}

		/// <summary>
		/// System-called on initialization of component.
		/// </summary>
		public override void Init() { 
			base.Init();

			_Avatar = Parent.As<Avatar>();

			var collider = Parent.As<SimpleCollidable>();
			// The collision volume feeds _PossibleTargets, so it must be subscribed before the
			// first Update can look for targets.
			collider.EnterCollision += new CollisionEventHandler(OnEnterCollision);
			collider.LeaveCollision += new CollisionEventHandler(OnLeaveCollision);

			// UpdateEquipment also resets warmup and cooldown. It runs here so the starting
			// weapon, which may be the plain rock, gets attached at load.
			_RemainingWarmupTime = _DefaultFireWarmupTime;
			UpdateEquipment();

			string temp = string.Empty;
			if (_CreationData.SafeGet("focused_dino_marker", ref temp))
			{
				_DinoArrow = Panels.Game.Instance.CreateEntityFromType(temp);
			}
		}

		public void Die()
		{
            // Unlisten to collision callbacks.
            var collider = Parent.As<SimpleCollidable>();
            // Removal uses a fresh delegate of the same method, which unsubscribes the handlers
            // added in Init.
            collider.EnterCollision -= new CollisionEventHandler(OnEnterCollision);
            collider.LeaveCollision -= new CollisionEventHandler(OnLeaveCollision);

            if (Panels.Game.Instance != null)
            {
                foreach (var entity in _AttachedEntitiesForPowerUp)
                {
                    Panels.Game.Instance.DestroyEntity(entity);
                }
            }
		}

		private void OnEnterCollision(uint aEntityId)
		{
			Entity potential = new Entity(aEntityId);
			var dino = potential.As<DinoState>();
			if (dino != null)
			{
				_PossibleTargets.Add(dino);
			}
		}

		private void OnLeaveCollision(uint aEntityId)
		{
			Entity potential = new Entity(aEntityId);
			DinoState dino = potential.As<DinoState>();
			if (dino != null)
			{
				_PossibleTargets.Remove(dino);

				if (dino == _TargetDino)
				{
					_TargetDino = null;
				}
			}
		}

		/// <summary>
		/// System-called each frame to update the component, if the Engine is told to update the component.
		/// </summary>
		/// <param name="t">Cumulative Game Time</param>
		/// <param name="dt">Time Delta between this and last call (i.e., how much game time elapsed this frame)</param>
		public override void Update(float t, float dt)
		{
			// Update the cooldown
			if (_NextFireTime > 0)
			{
				// The cooldown may go slightly negative by up to one frame's dt. The checks below
				// use <= 0, so that is harmless.
				_NextFireTime -= dt;
			}

			// Zeroing the timer makes the power-up block below expire the power this same frame.
			// For Whirlwind, the UpdateFlashing(0) call also starts the exit animation, because 0
			// is below the exit duration.
			if (Panels.Game.Instance.IsGameOver && EquippedWeapon != Powers.None)
			{
				_TimeLeftForPowerUp = 0;
				UpdateFlashing(0);
			}

			// Specialized handling for whirlwind, which is the only one for which you don't get to
			// focus a target.
			if (EquippedWeapon == Powers.POWER_Whirlwind)
			{
				FocusedDino = null;

				// Whirlwind fires straight away with no throw animation. It stops firing once the
				// exit animation has begun.
				if (_NextFireTime <= 0 && !_StartedWhirlwindExitAnim)
				{
					FindTarget();
					if (!DinoState.IsStateInvalid(_TargetDino))
					{
						FireAtDino(_TargetDino);
						// Cooldown is set only when a shot was actually fired, so an empty frame
						// retries on the next frame.
						_NextFireTime = _WeaponCooldown;
					}
				}
			}
			else
			{
				if (FocusedDino != null)
				{
					if (DinoState.IsStateInvalid(FocusedDino)
						|| this.NoLongerTargetingDino)
					{
						FocusedDino = null;
					}
				}

				if (IsDeployed)
				{
					FindTarget();

					if (_TargetDino != null)
					{
						// Warmup counts down only after the cooldown has finished. Passing
						// cooldown plus warmup to FaceTarget tells it how long it has to finish
						// turning before the shot.
						if (_NextFireTime <= 0 && _RemainingWarmupTime > 0)
						{
							_RemainingWarmupTime -= dt;
						}

						ProjectileTowerBehavior.FaceTarget(dt,
							Parent.As<OgreEntityComponent>(), _RotateNode,
							_TargetDino.Parent.As<Transform>(),
							_MinRotationSpeed, false, _NextFireTime + _RemainingWarmupTime, false);

						// If it's time to fire, then fire.
						if (_NextFireTime <= 0 && !_IsFiring)
						{
							// _IsFiring blocks a second throw until the throw animation ends or
							// the target is lost.
							FireProjectileAtNearestDino();
						}
					}
				}
				else
				{
					_IsFiring = false;
				}
			}

			// Update the power up timer
			if (_TimeLeftForPowerUp >= 0 && EquippedWeapon != Powers.None)
			{
				// This captures whether flashing had already begun before the decrement, so the
				// warning cue plays once, on the crossing frame. Example: slow = 5, time 5.02, dt
				// 0.05 gives 4.97, and the cue plays.
				bool startedFlashing = (_TimeLeftForPowerUp <= _FlashStartTimeSlow);
				_TimeLeftForPowerUp -= dt;

				// Plays flashing warning.
				if (!startedFlashing && _TimeLeftForPowerUp <= _FlashStartTimeSlow)
				{
					Interop.PlaySoundCue("powerup_begin_stop_sfx");
				}

				if (_TimeLeftForPowerUp <= 0)
				{
					if (EquippedWeapon == Powers.POWER_Swarm)
					{
						Interop.PlaySoundCue("gopher_swarm_stop_sfx");
						Interop.StopSound(_gopherSwarmLoop);
						_gopherSwarmLoop = -1;
					}

					// Read this before the setter below resets the weapon to None.
					bool wasWhirlwind = (EquippedWeapon == Powers.POWER_Whirlwind);

					EquippedWeapon = Powers.None;
					_Avatar.PowerUpConfig = null;

					// Whirlwind suspends the avatar's normal behaviour, so it resumes its orders,
					// or goes back to sentry if it has none.
					if (wasWhirlwind)
					{
						if (_Avatar.CurrentOrders != null)
						{
							_Avatar.CurrentOrders.Start();
						}
						else
						{
							_Avatar.StartSentry();
						}
					}
				}
				else
				{
					UpdateFlashing(dt);
				}
			}
		}

		/// <summary>
		/// Comparison for sorting in ascending distance to the goal, so the dino closest to the
		/// goal comes first. Ties return 0.
		/// </summary>
		public static int SortDinosByBBQDist(DinoState left, DinoState right)
		{
			float leftDist = left.GetDistanceFromGoal();
			float rightDist = right.GetDistanceFromGoal();

			if (leftDist < rightDist)
			{
				return -1;
			}

			if (leftDist > rightDist)
			{
				return 1;
			}

			return 0;
		}

		/// <summary>
		/// System-called for components that are subscribed to a specific Message.  
		/// </summary>
		public override void HandleMessage(AresInterop.Message msg)
		{
			switch (msg.MessageType)
			{
				case "AnimationEvent":
					OnAnimationEvent(msg.Data);
					break;
				case "AnimationEnded":
					OnAnimationEnded(msg.Data);
					break;
			}
		}

		private void OnAnimationEnded(JsonData data)
		{
			switch ((string)data["anim_name"])
			{
				case "throw1":
				case "throw2":
					// A throw that ends while no new throw has started returns to idle. Clearing
					// _IsFiring lets Update start the next throw.
					if (!_IsFiring)
					{
						Parent.As<Avatar>().PlayAnim("idle");
					}
					_IsFiring = false;
					break;
			}
		}

		private void UpdateFocusedDino(DinoState oldDino, DinoState newDino)
		{
			Logger.Trace("Change focus from " + (oldDino == null ? "null" : oldDino.Parent._iId.ToString())
				+ " to " + (newDino == null ? "null" : newDino.Parent._iId.ToString()));

			DinoState.IsStateInvalid(oldDino);

			if (!_DinoArrow.IsNull)
			{
				_DinoArrow.As<DinoReticle>().UpdateTarget(newDino);
			}
		}

		private void UpdateEquipment()
		{
			// Destroy any entities we're currently attached to.
			while (_AttachedEntitiesForPowerUp.Count > 0)
			{
				Entity toDestroy = _AttachedEntitiesForPowerUp.Dequeue();
				var oEC = toDestroy.As<OgreEntityComponent>();
				if (oEC != null)
				{
					Panels.Game.Instance.DestroyEntity(toDestroy);
				}
			}

			string weaponType = GetWeaponType();

			Entity ammo = Panels.Game.Instance.CreateEntityFromType(weaponType);
			var avatarAmmoOEC = ammo.As<OgreEntityComponent>();
	
			// State is reset before reading the config. A power whose config has no
			// power_up_duration keeps 0 and expires on the next Update.
			_TimeLeftForPowerUp = 0;
			_PowerUpReplacedMound = false;
			_WeaponCooldown = _DefaultCooldown;
			_StartedWhirlwindExitAnim = false;
			_NextFireTime = 0;
			_RemainingWarmupTime = _DefaultFireWarmupTime;

			// Update the cooldown
			JsonData powerUpConfig = PowerUp.GetPowerUpConfig(EquippedWeapon);
			if (powerUpConfig != null)
			{
				// Fetch data from the config.
				powerUpConfig.SafeGet("cooldown", ref _WeaponCooldown);
				powerUpConfig.SafeGet("power_up_duration", ref _TimeLeftForPowerUp);
				powerUpConfig.SafeGet("replace_mound", ref _PowerUpReplacedMound);
				powerUpConfig.SafeGet("exit_animation_duration", ref _WhirlwindExitDuration);
			}

			// Remove projectile component; avatar's just holding the object!
			EntityManager.RemoveEntityComponent<Projectile>(ammo._iId);

			avatarAmmoOEC.SetAttachPoint(Parent, _AttachNodeName);
			_AttachedEntitiesForPowerUp.Enqueue(ammo);

			// Hide the vestigial rock...
			if (!_HiddenVestigialRock.IsNull)
			{
				Panels.Game.Instance.DestroyEntity(_HiddenVestigialRock);
				_HiddenVestigialRock = Entity.NullEntity;
			}
			string rockType = GetWeaponType(Powers.None);
			// When a power-up replaces the rock, a hidden plain rock sits at the same attach node.
			// It is shown during the off-phases of the flash, so the avatar seems to revert
			// briefly.
			if (rockType != weaponType)
			{
				_HiddenVestigialRock = Panels.Game.Instance.CreateEntityFromType(rockType);
				// Remove projectile comp
				EntityManager.RemoveEntityComponent<Projectile>(_HiddenVestigialRock._iId);
				_HiddenVestigialRock.As<OgreEntityComponent>().SetAttachPoint(Parent, _AttachNodeName);
				_HiddenVestigialRock.As<OgreEntityComponent>().SetVisible(false);
			}
			else
			{
				_HiddenVestigialRock = Entity.NullEntity;
			}

			// Replace the base gopher with the new gopher.
			_Avatar.MoundEntity.As<OgreEntityComponent>().SetVisible(!_PowerUpReplacedMound);

			// Attach any additional decorations to his hands.
			JsonData extraEntityType = null;
			if (powerUpConfig != null && powerUpConfig.SafeGet("attached_items", ref extraEntityType))
			{
				// Each entry is a two-element array: the entity type, then the attach node on the
				// avatar.
				foreach (JsonData itemToAttach in extraEntityType)
				{
					// New item!
					string itemName = (string)itemToAttach[0];
					// Anim attach point
					string itemAttach = (string)itemToAttach[1];

					Entity anEntity = Panels.Game.Instance.CreateEntityFromType(itemName);
					var itemOEC = anEntity.As<OgreEntityComponent>();

					// make sure this is an OgreEntity before we use it.
					if (itemOEC != null)
					{
						itemOEC.SetAttachPoint(Parent, itemAttach);
						_AttachedEntitiesForPowerUp.Enqueue(anEntity);
					}
					else
					{
						Panels.Game.Instance.DestroyEntity(anEntity);
						Logger.Assert(itemOEC != null, "Couldn't find an OgreEntity for " + itemName);
					}
				}
			}

			// Play appropriate loop
			Interop.StopSound(_whirlwindSoundLoop);
			_whirlwindSoundLoop = -1;
			if (_EquippedWeapon == Powers.POWER_Whirlwind)
			{
				_whirlwindSoundLoop = Interop.PlaySoundCue("whirlwind_loop");
			}
			else if (_EquippedWeapon == Powers.POWER_Swarm)
			{
				_gopherSwarmLoop = Interop.PlaySoundCue("gopher_swarm_start_sfx");
			}
			else
			{
				Interop.StopSound(_whirlwindSoundLoop);
				_whirlwindSoundLoop = -1;
				Interop.StopSound(_gopherSwarmLoop);
				_gopherSwarmLoop = -1;
			}
		}

		private void UpdateFlashing(float dt)
		{
			// Whirlwind has no flashing. Instead it starts its exit animation and sound once less
			// than _WhirlwindExitDuration remains.
			if (EquippedWeapon == Powers.POWER_Whirlwind)
			{
				if (!_StartedWhirlwindExitAnim 
					&& _TimeLeftForPowerUp < _WhirlwindExitDuration)
				{
					_StartedWhirlwindExitAnim = true;
					_Avatar.PlayAnim("stop_whirlwind");
					Interop.StopSound(_whirlwindSoundLoop);
					Interop.PlaySoundCue("whirlwind_stop_sfx");
					_whirlwindSoundLoop = -1;

					// If we're whirlwinding, play the stop whirlwind animation.
					foreach (Entity whirlwindAnim in _AttachedEntitiesForPowerUp)
					{
						OgreEntityComponent whirlwindOEC = whirlwindAnim.As<OgreEntityComponent>();
						if (whirlwindOEC != null && whirlwindOEC.Name.StartsWith("Whirlwind Anim"))
						{
							whirlwindOEC.PlayAnim("whirlwind_end", false);
						}
					}
				}
			}
			else
			{
				if (_TimeLeftForPowerUp <= _FlashStartTimeSlow)
				{
					// The sign of _PowerUpFlashTimer encodes visibility: >= 0 is shown, and
					// negative down to -_FlashDuration is hidden. With the defaults this means 2 s
					// shown and 0.1 s hidden, or 0.5 s shown once 2 s or less remain.
					bool wasVisible = _PowerUpFlashTimer >= 0;

					_PowerUpFlashTimer -= dt;

					// The timer reloads only after a full hidden phase. Because the timer starts
					// at 0, the first frame in range begins with a hidden blink.
					if (!wasVisible && _PowerUpFlashTimer < -_FlashDuration)
					{
						// Reset the timer b/c we're flashing again!
						_PowerUpFlashTimer = _FlashIntervalSlow;

						// If we're in fast mode, take _PowerUpFlashTimer down by the fast-flash interval
						if (_TimeLeftForPowerUp <= _FlashStartTimeFast)
						{
							_PowerUpFlashTimer = _FlashIntervalFast;
						}
					}

					bool isVisible = _PowerUpFlashTimer >= 0;
					// Visibility changed 
					if (isVisible != wasVisible)
					{
						FlashPowerUp(isVisible);
					}
				}
			}
		}

		private void FlashPowerUp(bool abIsPowerUpVisible)
		{
			Avatar.AvatarVoidFunction visibilityUpdater = null;

			// Hide/show whatever we're attached to.
			foreach (Entity attached in _AttachedEntitiesForPowerUp)
			{
				attached.As<OgreEntityComponent>().SetVisible(abIsPowerUpVisible);
			}

			// Do this too.
			if (!_HiddenVestigialRock.IsNull)
			{
				// The hidden rock and the mound are inverted so that one of the two models is
				// always visible during the flash.
				_HiddenVestigialRock.As<OgreEntityComponent>().SetVisible(!abIsPowerUpVisible);
			}

			// Do this as well.
			if (_PowerUpReplacedMound)
			{
				_Avatar.MoundEntity.As<OgreEntityComponent>().SetVisible(!abIsPowerUpVisible);
			}

			// Reverse visibility conditions for roboGopher mode, since it's small and easier to see by not
			// flashing.
			if (EquippedWeapon == Powers.POWER_Swarm)
			{
				// Swarm applies the flash to every avatar, each one using its own weapon
				// component's attached items.
				visibilityUpdater = (Avatar avatar) =>
				{
					avatar.FlashRoboGopher(abIsPowerUpVisible);

					// Robo gophers count as attached items.
					AvatarWeapon weaponComponent = avatar.Parent.As<AvatarWeapon>();
					foreach (var attachedItem in weaponComponent._AttachedEntitiesForPowerUp)
					{
						attachedItem.As<OgreEntityComponent>().SetVisible(abIsPowerUpVisible);
					}
				};

				// Hide/show all avatar gophers (including computer controlled ones).
				Avatar.ApplyToAllAvatars(visibilityUpdater);
			}
		}

		private string GetWeaponType()
		{
			return GetWeaponType(EquippedWeapon);
		}

		private static string GetWeaponType(Powers aPower)
		{
			// This default rock type is used when the power has no config or its config has no
			// "projectile" entry.
			string projectileType = "avatar/avatar_rock";

			JsonData powerUpConfig = PowerUp.GetPowerUpConfig(aPower);
			if (powerUpConfig != null)
			{
				powerUpConfig.SafeGet("projectile", ref projectileType);
			}

			return projectileType;
		}

		private void OnAnimationEvent(JsonData data)
		{
			switch ((string)data["event_name"])
			{
				case "rock_throw":
				case "rock_throw2":
					// Fix target solution; we might have a gap in time between
					// firing start and the animation (and hence event), so best to get a fresher target in that case.
					if (DinoState.IsStateInvalid(_FireAtDino))
					{
						FindTarget();

						// Record target, z'like.
						_FireAtDino = _TargetDino;
					}

					// Fire at our target.
					FireAtDino(_FireAtDino);
					break;
			}
		}

		/// <summary>
		/// Call to create a rock and set it on a trajectory towards the given dino.
		/// </summary>
		/// <param name="targetDino"></param>
		public void FireAtDino(DinoState targetDino)
		{
			// Is it a valid target?
			if (DinoState.IsStateInvalid(targetDino))
			{
				return;
			}

			Transform dinoTransform = targetDino.Parent.As<Transform>();
			Logger.Assert(dinoTransform != null, "Invalid dino state doesn't have a transform!");

			Interop.PlaySoundCue("basic_fire");

			// Create the rock
			// Get the gopher's position and face it towards the dino
			string weaponType = GetWeaponType();
			Entity rockEnt = Panels.Game.Instance.CreateEntityFromType(weaponType);
			var rockTransform = rockEnt.As<Transform>();
			var projectileComp = rockEnt.As<Projectile>();

			var gopherEOC = Parent.As<OgreEntityComponent>();
			// The spawn point is the avatar's _ProjectileSpawn node. The direction to the dino is
			// normalized so that only the rotation depends on it.
			Vector3 rockPos = gopherEOC.FindNode(_ProjectileSpawn);

			projectileComp.Target = targetDino;
			rockTransform.Pos = rockPos;

			Vector3 rockDir = dinoTransform.Pos - rockPos;
			rockDir.Normalize();

			rockTransform.RotateToDir(rockDir);
		}

		private void FaceObject(Vector3 targetPos)
		{
			_Avatar.FaceObject(targetPos);
		}

		private void RotateTowardsObject(Vector3 targetPos, float dt)
		{
			_Avatar.RotateTowardsObject(targetPos, dt);
		}

		/// <summary>
		/// Finds the closest dino as a target and sets it in _TargetDino.
		/// </summary>
		public void FindTarget()
		{
			// The sorted nearest-to-goal choice is the base target. Whirlwind then replaces it
			// with a random candidate, and a focused dino overrides it only while still valid and
			// in range.
			_TargetDino = DinoState.ChooseValidTarget(ref _PossibleTargets, SortDinosByBBQDist, true);

			if (_TargetDino == null && _IsFiring)
			{
				_IsFiring = false;
				Parent.As<Avatar>().PlayAnim("idle");
			}

			if (EquippedWeapon == Powers.POWER_Whirlwind)
			{
				if (_PossibleTargets.Count > 0)
				{
					_TargetDino = _PossibleTargets[Utils.RandomInt(0, _PossibleTargets.Count)];
				}
			}
			else  if (FocusedDino != null)
			{
				// Use the focused dino if you have one.
				if (!DinoState.IsStateInvalid(FocusedDino)
					&& _PossibleTargets.Contains(FocusedDino))
				{
					_TargetDino = FocusedDino;
				}
				else
				{
					// Focus is dropped once the focused dino becomes invalid or leaves range.
					FocusedDino = null;
				}
			}
		}

		/// <summary>
		/// Finds the closest dino to the tower for a valid target, then fires at it.
		/// </summary>
		protected void FireProjectileAtNearestDino()
		{
			// This only starts the throw and its cooldown. The projectile itself is spawned later
			// by the rock_throw animation event.
			FindTarget();
			if (_TargetDino == null)
			{
				// If there's no dino, don't do anything!
				return;
			}

			// Record target, z'like.
			_FireAtDino = _TargetDino;

			// Reset the cooldowns
			_NextFireTime = _WeaponCooldown;
			_RemainingWarmupTime = _DefaultFireWarmupTime;
			_IsFiring = true;

			// Initiate the power attack
			Parent.As<Avatar>().PlayAnim("throw");
		}

		/// <summary>
		/// Collects component types to preload: the default rock, plus the focus marker when the
		/// data names one.
		/// </summary>
		private static string[] Load(string asType, string asData)
		{
			var data = JsonMapper.ToObject(asData);

			List<string> toLoad = new List<string>();
			toLoad.AddRange(EntityManager.LoadComponentsFromType("avatar/avatar_rock"));

			string amarker = null;
			if (data.SafeGet("focused_dino_marker", ref amarker))
			{
				toLoad.AddRange(EntityManager.LoadComponentsFromType(amarker));
			}

			return toLoad.ToArray();
		}

		private Queue<Entity> _AttachedEntitiesForPowerUp;
		private string _AttachNodeName;

		private Entity _DinoArrow;
		private Entity _HiddenVestigialRock;

		private Avatar _Avatar;
		private Powers _EquippedWeapon;
		private DinoState _FocusedDino;
		private bool _PowerUpReplacedMound;
		private float _PowerUpFlashTimer;
		private bool _IsFiring;
		public float _NextFireTime;
		private float _RemainingWarmupTime;
		private DinoState _TargetDino;
		private DinoState _FireAtDino;

		private float _TimeLeftForPowerUp;
		private float _FlashStartTimeSlow;
		private float _FlashStartTimeFast;
		private float _FlashDuration;
		private float _FlashIntervalSlow;
		private float _FlashIntervalFast;

		private int PowerupSoundLoop;

		private float _MinRotationSpeed;
		public float _WeaponCooldown;
		public float _DefaultCooldown;
		private float _DefaultFireWarmupTime;
		public float _TotalBuildTime;
		public float _BuildTimeLeft;
		private float _WhirlwindExitDuration;
		private bool _StartedWhirlwindExitAnim;
		private string _RotateNode;
		protected List<DinoState> _PossibleTargets;
		protected string _ProjectileSpawn;
		private int _whirlwindSoundLoop;	
		private int _gopherSwarmLoop;
	}
}
