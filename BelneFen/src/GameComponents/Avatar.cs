/*
 * Runs an avatar and its RoboGopher copies on a tile grid. Each avatar keeps a linked chain of
 * orders (move, chase a dino, harvest a resource, break a rock, pick up a power-up, play an
 * animation), and Update advances that chain one order at a time. The public command methods build
 * an order and pass it to TryNewOrders, where the head order's QueueOrder and each order type's
 * ReplaceOrder and CanQueueOrder decide whether it replaces the chain or is appended. Movement
 * switches between an underground diving state and a surfaced state, and dive and surface
 * animations hold motion back until their AnimationEnded messages arrive. Every instance shares
 * the static AllAvatars list and GopherTargets map, which RoboGophers use to avoid claiming the
 * same square. Speed and looks come from JSON layered from level, store items, clothing and the
 * active power-up, and a static loader gathers the assets those same settings name.
 */
using System;
using System.Collections;
using AresInterop;
using AresInterop.NativeComponents;
using Microsoft.Xna.Framework;
using LitJson;
using System.Collections.Generic;
using BelneFen;
using BelneFen.Panels;

namespace BelneFen.GameComponents
{
	/// <summary>
	/// Script component on an avatar entity. Init must run before Update, because Init fetches the
	/// Transform, mesh and weapon components that almost every other method uses and registers the
	/// avatar in the static collections.
	/// </summary>
	public class Avatar : AresScriptComponent
	{
        /// <summary>
        /// Overrides from the active power-up, or null when none is active. Only the PowerUpConfig
        /// setter calls UpdateSettings, so writing this public field directly leaves speed and
        /// materials as they were.
        /// </summary>
        public JsonData _PowerUpConfig = null;
        /// <summary>
        /// Starts as an empty JSON object so SafeGet and Merge have something to work on when the
        /// level, store and clothing add nothing. ReadConfigForEquipmentAndLevel later replaces it
        /// or merges into it.
        /// </summary>
        public JsonData _EquipmentConfig = new JsonData( LitJson.JsonType.Object );

        /// <summary>
        /// Per-avatar predicate whose results the bool overload of ApplyToAllAvatars combines.
        /// </summary>
        public delegate bool AvatarBoolFunction( Avatar aAvatar );
        public delegate void AvatarVoidFunction( Avatar aAvatar );
        // A delegate functions to run functions on all Avatars (that might or might not be RoboGophers)
        // Note that none of these functions should call BubbleDestroy since that can modify the AllAvatars list!
        public static void ApplyToAllAvatars( AvatarVoidFunction aFunction )
        {
            // Enumerating a List<T> throws InvalidOperationException if the list changes during
            // the loop, and Die removes entries from AllAvatars, so the callback must not end any
            // avatar's life.
            foreach( Avatar avatar in AllAvatars )
            {
                aFunction( avatar );
            }
        }
        /// <summary>
        /// Combines each avatar's result with AND when abUseAndInsteadOfOr is true and with OR
        /// otherwise. The seed equals the flag, so an empty list gives true for AND and false for
        /// OR. With results true then false, AND yields false and OR yields true. Every avatar is
        /// called, because the loop never stops early.
        /// </summary>
        public static bool ApplyToAllAvatars( AvatarBoolFunction aFunction, bool abUseAndInsteadOfOr )
        {
            bool bResult = abUseAndInsteadOfOr;
            foreach( Avatar avatar in AllAvatars )
            {
                bool bNewResult = aFunction( avatar );
                if( abUseAndInsteadOfOr )
                {
                    bResult &= bNewResult;
                }
                else
                {
                    bResult |= bNewResult;
                }
            }
            return bResult;
        }

        /// <summary>
        /// True from the start of a dive or surface animation until OnAnimationEnded sees it end,
        /// or until PlayAnim clears it. While it is set, MoveToPoint returns without moving the
        /// avatar.
        /// </summary>
        protected bool _IsTransitioning = false;
        protected bool isUnderground = false;
        /// <summary>
        /// Number of resources harvested since the avatar last surfaced through Emerge.
        /// ResourceHarvested compares it with 10.
        /// </summary>
        protected int _CoconutChain = 0;
        /// <summary>
        /// Head of the singly linked order chain, where each order points to its NextOrder. Null
        /// means idle, and Update then falls back to StartSentry each frame.
        /// </summary>
        AvatarOrder _CurrentOrders = null;
        public AvatarOrder CurrentOrders
        {
            get { return _CurrentOrders; }
        }

        /// <summary>
        /// Mound entity created in Init and attached to the mound_bone of the avatar's mesh.
        /// FlashRoboGopher toggles its visibility along with the body.
        /// </summary>
        protected Entity _MoundEntity = null;

        private Transform _ParentTransform = null;
        /// <summary>
        /// Entities created in Init from attached_items. They get the same material swaps and
        /// visibility toggles as the avatar, and Die destroys them.
        /// </summary>
        private List<Entity> _AttachedEntities = new List<Entity>();

        /// <summary>
        /// Multiplied by dt in RotateTowardsObject to give the rotation budget for the frame.
        /// </summary>
        public float rotationSpeed = 800f;

        private OgreEntityComponent _OgreEnt = null;
        private ParticleComponent _ParticleComp = null;

        private AvatarWeapon _Weapon = null;

        private bool _IsRoboGopher = false;
        /// <summary>
        /// Index into AllAvatars where NextAvatar last stopped.
        /// </summary>
        private int _NextGopherOrder = 0;
        public AvatarWeapon Weapon
        {
            get { return _Weapon; }
        }

        // Used for RoboGophers, so they can "cycle through" our other Avatars
        public Avatar NextAvatar
        {
            // Get the next Avatar on our list
            get 
            {
                // Each read advances the shared index before returning, so two reads in a row
                // return different avatars. With three avatars and the index at 2, the next read
                // gives (2 + 1) % 3 = 0. The cycle includes this avatar itself, and with one
                // avatar or none the property simply returns this.
                if( AllAvatars.Count > 1 )
                {
                    _NextGopherOrder = ( _NextGopherOrder + 1 ) % AllAvatars.Count;
                    return AllAvatars[_NextGopherOrder];
                }
                else
                {
                    return this;
                }
            }
        }
        public bool IsRoboGopher
        {
            get { return _IsRoboGopher; }
        }

        public float AttackRange
        {
            get 
            {
                // Uses the width (Size.X) of the parent's SimpleCollidable as reach, or 0 when the
                // entity has none. ChaseDinoOrder compares grid-space distances against this
                // value, so it is measured in tiles.
                return Parent.As<SimpleCollidable>() != null ? Parent.As<SimpleCollidable>().Size.X : 0;
            }
        }
        public Point GridPos
        {
            // Converts the world position with PosToGrid's second argument set to false.
            // IsCurrentPos and CheckForDisplacement use the same mode, while MoveToTarget passes
            // true for its safety test.
            get { return LevelState.Instance.PosToGrid( _ParentTransform.Pos, false ); }
        }
        /// <summary>
        /// World units per second. The default is 6 unless the creation data supplies move_speed or
        /// the merged settings supply movement_speed.
        /// </summary>
        protected float _MoveSpeed = 6f;
        public Entity MoundEntity
        {
            get { return _MoundEntity; }
        }
        public bool IsMoving
        {
            // True only while the head order is a Move; a Move queued behind another order does
            // not count.
            get { return _CurrentOrders as Move != null; }
        }
        public bool IsInWhirlwind
        {
            // Whirlwind is a weapon state. While it holds, Dive, Emerge and FinishGrabPowerUp keep
            // the avatar above ground, and TryNewOrders limits which orders it accepts.
            get { return Weapon.EquippedWeapon == Powers.POWER_Whirlwind; }
        }
        public Vector3 MoveTarget
        {
            get 
            {
                // Destination of the head Move order, or Vector3.Zero when the avatar is not
                // moving, so a zero result looks the same as a real target at the origin.
                Move move = _CurrentOrders as Move;
                if( move != null ) 
                {
                    return move._Location;    
                }
                else
                {
                    return Vector3.Zero; 
                }
            }
        }

        public JsonData PowerUpConfig
        {
            get { return _PowerUpConfig; }
            set 
            {
                // Reference comparison, so settings are only reapplied when a different JsonData
                // object is assigned. Assigning null falls back to the equipment settings alone.
                if( _PowerUpConfig != value )
                {
                    _PowerUpConfig = value;
                    UpdateSettings();
                }
            }
        }
        public JsonData EquipmentConfig
        {
            get { return _EquipmentConfig; }
        }

        public bool IsAtCenterOfCurrentTile
        {
            get
            {
                Vector3 tileCenter = LevelState.Instance.GridToPos( GridPos );
                // Within 0.001 world units of the tile centre counts as centred, which absorbs
                // float error after MoveToPoint snaps the avatar onto a centre point.
                return ( tileCenter - _ParentTransform.Pos ).Length() < 0.001f;
            }
        }

        public string EquipmentVOType
        {
            get { return null; }
        }

		public Avatar( Entity e, string data )
            : base(e, data)
		{
            _MoveSpeed = 6.0f;
            // Can't read config in constructor because every component is being created simultaneously.

            _DigLoop = -1;

            // The values assigned before each SafeGet act as defaults for keys the creation data
            // lacks. _DigLoop of -1 marks that no dig loop sound is playing, the same value
            // StopDigLoop stores.
            _CreationData.SafeGet( "move_speed", ref _MoveSpeed );
            _CreationData.SafeGet( "is_robo_gopher", ref _IsRoboGopher );
        }

		public override void Init()
		{
            base.Init(); 

            // Avatars start underground. StartSentry later surfaces them through Emerge once they
            // sit on a tile centre.
            isUnderground = true;

			
            // These lookups must come before ReadConfigForEquipmentAndLevel and UpdateSettings,
            // because UpdateSettings swaps materials on _OgreEnt.
            _ParentTransform = Parent.As<Transform>();
            _OgreEnt = Parent.As<OgreEntityComponent>();
            _Weapon = Parent.As<AvatarWeapon>();

            // Must run before the mound, particle and attachment steps below, which read
            // mound_mesh, particle_trail and attached_items from the merged EquipmentConfig.
            ReadConfigForEquipmentAndLevel();

            // Create Mound entity and attach to parent.
            string sMound = "_MoundTemplate";
            EquipmentConfig.SafeGet( "mound_mesh", ref sMound );
            // The entity type is built from the configured mound name; with no override it becomes
            // avatar/_MoundTemplate.
            _MoundEntity = Game.Instance.CreateEntityFromType( "avatar/" + sMound );
            _MoundEntity.As<OgreEntityComponent>()
                .SetAttachPoint(Parent, "mound_bone");

            // Create Particle System.
            string sParticleTemplate = "Rocks";
            EquipmentConfig.SafeGet( "particle_trail", ref sParticleTemplate );
            // The trail template is looked up under entities/avatar in the global config and
            // handed to the entity manager as JSON text.
            JsonData templateData = Config.Instance["entities"]["avatar"][ sParticleTemplate ];
            // Counting ParticleComponents beforehand lets the assert check that exactly one was
            // added. With two before, three must exist after, and the code takes the last array
            // element as the trail.
            int numParticles = 0;
            ParticleComponent[] allParticleComponents = Parent.AsAll<ParticleComponent>();
            if( allParticleComponents != null )
            {
                numParticles = allParticleComponents.Length;
            }
            EntityManager.AddComponentsFromConfig(Parent._iId, templateData.ToJson(true));
            // Have to search for new component since some may have succeeded and been 
            // added to the entity already
            allParticleComponents = Parent.AsAll<ParticleComponent>();
            Logger.Assert(allParticleComponents != null && allParticleComponents.Length == numParticles + 1, "Couldn't create particle system! Using template:" + sParticleTemplate);
            // If the assert does not stop execution, _ParticleComp can stay null; every later use
            // of it in this file checks for null first.
            if( allParticleComponents != null )
            {
                _ParticleComp = allParticleComponents[allParticleComponents.Length - 1];
            }

            // Attach other entities based on equipment config.
            JsonData attachmentConfig = null;
            if( EquipmentConfig.SafeGet( "attached_items", ref attachmentConfig ) )
            {
                for( int i = 0; i < attachmentConfig.Count; i++ )
                {
                    // Each attached_items entry goes to AttachmentsHelper along with
                    // _AttachedEntities by reference. UpdateSettings, FlashRoboGopher and Die
                    // later act on whatever entities that list holds.
                    Utils.AttachmentsHelper( attachmentConfig[ i ], ref _AttachedEntities, _OgreEnt, Parent );
                }
            }

            // Applies movement speed and material swaps now that the mesh and the attached
            // entities exist.
            UpdateSettings();


            // Add as a RoboGopher target
            GopherTargets[ Parent ] = GridPos;

            // Registered last, so AllAvatars did not yet contain this avatar while
            // ReadConfigForEquipmentAndLevel counted it.
            AllAvatars.Add( this );
		}

        /// <summary>
        /// Takes the avatar out of both static collections and cancels its whole order chain, which
        /// lets Harvest and BreakRock orders release what they claimed. It also stops the dig loop
        /// and destroys the attached entities; attachments are destroyed only while Game.Instance
        /// still exists.
        /// </summary>
        public void Die()
        {
            if( GopherTargets.ContainsKey( Parent ) )
            {
                GopherTargets.Remove( Parent );
            }

            AllAvatars.Remove( this );

            CancelCurrentOrders();

            // Stops the handle directly, so _DigLoop keeps its old value afterwards.
            Interop.StopSound( _DigLoop );

            if( Game.Instance != null )
            {
                foreach( Entity otherEntity in _AttachedEntities )
                {
                    Game.Instance.DestroyEntity( otherEntity );
                }
            }
        }

        // Take avatar settings from config and equipment to update our settings.
        protected void ReadConfigForEquipmentAndLevel()
        {
            // Level-specific Avatar Settings
            Game.Instance.LevelConfig.SafeGet( "avatar_settings", ref _EquipmentConfig );

            // The level's avatar_settings, read just above, replace _EquipmentConfig outright when
            // present, and everything below is merged on top. A RoboGopher takes one entry of the
            // Swarm power-up's material_swaps, chosen by the registered avatar count minus one.
            // With the player and one earlier RoboGopher registered, numberOfGophers is 1, so with
            // three entries this avatar gets entry 1 % 3 = 1, while the first RoboGopher gets
            // entry 0.
            if( _IsRoboGopher )
            {
                // Attach material-swaps to avatars after the player.
                int numberOfGophers = AllAvatars.Count - 1;
                JsonData materialSwaps = null;
                if( PowerUp.GetPowerUpConfig( Powers.POWER_Swarm ).SafeGet( "material_swaps", ref materialSwaps ) )
                {
                    _EquipmentConfig = JsonData.Merge( EquipmentConfig, materialSwaps[ numberOfGophers % materialSwaps.Count ], true );
                }
            }

            // Find active clothing and EquipmentConfig.
            JsonData activatedStore = Config.Instance[ "store" ][ "info" ];
            // Every key in ActivatedModes must exist in the store info, as the assert checks. Only
            // modes that IsModeActive reports as active contribute their avatar_settings.
            foreach( string activatedItem in ((IDictionary)PlayerProfile.Instance.ActivatedModes).Keys )
            {
                Logger.Assert( activatedStore.Contains( activatedItem ), "Couldn't find settings for " + activatedItem );

                if( PlayerProfile.Instance.IsModeActive( activatedItem ) == true )
                {
                    if( activatedStore[ activatedItem ].Contains( "avatar_settings" ) )
                    {
                        _EquipmentConfig = JsonData.Merge( EquipmentConfig, activatedStore[ activatedItem ][ "avatar_settings" ], true );
                    }
                }
            }

            // Clothing is merged last, after the level, RoboGopher and mode settings.
            string activeClothing = PlayerProfile.Instance.ActiveClothing;
            if( activeClothing != null )
            {
                Logger.Assert( activatedStore.Contains( activeClothing ), "Couldn't find settings for " + activeClothing );
                JsonData clothingConfig = activatedStore[ activeClothing ];
                if( clothingConfig.Contains( "avatar_settings" ) == true )
                {
                    _EquipmentConfig = JsonData.Merge( EquipmentConfig, clothingConfig[ "avatar_settings" ], true );
                }
            }
        }
        /// <summary>
        /// Builds the effective settings by merging PowerUpConfig over EquipmentConfig when a
        /// power-up is set, then applies movement_speed and mat_swap. Called from Init and from the
        /// PowerUpConfig setter, it needs _OgreEnt, so it must not run before Init.
        /// </summary>
        protected void UpdateSettings()
        {
            JsonData settings = null; 
            if( PowerUpConfig != null )
            {
                settings = JsonData.Merge( EquipmentConfig, PowerUpConfig, true ); 
            }
            else
            {
                settings = EquipmentConfig;
            }

            // Make sure to use defaults if we don't get valid data for any of the entries.
            settings.SafeGet( "movement_speed", ref _MoveSpeed );

            JsonData swaps = null;
            if( settings.SafeGet( "mat_swap", ref swaps ) )
            {
                // mat_swap maps mesh piece names to material names. Each pair is applied to the
                // avatar's mesh and to every OgreEntityComponent on each attached entity. Pieces
                // missing from the current settings are not touched, so they keep whatever
                // material an earlier call gave them.
                foreach( string swapPiece in ((IDictionary)swaps).Keys )
                {
                    _OgreEnt.SwapMaterial( swapPiece, (string)swaps[ swapPiece ], null );
                    
                    foreach( Entity attachedEntity in _AttachedEntities )
                    {
                        OgreEntityComponent[] allAttachedEntityComps = attachedEntity.AsAll<OgreEntityComponent>();
                        if( allAttachedEntityComps != null )
                        {
                            foreach( OgreEntityComponent attachedEntityComp in allAttachedEntityComps )
                            {
                                attachedEntityComp.SwapMaterial( swapPiece, (string)swaps[ swapPiece ], null );
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Destroys every entity registered in GopherTargets except this avatar's parent, which
        /// includes all other avatars that have been through Init and not Die. The assert requires
        /// the caller to be a non-RoboGopher.
        /// </summary>
        public void DestroyClones()
        {
            Logger.Assert( !_IsRoboGopher, "Can't have a RoboGopher destroy RoboGophers!" );
            // We are flagged for destruction - build a collection out of game time
            List<Entity> copy = new List<Entity>( GopherTargets.Keys );

            // Destroy all RoboGophers except us
            foreach( Entity entity in copy )
            {
                if( entity != Parent )
                {
                    Game.Instance.DestroyEntity( entity );
                }
            }
        }
        
        /// <summary>
        /// Shows or hides a RoboGopher's body, mound and attachments; for any other avatar it does
        /// nothing. On the first call, whatever abIsVisible says, the trail particle component is
        /// removed from the entity and the field is cleared, so later dives run without trail
        /// particles.
        /// </summary>
        public void FlashRoboGopher( bool abIsVisible )
        {
            if( !_IsRoboGopher )
            {
                return;
            }

            foreach( Entity attachedEntity in _AttachedEntities )
            {
                Utils.ToggleEntityVisibility( attachedEntity, abIsVisible );
            }

            Utils.ToggleEntityVisibility( Parent, abIsVisible );

            Utils.ToggleEntityVisibility( MoundEntity, abIsVisible );

            if( _ParticleComp != null )
            {
                EntityManager.RemoveEntityComponent<ParticleComponent>( Parent._iId, _ParticleComp );
                _ParticleComp = null;
            }
        }
        /// <summary>
        /// Chooses work for a RoboGopher each frame. It acts only when this gopher's recorded
        /// square clashes with another avatar's, or when it has no orders and its weapon has no
        /// valid dino target. Work is tried in a fixed order: an attack square for a dino (in the
        /// order set by AvatarWeapon.SortDinosByBBQDist), then an unharvested resource nobody else
        /// targets, then a rock that needs an avatar, and finally a move to a safe square.
        /// </summary>
        public void RunRoboGopherAI()
        {
            if( !_IsRoboGopher )
            {
                return;
            }

            AvatarWeapon curGopherWeapon = Parent.As<AvatarWeapon>();

			// First - Dig down if we aren't going anywhere!
            if( CheckForConflictingOrders() || 
                ( ( _CurrentOrders == null ) && ( DinoState.IsStateInvalid( curGopherWeapon.CurrentDinoTarget ) ) ) )
			{
                bool bFoundThingToDo = false;

                // If no obstacles, scan for dinos!
                DinoState[] dinoArray = EntityManager.GetAllComponents<DinoState>();
                if( dinoArray != null )
                {
                    List<DinoState> relevantDinos = new List<DinoState>( dinoArray );
                    DinoState.ChooseValidTarget( ref relevantDinos, new Comparison<DinoState>( AvatarWeapon.SortDinosByBBQDist ), true );
                    // SelectTargetSpaceForDino leaves (-1, -1) when a dino has no usable square,
                    // and PerformActionAtSquare returns false for that value, so the loop moves on
                    // to the next dino.
                    for( int i = 0; ( i < relevantDinos.Count ) && !bFoundThingToDo; ++i )
                    {
                        DinoState potentialDino = relevantDinos[ i ];

                        // target a square you can attack.
                        Point targetPoint = Point.Zero;
                        SelectTargetSpaceForDino( potentialDino, AttackRange, out targetPoint );
                        bFoundThingToDo = PerformActionAtSquare( targetPoint );
                    }
                }

                if( !bFoundThingToDo )
                {
                    Resource[] allResources = EntityManager.GetAllComponents<Resource>();
                    if( allResources != null )
                    {
                        for( int i = 0; ( i < allResources.Length ) && !bFoundThingToDo; i++ )
                        {
                            // A resource is skipped when another avatar already targets its
                            // square, so two RoboGophers do not go after the same one.
                            if( !CheckForConflictingOrders( allResources[ i ].GridLocation ) &&
                                !allResources[ i ].ResourceHarvested )
                            {
                                bFoundThingToDo = PerformActionAtSquare( allResources[ i ].GridLocation );
                            }
                        }
                    }
                }
                
                if( !bFoundThingToDo )
                {
                    BreakableRock[] allRocks = EntityManager.GetAllComponents<BreakableRock>();
                    if( allRocks != null )
                    {
                        for( int i = 0; ( i < allRocks.Length ) && !bFoundThingToDo; ++i )
                        {
                            if( allRocks[ i ].RequiresAvatar &&
                                !CheckForConflictingOrders( allRocks[ i ].GridLocation ) )
                            {
                                bFoundThingToDo = PerformActionAtSquare( allRocks[ i ].GridLocation );
                            }
                        }
                    }
                }

                if( !bFoundThingToDo )
                {
                    // We've done all we can - we're not in a valid spot!
                    // Just bury yourself and wait... again.
                    CheckForDisplacement();
                }
			}
		}
        /// <summary>
        /// Per-frame driver that does nothing at t &lt;= 0 or before the game has started.
        /// RoboGophers first choose work, then the head order is updated. When the head finishes,
        /// its NextOrder becomes the head and is started in the same frame. With no orders,
        /// StartSentry runs instead.
        /// </summary>
        public override void Update(float t, float dt)
        {
            if( (t <= 0f) || !Game.Instance.GameStarted )
            {
                return;
            }

            if( _IsRoboGopher )
            {
                RunRoboGopherAI();
            }

            if( _CurrentOrders != null ) 
            { 
                _CurrentOrders.Update( dt );

                if( _CurrentOrders.IsFinished )
                {
                    _CurrentOrders = _CurrentOrders.NextOrder;
                    TryStartNewOrders();
                }
            }
            else
            {
                StartSentry();
            }
        }

        /// <summary>
        /// Only AnimationEnded messages are handled, and their data must carry anim_name.
        /// </summary>
        public override void HandleMessage(Message msg)
        {
            switch (msg.MessageType)
            {
                case "AnimationEnded":
                {
                    OnAnimationEnded( msg.Data );
                    break;
                }
            }
        }

        /// <summary>
        /// Animations play under their config-resolved names, so the ended name is compared with
        /// the resolved names of dive and surface. Either one ending clears the transition flag so
        /// MoveToPoint can proceed. Every ending also goes to the head order only, which is how
        /// PlayAnimOrder, EquipPowerUpOrder and BreakRock learn that their animation finished.
        /// </summary>
        private void OnAnimationEnded( JsonData data )
        {
            string animName = (string)data[ "anim_name" ];
            if( ( FindAnim( "dive" ) == animName ) || ( FindAnim( "surface" ) == animName ) ) 
            {
                _IsTransitioning = false;
            }

            if( _CurrentOrders != null )
            {
                _CurrentOrders.AnimationEnded( animName );
            }
        }

        /// <summary>
        /// Single entry point for new orders. In whirlwind it accepts only Move, EquipPowerUpOrder,
        /// Harvest and BreakRock, and a BreakRock only when its rock can queue collection.
        /// Otherwise the head order decides through QueueOrder. True means the chain may be
        /// dropped, so every order is cancelled and the new one becomes the head and starts. False
        /// means the order was appended somewhere in the chain or dropped, and the head is left as
        /// it is.
        /// </summary>
        protected void TryNewOrders(AvatarOrder orders)
        {
            if( IsInWhirlwind )
            {
                if( ( orders as BreakRock ) != null &&
                    !( orders as BreakRock ).Rock.CanQueueCollection )
                {
                    return;
                }

                if( ( orders as Move ) == null &&
                    ( orders as EquipPowerUpOrder ) == null &&
                    ( orders as BreakRock ) == null &&
                    ( orders as Harvest ) == null )
                {
                    return;
                }
            }

            bool bCanOverrideOrders = true;
            if( _CurrentOrders != null )
            {
                // HAX: It's possible our _CurrentOrders will queue and then call CancelOrder,
                // which can potentially call back in here to clear our orders.  In this event,
                // drop the order and just don't update _CurrentOrders!
                bCanOverrideOrders = _CurrentOrders.QueueOrder( orders );
            }

            if( bCanOverrideOrders )
            {
                CancelCurrentOrders();

                // The voice-over check fires only when the new order replaces the chain, not when
                // it is queued.
                GopherVO.Instance.CheckVOEvent( "avatar_ordersReceivedVO", true );

                _CurrentOrders = orders;
                TryStartNewOrders();
            }
        }
        /// <summary>
        /// Calls CancelOrder on the head and on each following order, which lets Harvest and
        /// BreakRock release their resource or rock. The loop walks _CurrentOrders itself down the
        /// chain, so afterwards the field points at the last order rather than null; TryNewOrders
        /// assigns the new head straight after.
        /// </summary>
        private void CancelCurrentOrders()
        {
            if( _CurrentOrders != null )
            {
                _CurrentOrders.CancelOrder();

                // Clear up our chain of Orders
                while( _CurrentOrders.NextOrder != null )
                {
                    _CurrentOrders.NextOrder.CancelOrder();
                    _CurrentOrders = _CurrentOrders.NextOrder;
                }
            }
        }

        /// <summary>
        /// Starts the head order and skips past it if it is already finished after Start, for
        /// example a ChaseDinoOrder begun on a valid attack square. Otherwise its TargetLoc is
        /// recorded in GopherTargets, and a RoboGopher whose target clashes with another avatar's
        /// moves on to the next order instead. The recursion ends at a running order or at an empty
        /// chain, which falls back to StartSentry.
        /// </summary>
        protected void TryStartNewOrders()
        {
            if( _CurrentOrders != null )
            {
                _CurrentOrders.Start();

                if( _CurrentOrders.IsFinished )
                {
                    _CurrentOrders = _CurrentOrders.NextOrder;
                    TryStartNewOrders();
                }
                else
                {
                    // Add ourselves to _GopherTargets - we have a valid target location!
                    GopherTargets[ Parent ] = _CurrentOrders.TargetLoc;

                    if( CheckForConflictingOrders() )
                    {
                        // Ooops, looks like we were blocking someone else from getting their job done.
                        // We had to get out of there!
                        _CurrentOrders = _CurrentOrders.NextOrder;
                        TryStartNewOrders();
                    }
                }
            }
            else
            {
                StartSentry();
            }
        }
        /// <summary>
        /// Tests the square currently recorded for this avatar. GopherTargets must hold an entry
        /// for Parent, as Init ensures; the dictionary indexer throws KeyNotFoundException
        /// otherwise.
        /// </summary>
        protected bool CheckForConflictingOrders()
        {
            return CheckForConflictingOrders( GopherTargets[ Parent ] );
        }
        /// <summary>
        /// Only RoboGophers report conflicts, and only when at least two avatars are registered.
        /// Entries of all other avatars count, including non-RoboGophers, while this avatar's own
        /// entry does not. Example: if another avatar has (3, 4) recorded, any RoboGopher testing
        /// (3, 4) gets true.
        /// </summary>
        protected bool CheckForConflictingOrders( Point targetPoint )
        {
            // Check to see if we're in the same place as any of our "siblings"
            if( !IsRoboGopher || ( GopherTargets.Count <= 1 ) )
            {
                return false;
            }

            foreach( Entity otherGopher in GopherTargets.Keys )
            {
                if( ( otherGopher != Parent ) &&
                    ( GopherTargets[ otherGopher ] == targetPoint ) )
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Shared map from each avatar entity to the grid square it occupies or is heading for.
        /// Init, StartSentry, TryStartNewOrders and CheckForDisplacement write it, and
        /// FindNearestSafeArea writes it for each candidate; Die removes the entry.
        /// </summary>
        public static Dictionary<Entity, Point> GopherTargets = new Dictionary<Entity,Point>();
        /// <summary>
        /// Every avatar whose Init has run and whose Die has not, in registration order. NextAvatar
        /// and the RoboGopher material choice index into it.
        /// </summary>
        private static List<Avatar> AllAvatars = new List<Avatar>();

        /// <summary>
        /// Idle behaviour. The avatar first gets out of unsafe or contested squares; if that gave
        /// it an order, it stops here. Otherwise it settles on the centre of its tile, records that
        /// square and surfaces into the idle animation, unless it is in whirlwind.
        /// </summary>
        public void StartSentry()
        {
            CheckForDisplacement();

            if( _CurrentOrders != null ) 
            {
                return;
            }

            Vector3 gridCenter = LevelState.Instance.GridToPos( GridPos );
            if( isUnderground || !IsAtCenterOfCurrentTile )
            {
                // With dt 0 the step length is 0, so MoveToPoint returns true only when the avatar
                // already sits exactly on the centre and no dive transition is holding it back.
                // Otherwise a Move to the centre is issued and sentry waits for it.
                if( MoveToPoint( gridCenter, 0 ) == false )
                {
                    MoveToTarget( gridCenter );
                    return;
                }
            }

            GopherTargets[ Parent ] = GridPos;
            if( isUnderground && !IsInWhirlwind )
            {
                Emerge();
                PlayAnim( "idle" );
            }
        }

        /// <summary>
        /// Turns a square into the order that fits its contents: harvest a resource, break a rock,
        /// or otherwise move there. It returns false only for the invalid token with X below 0, so
        /// any other square counts as handled even when MoveToTarget then declines to move.
        /// </summary>
        public bool PerformActionAtSquare( Point pos )
        {
            // -1, -1 is the token for an invalid point.
            if( pos.X < 0 )
            {
                return false;
            }

            GridObject curObject = LevelState.Instance.GetObjectAt( pos );
            if( curObject as Resource != null )
            {
                // Grab resource
                HarvestResource( curObject as Resource );
            }
            else if( curObject as BreakableRock != null )
            {
                StartBreakRock( curObject as BreakableRock );
            }
            else
            {
                MoveToTarget( LevelState.Instance.GridToPos( pos ) );
            }

            return true;
        }

        /// <summary>
        /// Rejects unsafe destinations and destinations on the avatar's own tile when it is already
        /// centred there. The safety test converts the position with PosToGrid's second argument
        /// set to true, while IsCurrentPos uses false.
        /// </summary>
        public void MoveToTarget( Vector3 aNewTargetLocation, bool abShowFeedback = false)
        {
            // Don't move if the target location is unsafe
            if( !IsSpotSafe( LevelState.Instance.PosToGrid( aNewTargetLocation, true ) ) ) 
            {
                return; 
            }

            // Don't issue a move if we're already on that point and all our other orders are complete
            bool bIsCurrent = IsCurrentPos( aNewTargetLocation );
            if( bIsCurrent && IsAtCenterOfCurrentTile )
            {
                return;
            }

            // Targets are forced to Y = 0 before the order is built; the checks above used the
            // unmodified position.
            aNewTargetLocation.Y = 0f;

            Move moveOrder = new Move( this, aNewTargetLocation );
            TryNewOrders( moveOrder );

            // The feedback entity is created even when TryNewOrders queued or dropped the move
            // instead of starting it.
            if( abShowFeedback )
            {
                Entity moveFeedback = Game.Instance.CreateEntityFromType("level/movement_feedback");
                Logger.Assert(!moveFeedback.IsNull && moveFeedback.As<Transform>() != null, "Couldn't find feedback for movement.");
                moveFeedback.As<Transform>().Pos = aNewTargetLocation;
            }
        }

        public void ChaseDino( DinoState aDino )
        {
            ChaseDinoOrder chaseOrder = new ChaseDinoOrder( this, aDino );
            TryNewOrders( chaseOrder );
        }
        /// <summary>
        /// Keeps the weapon's focus when the focused dino is replaced by a new form; focus on any
        /// other dino is left alone.
        /// </summary>
        public void OnDinoChangeForm( DinoState aOriginalDino, DinoState aNewDino )
        {
            if(    ( Weapon != null ) 
                && ( Weapon.FocusedDino != null )
                && ( Weapon.FocusedDino == aOriginalDino ) )
            {
                Weapon.FocusedDino = aNewDino;
            }
        }

		/// <summary>
		/// Wrapping the animation in an order sends it through the same replace and queue rules as
		/// movement. Because PlayAnimOrder refuses replacement, later orders wait behind it until
		/// it ends.
		/// </summary>
		public void PlayForcedAnim( string asAnimName )
		{
            PlayAnimOrder animOrder = new PlayAnimOrder( this, asAnimName );
            TryNewOrders( animOrder );
		}

        /// <summary>
        /// Building the Harvest order marks the resource as selected right away; the order's
        /// CancelOrder undoes that.
        /// </summary>
        public void HarvestResource( Resource res )
        {
            Harvest harvestOrder = new Harvest( this, res );
            TryNewOrders( harvestOrder );
        }
        /// <summary>
        /// Called by Harvest when a resource finishes. Once ten harvests happen without surfacing
        /// (Emerge resets the count), the profile property is set, and it is set again on each
        /// further harvest until the count is reset.
        /// </summary>
        public void ResourceHarvested( Resource res )
        {
            ++_CoconutChain;

            if( _CoconutChain >= 10 )
            {
                PlayerProfile.Instance.SetProperty( "10_coconut_chain" );
            }
        }
        /// <summary>
        /// Walks the whole chain, not just the head, so a queued harvest of res also counts.
        /// </summary>
        public bool IsHarvestingResource( Resource res )
        {
            AvatarOrder curOrder = CurrentOrders;
            bool bIsHarvestingRes = false;
            while( ( curOrder != null ) && !bIsHarvestingRes )
            {
                Harvest harvestOrder = curOrder as Harvest;
                if( harvestOrder != null )
                {
                    bIsHarvestingRes = harvestOrder.IsHarvestingResource( res );
                }

                curOrder = curOrder.NextOrder;
            }

            return bIsHarvestingRes;
        }

        public void StartBreakRock( BreakableRock rock )
        {
            BreakRock breakRockOrder = new BreakRock( this, rock );
            TryNewOrders( breakRockOrder );
        }

        public void CollectPowerUp( PowerUp aPowerUp )
        {
            EquipPowerUpOrder powerUpOrder = new EquipPowerUpOrder( this, aPowerUp );
            TryNewOrders( powerUpOrder );
        }

		/// <summary>
		/// Handle of the looping dig sound, or -1 when none is playing. Write it through DigLoop so
		/// the previous handle is stopped first.
		/// </summary>
		private int _DigLoop;
		// Helper functions for movement. 
		protected bool MoveToPoint( Vector3 position, float dt )
		{
			// Moves one step of _MoveSpeed * dt toward position and returns true only on arrival.
			// Outside whirlwind the avatar first turns toward the target and dives, and it makes
			// no progress while the dive transition runs. Example: speed 6 and dt 0.1 give a 0.6
			// step. From 3 units away it advances 0.6 and returns false; from 0.5 away it snaps
			// onto the target and returns true.
			Vector3 dir = position - _ParentTransform.Pos;
			float dist = _MoveSpeed * dt;

            // Don't laboriously move underground if the point is too close
            if( !IsInWhirlwind )
            {
                if( RotateTowardsObject( position, dt ) == false && dist < dir.Length() )
                {
                    Dive();
                    return false;
                }

                Dive();
                if( _IsTransitioning )
                {
                    return false;
                }
            }

			// If we'd move past the target, just move to the target.
			if( dist >= dir.Length() )
			{
                _ParentTransform.Pos = position;
				return true;
			}

			// Move 'dist' distance in the 'dir' direction!
			_ParentTransform.Pos += (dir * (dist / dir.Length()));

            return false;
		}

        /*
         * Check to see if we're in a safe area
         */
        public void CheckForDisplacement()
        {  
            // While a Move is running, its destination is tested rather than the current spot.
            Vector3 pos = _ParentTransform.Pos;
            Move moveOrder = _CurrentOrders as Move;
            if( moveOrder != null )
            {
                pos = moveOrder._Location;
            }
            else if( _CurrentOrders != null )
            {
                // Other orders are in progress; leave them alone.
                return;
            }

            Point curLoc = LevelState.Instance.PosToGrid( pos, false );
            // The square must be recorded first, because the parameterless
            // CheckForConflictingOrders reads this entry.
            GopherTargets[ Parent ] = curLoc;
            if( IsSpotSafe( curLoc ) && !CheckForConflictingOrders() )
            {
                return;
            }

            MoveToSafeArea( curLoc );
        }
        /// <summary>
        /// Squares outside the level are unsafe, empty squares are safe, and occupied squares are
        /// safe only if their piece can be stood on. RoboGophers also refuse squares holding a
        /// power-up.
        /// </summary>
        protected bool IsSpotSafe(Point gridLoc)
        {
            // Check if this square is safe.
			if (LevelState.Instance.WithinBounds(gridLoc) == false)
			{
				return false;
			}

            GridObject pieceInLocation = LevelState.Instance.GetObjectAt( gridLoc );
			if (pieceInLocation != null)
			{
				if (pieceInLocation.CanMoveOnTopOf == true)
				{
                    // RoboGophers can't harvest PowerUps onto themselves (infinite recursion)
                    if( _IsRoboGopher )
                    {
                        return ( pieceInLocation.Parent.As<PowerUp>() == null );
                    }
                    return true;
				}
                else
                {
                    return false;
                }
			}

            return true;
        }
        /// <summary>
        /// Searches square rings of growing radius around curLoc and returns the first square that
        /// is safe and not targeted by another avatar. Out-of-bounds candidates are rejected by
        /// IsSpotSafe. The radius stops before reaching either level dimension.
        /// </summary>
        protected Point FindNearestSafeArea(Point curLoc)
        {
            // At this point we've already checked whether we're in a safe spot and have changed course, so check all our surroundings.
            // Find the closest square with no pieces in it.
			Point levelBounds = LevelState.Instance.LevelBounds;
			for (int iDistance = 1; iDistance < levelBounds.X && iDistance < levelBounds.Y; iDistance++)
			{
				// Check along the top and bottom of the square.
				Point gridLoc = new Point(0,0);
				for (gridLoc.X = curLoc.X - iDistance; gridLoc.X <= curLoc.X + iDistance; gridLoc.X++)
				{
                    // Edge columns (X at plus or minus the radius) test every Y, while inner
                    // columns jump straight from the bottom row to the top row. Example: radius 1
                    // around (5, 5) tests (4,4), (4,5), (4,6), (5,4), (5,6), (6,4), (6,5), (6,6),
                    // the eight neighbours.
                    bool bCheckYIncrement = ( ( gridLoc.X - curLoc.X == iDistance ) || ( gridLoc.X - curLoc.X == -iDistance ) );
					for (gridLoc.Y = curLoc.Y - iDistance; gridLoc.Y <= curLoc.Y + iDistance; gridLoc.Y += bCheckYIncrement ? 1 : 2 * iDistance)
                    {
                        // Each candidate is written into GopherTargets so the conflict check below
                        // tests it. On success the entry holds the chosen square; on failure it
                        // holds the last square tried.
                        GopherTargets[ Parent ] = gridLoc;
						if( IsSpotSafe( gridLoc ) && !CheckForConflictingOrders() )
						{
							return gridLoc;
                        }
					}
				}
			}

            // (-1, -1) means no ring had a free square; PerformActionAtSquare ignores it.
            return new Point( -1, -1 );
        }
        /// <summary>
        /// A valid focused dino takes priority over the search. When the search finds nothing, the
        /// (-1, -1) result makes PerformActionAtSquare issue no order.
        /// </summary>
        protected void MoveToSafeArea(Point curLoc)
        {
            // If directed to attack a dino, do that instead.
            if( !DinoState.IsStateInvalid( Weapon.FocusedDino ) )
            {
                ChaseDino( Weapon.FocusedDino );
            }
            else
            {
                Point safeLoc = FindNearestSafeArea(curLoc);
                // Go to safe area, doesn't matter how close.
                PerformActionAtSquare( safeLoc );
            }
        }

        /*
         * ChaseDino Functions
         */
        public bool SelectTargetSpaceForDino(DinoState aDino, float afAvatarRange, out Point aTargetGridPos)
		{
            // Scans the box of whole grid squares within range of the dino's fractional grid
            // position, then keeps only squares inside the circle. Example: a dino at (4.3, 7.0)
            // with range 1.5 gives X from ceil(2.8) = 3 to floor(5.8) = 5 and Y from ceil(5.5) = 6
            // to floor(8.5) = 8.
            Vector2 DinoRangeCheck = new Vector2( afAvatarRange, afAvatarRange );
            List<Point> validTargetLocations = new List<Point>();

            Vector2 vDinoPos = LevelState.Instance.PosToGridVector2(aDino.Parent.As<Transform>().Pos);
            // Choose a target square based on three conditions.
			// First: The target square is in range of the avatar.
			// Second: The target square has nothing in it. (Empty, Resource, Whirlwind)
			// Third: The target square is the nearest square to the Dino's Path (if the Dino had not moved this frame)
            Point levelPoint = new Point(0, 0);
            for (levelPoint.X = (int)Math.Ceiling(vDinoPos.X - DinoRangeCheck.X); levelPoint.X <= Math.Floor(vDinoPos.X + DinoRangeCheck.X); levelPoint.X++)
			{
                for (levelPoint.Y = (int)Math.Ceiling(vDinoPos.Y - DinoRangeCheck.Y); levelPoint.Y <= Math.Floor(vDinoPos.Y + DinoRangeCheck.Y); levelPoint.Y++)
				{
					if( IsSpotSafe( levelPoint ) &&
                        ChaseDinoOrder.CanAvatarHitDinoAtPoint( new Vector2( levelPoint.X, levelPoint.Y ), vDinoPos, afAvatarRange ) &&
                        !CheckForConflictingOrders( levelPoint ) )
					{
						GridObject obj = LevelState.Instance.GetObjectAt(levelPoint);
                        if (obj != null)
                        {
                            // Resources and rocks that can queue collection count as free, because
                            // ChaseDinoOrder.Update harvests or breaks them after arriving.
                            if( ( obj as Resource != null ) || 
                                ( ( obj as BreakableRock != null ) && ( ( obj as BreakableRock ).CanQueueCollection ) ) )
                            {
                                obj = null;
                            }
                        }

						if( obj == null )
						{
                            validTargetLocations.Add(levelPoint);
						}
					}
				}
			}

            // bail if there's nothing to do
            if( validTargetLocations.Count == 0 )
            {
                aTargetGridPos = new Point( -1, -1 );
                return false;
            }

            // Now sort so that the closest points to the GoalPoint end up at the front of the array.
            int insertionPoint = aDino.CurrentPathNode;
            // The goal is the path point DinoState.MoveAlongPath returns from the dino's current
            // node and path position for a distance of range + 1. Candidates are sorted by
            // distance to it, and GradeLocationHelper adds its penalty for occupied squares.
            Vector2 goalPoint = LevelState.Instance.PosToGridVector2( DinoState.MoveAlongPath( ref insertionPoint, aDino.PathPosition, afAvatarRange + 1f, false, true ) );
            validTargetLocations.Sort(delegate(Point aLeftVector2, Point aRightVector2)
            {
                return ChaseDinoOrder.SortTargetPoints(aLeftVector2, aRightVector2, goalPoint);
            });

            // aTargetGridPos is always written: here with the best candidate, and with (-1, -1)
            // when nothing qualifies.
            aTargetGridPos = validTargetLocations[0];
            return true;
		}

		/// <summary>
		/// Starts a dive: the dive cue, a fresh dig loop, the dive animation and the trail
		/// particles. It returns at once when already underground or mid-transition, so MoveToPoint
		/// can call it every frame. Whirlwind instead forces the avatar above ground with no
		/// transition.
		/// </summary>
		public void Dive()
		{
            if( IsInWhirlwind )
            {
                isUnderground = false;
                _IsTransitioning = false;
                return;
            }

            if (isUnderground || _IsTransitioning)
			{
				return;
			}
            Interop.PlaySoundCue("avatar_dive");
			DigLoop = Interop.PlaySoundCue( "avatar_dig_loop" );

			ToggleUndergroundMode( true );
		}
		/// <summary>
		/// Reverse of Dive: the surface cue, dig loop stopped, the surface animation and a particle
		/// fade-out. It also resets the coconut chain, so harvest chains only count while the
		/// avatar stays underground.
		/// </summary>
		public void Emerge()
		{
            if( IsInWhirlwind )
            {
                isUnderground = false;
                _IsTransitioning = false;
                return;
            }

            if (!isUnderground || _IsTransitioning)
			{
				return;
			}
            Interop.PlaySoundCue("avatar_surface");
			StopDigLoop();
			ToggleUndergroundMode( false );

		    ResetCoconutChain();
		}

        /// <summary>
        /// Surfaces the avatar at once, without the surface animation or the transition flag. It
        /// faces +Z and plays the grab animation; EquipPowerUpOrder reacts when that animation
        /// ends.
        /// </summary>
        public void GrabPowerUp( Powers aPowerUpType )
        {
            FaceObject( _ParentTransform.Pos + Vector3.UnitZ );
			Interop.PlaySoundCue( "avatar_surface" );
			Interop.PlaySoundCue("avatar_powerup_get");
			StopDigLoop();
			isUnderground = false;

			PlayAnim( "grab_power_up" );
        }

        /// <summary>
        /// Called when the grab animation ends. It sends the avatar back underground with the dive
        /// cue and a dig loop, except in whirlwind, where it stays up.
        /// </summary>
        public void FinishGrabPowerUp()
        {
            if( IsInWhirlwind )
            {
                isUnderground = false;
                _IsTransitioning = false;
                return;
            }

            Interop.PlaySoundCue("avatar_dive");
			DigLoop = Interop.PlaySoundCue( "avatar_dig_loop" );
            isUnderground = true;

            Dive();
        }

        protected void ToggleUndergroundMode( bool bUnder )
        {
            isUnderground = bUnder;
			
			if( bUnder )
			{
                PlayAnim( "dive" );
                if( _ParticleComp != null )
                {
                    _ParticleComp.Start();
                }
            }
            else
            {
                PlayAnim( "surface" );
                if( _ParticleComp != null )
                {
                    _ParticleComp.StopFade();
                }
			}
            // Must come after PlayAnim, which clears the flag; set earlier, it would be wiped and
            // MoveToPoint would not wait for the dive or surface animation.
            _IsTransitioning = true;
        }

        protected void ResetCoconutChain()
        {
            _CoconutChain = 0;
        }

        // This is a helper function for figuring out animation names.  Animations pickers are first checked on PowerUpConfig (if non-null),
        // then checked in _EquipmentConfig.  If this returns null, the animation should be resolved by the implementation.  Otherwise, the
        // implementation should honour the returned value.
		public string PlayAnim( string asAnim )
		{
            // Orders keep the returned resolved name and compare it with names reported by
            // AnimationEnded.
            string sPlayingAnim = FindAnim( asAnim );
            if( sPlayingAnim != null )
            {
                _OgreEnt.PlayAnim( sPlayingAnim, false );
                _IsTransitioning = false;
            }

            return sPlayingAnim;
		}
		/// <summary>
		/// After the two configs it falls back to the anims table in the creation data. A null
		/// request returns null with no warning, and abShouldWarn false suppresses the warning for
		/// a missing name.
		/// </summary>
		public string FindAnim( string asAnim, bool abShouldWarn = true )
		{
            if( asAnim == null )
            {
                return null;
            }

            string sPlayingAnim = null;
            if( PowerUpConfig != null && 
                PowerUpConfig.Contains( "anims" ) && 
                PowerUpConfig[ "anims" ].SafeGet( asAnim, ref sPlayingAnim ) )
            {
            }
            else if( EquipmentConfig != null && 
                     EquipmentConfig.Contains( "anims" ) && 
                     EquipmentConfig[ "anims" ].SafeGet( asAnim, ref sPlayingAnim ) )
            {
            }
			else if( _CreationData[ "anims" ].SafeGet( asAnim, ref sPlayingAnim ) )
			{
			}
			else
			{
                if( abShouldWarn )
                {
                    Logger.Warn( "Could not find avatar anim: " + asAnim );
                }
                return null;
			}

            return sPlayingAnim;
		}

        /// <summary>
        /// The budget is rotationSpeed * dt; with the default 800 and dt 0.016 it is 12.8.
        /// </summary>
        public bool RotateTowardsObject(Vector3 targetPos, float dt)
		{
			return RotateToObject( targetPos, rotationSpeed * dt );
		}

		public void FaceObject(Vector3 targetPos)
		{
			// This will rotate past 180 degrees in a single frame. 
			RotateToObject(targetPos, 181f);
		}

        // Face the desired direction immediately.
        public bool RotateToObject(Vector3 targetPos, float maxRotate)
		{
			// Find the direction to the object we're supposed to be facing
			Vector3 desiredFacing = (targetPos - _ParentTransform.Pos);
			// Height is ignored, so the avatar only turns about the vertical axis.
			desiredFacing.Y = 0f;
			// A target straight above or below (or the avatar's own spot) gives no direction, so
			// the facing stays as it is.
			if( desiredFacing == Vector3.Zero )
			{
				return true;
			}
			desiredFacing.Normalize();

			// Just set it to face the right direction
			_OgreEnt.SetNodeFacing( "character_rotation", desiredFacing );

			return true;
		}

        /// <summary>
        /// Compares grid cells, not exact positions; MoveToTarget pairs it with
        /// IsAtCenterOfCurrentTile.
        /// </summary>
        public bool IsCurrentPos(Vector3 pos)
        {
            Point currentPos = LevelState.Instance.PosToGrid(_ParentTransform.Pos, false);
            Point targetPos = LevelState.Instance.PosToGrid(pos, false);

            return ( currentPos == targetPos );
        }

		public void StopDigLoop()
		{
			// Use StopSound instead of StopSoundCue because StopSolo has a fade-out time.
			this.DigLoop = -1;
		}

        /// <summary>
        /// Every assignment stops the previous handle first, so assigning -1 (as StopDigLoop does)
        /// ends the loop and assigning a new cue replaces it. When nothing was playing, StopSound
        /// receives -1.
        /// </summary>
        public int DigLoop
        {
            get 
            { 
                return _DigLoop;
            }
            set 
            {
                Interop.StopSound( _DigLoop );
                _DigLoop = value;
            }
        }

        /// <summary>
        /// Appends every asset named by one avatar_settings block: load (a single string or an
        /// array of strings), the assets of attached_items through Utils.LoadAttachedObjects, and
        /// the component assets of the mound_mesh and particle_trail entity types under avatar/.
        /// Nothing is added when the block is absent.
        /// </summary>
        public static void LoadAvatarSettings( ref List<string> aLoadAssets, JsonData aSettingsLocation )
        {
            JsonData avatarSettings = null;
            if( aSettingsLocation.SafeGet( "avatar_settings", ref avatarSettings ) )
            {
                JsonData loadAssets = null;
                if( avatarSettings.SafeGet( "load", ref loadAssets ) )
                {
                    if( loadAssets.IsString )
                    {
                        aLoadAssets.Add( (string)loadAssets );
                    }
                    else if( loadAssets.IsArray )
                    {
                        for( int i = 0; i < loadAssets.Count; i++ )
                        {
                            aLoadAssets.Add( (string)loadAssets[ i ] );
                        }
                    }
                }

                JsonData attachedObjects = null;
                if( avatarSettings.SafeGet( "attached_items", ref attachedObjects ) && ( attachedObjects.Count > 0 ) )
                {
                    Utils.LoadAttachedObjects( attachedObjects, ref aLoadAssets );
                }

                JsonData templateData = null;
                // templateData is reused for the particle_trail lookup below.
                if( avatarSettings.SafeGet( "mound_mesh", ref templateData ) )
                {
                    aLoadAssets.AddRange( EntityManager.LoadComponentsFromType( "avatar/" + templateData ) );
                }
                if( avatarSettings.SafeGet( "particle_trail", ref templateData ) )
                {
                    aLoadAssets.AddRange( EntityManager.LoadComponentsFromType( "avatar/" + templateData ) );
                }
            }
        }

        /*
         * Currently the Avatar script handles all hard-coding related to config settings.
         */         
        private static string[] Load( string asType, string asData )
        {
            // Collects avatar assets from the same three sources as
            // ReadConfigForEquipmentAndLevel: level config, store entries for activated modes, and
            // the active clothing. Unlike that method, it includes every key of ActivatedModes
            // without asking IsModeActive, and it does not look at RoboGopher material swaps.
            // Repeated asset names are not removed.
            List<string> loadAssets = new List<string>();
            LoadAvatarSettings( ref loadAssets, GameState.Instance.LevelConfig );

            JsonData activatedStore = Config.Instance[ "store" ][ "info" ];
            foreach( string activatedItem in ((IDictionary)PlayerProfile.Instance.ActivatedModes).Keys )
            {
                Logger.Assert( activatedStore.Contains( activatedItem ), "Couldn't find settings for " + activatedItem );
                LoadAvatarSettings( ref loadAssets, activatedStore[ activatedItem ] );
            }

            string activeClothing = PlayerProfile.Instance.ActiveClothing;
            if( activeClothing != null )
            {
                Logger.Assert( activatedStore.Contains( activeClothing ), "Couldn't find settings for " + activeClothing );
                LoadAvatarSettings( ref loadAssets, activatedStore[ activeClothing ] );
            }

            return loadAssets.ToArray();
        }
    
        /*
         * AvatarOrder Class
         * This will be the base class for all types of logic that the Gopher can engage in.
         * Instead of representing a Path, it represents an Order that a gopher can have.
         */
        public abstract class AvatarOrder
        {
            /// <summary>
            /// Avatar that owns and runs this order and whose movement helpers it calls.
            /// </summary>
            protected Avatar _Parent;

            /// <summary>
            /// Next order in the chain. Avatar.Update and TryStartNewOrders move to it when this
            /// one finishes.
            /// </summary>
            protected AvatarOrder _NextOrder = null;
            public AvatarOrder NextOrder { get { return _NextOrder; } }

            // Functional overloads
            public bool QueueOrder( AvatarOrder aNewOrders )
            {
                // Walks to the tail of the chain. There, ReplaceOrder true returns true, telling
                // the caller it may replace this order; for the head, Avatar.TryNewOrders then
                // cancels the whole chain. Otherwise CanQueueOrder decides whether the new order
                // is appended or dropped. Further up the chain, a true from the next order puts
                // the new order in its place. Example: head Harvest, tail Move, new Move gives
                // Harvest then the new Move.
                if( _NextOrder == null )
                {
                    if( ReplaceOrder( aNewOrders ) )
                    {
                        return true;
                    }
                    else if( CanQueueOrder( aNewOrders ) )
                    {
                        _NextOrder = aNewOrders;
                    }
                }
                else if( _NextOrder.QueueOrder( aNewOrders ) )
                {
                    _NextOrder = aNewOrders;
                }

                return false;
            }
            public abstract void Start();
            public abstract void Update( float dt );
            protected abstract bool ReplaceOrder( AvatarOrder aNewOrder );

            public AvatarOrder( Avatar aParent )
            {
                _Parent = aParent;
            }

            /// <summary>
            /// Checked after Start and after each Update; when true, the owner moves on to
            /// NextOrder.
            /// </summary>
            public abstract bool IsFinished { get; }
            /// <summary>
            /// Square recorded in GopherTargets when the order starts, used for RoboGopher conflict
            /// checks.
            /// </summary>
            public abstract Point TargetLoc { get; }

            /*
             * Virtual functions so that we don't force all AvatarOrders to bother implemenenting them.
             */
            
            protected virtual bool CanQueueOrder( AvatarOrder aNewOrder ){ return true;} 
            /// <summary>
            /// Orders that reserve a resource or rock release it here.
            /// </summary>
            public virtual void CancelOrder() { }
            public virtual void AnimationEnded( string animName) {}
        }

        /*
         * Move order
         */
        public class Move : AvatarOrder
        {
            private bool _AtLocation = false;

            public Vector3 _Location;
            public Point _TargetSquare;

            /// <summary>
            /// _TargetSquare is computed once from the destination and is what TargetLoc reports.
            /// </summary>
            public Move( Avatar aParent, Vector3 aLocation )
                : base( aParent )
            {
                _Location = aLocation;
                _TargetSquare = LevelState.Instance.PosToGrid( aLocation, false );
            }

            public override void Start()
            {
                _Parent.Dive();

                Panels.Tutorial.CheckTutorialEvent("on_avatar_move");
            }
            /// <summary>
            /// Arrival is re-evaluated each frame; once it is true, Avatar.Update moves on.
            /// </summary>
            public override void Update( float dt )
            {
                _AtLocation = _Parent.MoveToPoint( _Location, dt );
            }
            /// <summary>
            /// Any new order replaces a Move, so a fresh command during movement drops the move
            /// instead of waiting for it.
            /// </summary>
            protected override bool ReplaceOrder( AvatarOrder aNewOrder )
            {
                return true;
            }
            public override string ToString()
            {
                return "MoveOrder to " + _Location;
            }
            
            public override bool IsFinished
            {
                get { return _AtLocation; }
            }
            public override Point TargetLoc
            {
                get { return _TargetSquare; }
            }
        }

        /*
         * ChaseDino order
         */

        public class ChaseDinoOrder : AvatarOrder
        {
            private bool _AtLocation = false;
            private DinoState _Dino;
            private float _AvatarRange;

            public DinoState TargetedDino { get { return _Dino; } }

            private Vector3 _LastTargetPoint = Vector3.Zero;
            private Point _LastTargetGridPoint = Point.Zero;

            public ChaseDinoOrder( Avatar aParent, DinoState aDino )
                : base( aParent )
            {
                _Dino = aDino;
            }

            /// <summary>
            /// Reads the attack range at start, not at construction. A valid dino becomes the
            /// weapon's focus straight away.
            /// </summary>
            public override void Start()
            {
                _AvatarRange = _Parent.AttackRange;

                if( !DinoState.IsStateInvalid( _Dino ) )
                {
                    _Parent.Weapon.FocusedDino = _Dino;

                    // If we're on a valid square and can attack the dino
                    Vector2 vDinoPos = LevelState.Instance.PosToGridVector2( _Dino.Parent.As<Transform>().Pos );
                    // Standing on any grid object, or being out of reach, forces a search for a
                    // new attack square. Otherwise the current spot becomes the target and the
                    // order is finished at once.
                    if( ( LevelState.Instance.GetObjectAt( _Parent.GridPos ) != null ) ||
                        !CanAvatarHitDinoAtPoint( LevelState.Instance.GridToPos( _Parent.GridPos ), vDinoPos, _AvatarRange ) )
                    {
                        _Parent.Dive();

                        SelectTargetSpaceForDino();
                    }
                    else
                    {
                        _LastTargetPoint = _Parent.Parent.As<Transform>().Pos;
                        _LastTargetGridPoint = _Parent.GridPos;

                        _AtLocation = true;
                    }
                }
            }
            public override void Update( float dt )
            {
                if( !_AtLocation && !DinoState.IsStateInvalid( _Dino ) )
                {
                    Vector2 vDinoPos = LevelState.Instance.PosToGridVector2( _Dino.Parent.As<Transform>().Pos );
                    // If the dino moved too far away, or we're not in a safe spot, 
                    if( !CanAvatarHitDinoAtPoint( _LastTargetPoint, vDinoPos, _AvatarRange ) || !_Parent.IsSpotSafe( _LastTargetGridPoint ) )
                    {
                        SelectTargetSpaceForDino();
                    }

                    // Move to an attack position.
                    _AtLocation = _Parent.MoveToPoint( _LastTargetPoint, dt );

                    // Check to sees if there's a resource in the way
                    if( _AtLocation )
                    {
                        GridObject obj = LevelState.Instance.GetObjectAt( _LastTargetGridPoint );
                        if( obj as Resource != null )
                        {
                            // Call into ourselves again with a harvest order.
                            _Parent.HarvestResource( obj as Resource );
                            // When this chase is the only order, the harvest replaces it, because
                            // a chase accepts replacement. The new chase is then queued behind the
                            // harvest, which refuses replacement, so the dino is pursued again
                            // once the resource is done.
                            _Parent.ChaseDino( _Dino );
                        }
                        else if( obj as BreakableRock != null )
                        {
                            // Call into ourselves again with a break rock order.
                            _Parent.StartBreakRock( obj as BreakableRock );
                            _Parent.ChaseDino( _Dino );
                        }
                        else
                        {
                            _Parent.Weapon.FocusedDino = _Dino;
                        }
                    }
                }
            }
            /// <summary>
            /// Any new order replaces a chase.
            /// </summary>
            protected override bool ReplaceOrder( AvatarOrder aNewOrder )
            {
                return true;
            }

            public override string ToString()
            {
                return "ChaseDinoOrder for Dino Entity# " + _Dino.Parent._iId;
            }
            

            /// <summary>
            /// The order only brings the avatar into range; the attack is left to the weapon, whose
            /// FocusedDino it sets.
            /// </summary>
            public override bool IsFinished
            {
                get 
                { 
                    return ( DinoState.IsStateInvalid( _Dino ) || _AtLocation ); 
                }
            }
            /// <summary>
            /// Refreshes the grid target and its world position. On failure the grid target becomes
            /// (-1, -1) while the world target keeps its previous value.
            /// </summary>
            public bool SelectTargetSpaceForDino()
            {
                if( _Parent.SelectTargetSpaceForDino(_Dino, _AvatarRange, out _LastTargetGridPoint ) )
                {
                    _LastTargetPoint = LevelState.Instance.GridToPos( _LastTargetGridPoint );
                    return true;
                }
                return false;
            }

            public override Point TargetLoc
            {
                get { return _LastTargetGridPoint; }
            }

            /// <summary>
            /// Distance is measured in grid space, so the range is in tiles. Example: avatar at (2,
            /// 3) and dino at (5, 7) are 5 apart, which is hittable only with range 5 or more.
            /// </summary>
            public static bool CanAvatarHitDinoAtPoint( Vector3 aAvatarLoc, Vector2 aDinoPos, float afAvatarRange )
            {
                return CanAvatarHitDinoAtPoint( LevelState.Instance.PosToGridVector2( aAvatarLoc ), aDinoPos, afAvatarRange );
            }
            public static bool CanAvatarHitDinoAtPoint( Vector2 aAvatarLoc, Vector2 aDinoPos, float afAvatarRange )
            {
                return (aDinoPos - aAvatarLoc).Length() <= afAvatarRange;
            }

            /// <summary>
            /// Straight-line distance to the goal, plus 3 when the square holds anything other than
            /// a resource or a rock that can queue collection. Example: (3, 4) against goal (0, 0)
            /// grades 5, or 8 with such an obstacle on it.
            /// </summary>
            private static float GradeLocationHelper( Point aTestPos, Vector2 aGoalPos )
		    {
			    float fDist = (float)Math.Sqrt((aTestPos.X - aGoalPos.X) * (aTestPos.X - aGoalPos.X) + (aTestPos.Y - aGoalPos.Y) * (aTestPos.Y - aGoalPos.Y));
                GridObject pieceInSquare = LevelState.Instance.GetObjectAt(aTestPos);
                if (pieceInSquare != null)
                {
                    if (!(pieceInSquare as Resource != null))
                    {
                        if (!(pieceInSquare as BreakableRock != null) || !(pieceInSquare as BreakableRock).CanQueueCollection)
                        {
                            fDist += 3;
                        }
                    }
                }
			    return fDist;
		    }

            /// <summary>
            /// Comparison for List.Sort that puts the lower grade first. Ties return 0, and
            /// List.Sort is not stable, so tied squares can come out in any order.
            /// </summary>
            public static int SortTargetPoints( Point aLeft, Point aRight, Vector2 aGoalPoint )
            {
			    float fCurGrade = GradeLocationHelper( aLeft, aGoalPoint );
			    float fCheckGrade = GradeLocationHelper( aRight, aGoalPoint );
			    if (fCurGrade < fCheckGrade )
			    {
                    return -1;
			    }
			    else if (fCurGrade > fCheckGrade)
			    {
                    return 1;
                }
                return 0;
            }
        }

        /*
         * Harvest Order
         */

        public class Harvest : AvatarOrder
        {
            private Resource _CurrentResource = null;
            public Resource CurrentResource { get { return _CurrentResource; } }

            public override string ToString()
            {
                return (CurrentResource == null) ?  "null HarvestOrder" : "HarvestOrder to " + CurrentResource.GridLocation;
            }

            public bool IsHarvestingResource( Resource aTree )
            {
                return ( CurrentResource == aTree );
            }

            /// <summary>
            /// The resource is marked as selected as soon as the order is built; CancelOrder undoes
            /// it.
            /// </summary>
            public Harvest( Avatar aParent, Resource aHarvest )
                : base( aParent )
            {
                _CurrentResource = aHarvest;

                aHarvest.SelectForHarvesting();
            }

            public override void CancelOrder()
            {
                if( _CurrentResource != null )
                {
                    _CurrentResource.CancelForHarvesting();
                }
            }

            public override void Start()
            {
                _Parent.Dive();
            }
            /// <summary>
            /// A resource whose entity has lost its Transform is treated as gone. On arrival the
            /// order either reports a finished harvest and ends, or starts the harvest if the
            /// resource is not already being consumed. While it waits, MoveToPoint keeps returning
            /// true because the avatar is on the spot.
            /// </summary>
            public override void Update( float dt )
            {
                if( CurrentResource != null )
                {
                    Entity resEntity = CurrentResource.Parent;
                    if( resEntity.As<Transform>() == null )
                    {
                        _CurrentResource = null;
                    }
                }

                if( CurrentResource != null )
                {
                    if( _Parent.MoveToPoint( CurrentResource.Parent.As<Transform>().Pos, dt ) )
                    {
                        if( CurrentResource.ResourceHarvested )
                        {
                            _Parent.ResourceHarvested( CurrentResource );
                            _CurrentResource = null;
                        }
                        else 
                        {
                            if( CurrentResource.IsBeingConsumed == false )
                            {
                                CurrentResource.StartHarvest();
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Never replaceable, so new orders queue behind the harvest.
            /// </summary>
            protected override bool ReplaceOrder( AvatarOrder aNewOrder )
            {
                return false;
            }
            /// <summary>
            /// Reads the resource, so it is valid only while the order is unfinished, which is when
            /// TryStartNewOrders reads it.
            /// </summary>
            public override Point TargetLoc
            {
                get { return _CurrentResource.GridLocation; }
            }
            public override bool IsFinished
            {
                get 
                { 
                    return ( CurrentResource == null ||
                             CurrentResource.ResourceHarvested || 
                             CurrentResource.Parent.As<Transform>() == null );
                }
            }
        }

        /*
         * Play Animation
         */

        public class PlayAnimOrder : AvatarOrder
        {
            private string _AnimName;
            private string _ConvertedAnimName;

            public PlayAnimOrder( Avatar aParent, string animName )
                : base( aParent )
            {
                _AnimName = animName;
                // Resolved once at construction; null when no animation is configured, in which
                // case the order is finished before it starts.
                _ConvertedAnimName = _Parent.FindAnim( _AnimName );
            }

            public override void Start()
            {
                if( _ConvertedAnimName != null )
                {
                    // PlayAnim receives the unresolved name and resolves it again.
                    _Parent.PlayAnim( _AnimName );
                }
            }

            /// <summary>
            /// The order ends when the engine reports the resolved name.
            /// </summary>
            public override void AnimationEnded( string animName )
            {
                if( animName == _ConvertedAnimName )
			    {
				    _ConvertedAnimName = null;
                }
            }

            public override Point TargetLoc
            {
                // Reports the avatar's current square, since the order does not move it.
                get { return _Parent.GridPos; }
            }
            public override bool IsFinished
            {
                get { return ( _ConvertedAnimName == null ); }
            }

            protected override bool ReplaceOrder( AvatarOrder aNewOrder )
            {
                return false;
            }
            public override void Update( float dt )
            {
            }
        }

        /*
         * Collecting power ups
         */

        public class EquipPowerUpOrder : AvatarOrder
        {
            private PowerUp _CurrentTarget;

            /// <summary>
            /// Set once the avatar has reached and activated the power-up. It keeps Update from
            /// moving or activating again while the grab animation plays.
            /// </summary>
            private bool _HasStartedPickUp = false;

            public PowerUp CurrentTarget { get { return _CurrentTarget; } }

            public EquipPowerUpOrder( Avatar aParent, PowerUp aPowerUp )
                : base( aParent )
            {
                _CurrentTarget = aPowerUp;
            }

            public override void Start()
            {
                _Parent.Dive();
            }

            /// <summary>
            /// When the grab animation ends, the avatar returns underground (or stays up in
            /// whirlwind). The power-up is removed from the grid and destroyed, and clearing
            /// _CurrentTarget finishes the order.
            /// </summary>
            public override void AnimationEnded( string animName )
            {
                if( animName == _Parent.FindAnim( "grab_power_up" ) )
                {
                    _Parent.FinishGrabPowerUp();
                    _HasStartedPickUp = false;
                    TowerBase collidable = CurrentTarget.Parent.As<TowerBase>();
                    if( collidable != null )
                    {
                        LevelState.Instance.RemoveFromGrid( collidable );
                    }

                    Game.Instance.DestroyEntity( CurrentTarget.Parent );

                    _CurrentTarget = null;

                    if( _Parent.IsInWhirlwind )
                    {
                        _Parent.PlayAnim( "whirlwind_idle" );
                    }
                    else
                    {
                        _Parent.PlayAnim( "underground" ); 
                    }
                }
            }

            public override void Update( float dt )
            {
                if( CurrentTarget != null )
                {
                    Entity targetEntity = CurrentTarget.Parent;
                    if( targetEntity.As<Transform>() == null )
                    {
                        _CurrentTarget = null;
                    }
                }

                // The avatar travels to the power-up's position; on arrival it activates the
                // power-up for this avatar, shakes the camera and notifies the power-up entity.
                if( ( CurrentTarget != null ) && !_HasStartedPickUp )
                {
                    if( _Parent.MoveToPoint(CurrentTarget.Parent.As<Transform>().Pos, dt ) )
                    {
                        CurrentTarget.Activate( _Parent );
                        Game.Instance.DoCameraShake();
                        _HasStartedPickUp = true;

                        CurrentTarget.Parent.SendMessage( "PowerUpPickUp" );
                    }
                }
            }
            protected override bool ReplaceOrder( AvatarOrder aNewOrder )
            {
                return false;
            }

            public override bool IsFinished
            {
                get { return ( CurrentTarget == null ); }
            }
            /// <summary>
            /// Expects the power-up entity to carry a TowerBase, and is read only while the target
            /// is still set.
            /// </summary>
            public override Point TargetLoc
            {
                get { return CurrentTarget.Parent.As<TowerBase>().GridLocation; }
            }
        }

        /*
         * Breaking rocks
         */

        public class BreakRock : AvatarOrder
        {
            private BreakableRock _Rock;
            public BreakableRock Rock { get { return _Rock; } }

            public override string ToString()
            {
                return ( Rock == null ) ? "null BreakRockOrder" : "BreakRockOrder to " + Rock.GridLocation;
            }

            /// <summary>
            /// _bCanceling is set once ReplaceOrder has begun backing out of a break in progress,
            /// after which Update does nothing. _bStartedBreaking keeps Update from moving once the
            /// start animation has begun.
            /// </summary>
            bool _bCanceling = false;
            bool _bStartedBreaking = false;
            /// <summary>
            /// Needs both the rock to be gone or broken and any start or finish animation to have
            /// ended. FinishBreakingRock sets _Rock to null, so a broken rock's order still waits
            /// for its finish animation.
            /// </summary>
            public override bool IsFinished
            {
                get 
                { 
                    return ( ( _Rock == null ) || _Rock.IsBroken ) && ( _sPlayingAnim == null );
                }
            }


            /// <summary>
            /// Handle of the rock's breaking sound, or -1 when none was started.
            /// </summary>
            private int _breakingSound = -1;
            public BreakRock( Avatar aParent, BreakableRock aRock )
                : base( aParent )
            {
                _Rock = aRock;
                _Rock.SelectForBreaking();
            }

            public override void CancelOrder()
            {
                if( _Rock != null )
                {
                    _Rock.CancelForBreaking();
                }
            }

            public override void Start()
            {
                _Parent.Dive();
            }
            /// <summary>
            /// Moves to the rock until arrival and then starts the initial animation. Once the rock
            /// reports broken, the finish sequence runs.
            /// </summary>
            public override void Update( float dt )
            {
                if( _bCanceling || ( _Rock == null ) )
                {
                    return;
                }

                if( !_bStartedBreaking && !_Rock.IsBreaking )
                {
                    // If we're at our destination, play an animation, scan for audio events, update rotations, etc.
                    if( _Parent.MoveToPoint( _Rock.Parent.As<Transform>().Pos, dt ) )
                    {
                        StartInitialAnim();
                        return;
                    }
                }
                
                if( _Rock.IsBroken )
                {
                    FinishBreakingRock( );
                }
            }
            
            /// <summary>
            /// Turns the avatar, stops the trail and dig loop, starts the breaking sound and plays
            /// the rock's start animation.
            /// </summary>
            private void StartInitialAnim()
            {
                /*
                 * Begin upheaval
                 */
                // Orient us towards the target, but back up a little bit.
                Transform parentTransform = _Parent.Parent.As<Transform>();

                // The avatar faces opposite the rock's facing direction. Example: direction (0, 0,
                // 1) gives offset (0, 0, 20), and facing the point 20 units back along -Z turns
                // the avatar toward -Z.
                Vector3 targetOffsetPos = _Rock.AvatarFacingDirection * 20f;
                if( _Rock.ShouldRotateAvatarFacing )
                {
                    targetOffsetPos = Utils.RotateByQuat( targetOffsetPos, _Rock.Parent.As<Transform>().Rot );
                }

                Vector3 targetFacingPos = parentTransform.Pos - targetOffsetPos;
                _Parent.FaceObject( targetFacingPos );

                if( _Parent._ParticleComp != null )
                {
                    _Parent._ParticleComp.StopFade();
                }
                _Parent.StopDigLoop();
                if( _Rock.BreakingSound != null )
                {
                    _breakingSound = Interop.PlaySoundCue( _Rock.BreakingSound );
                }

                _bStartedBreaking = true;
                _sPlayingAnim = _Parent.PlayAnim( _Rock.StartLoopAnim );
                // Without WaitForStartAnim, or when no start animation resolves, the breaking loop
                // begins immediately. Otherwise AnimationEnded starts it when the start animation
                // ends.
                if( !_Rock.WaitForStartAnim )
                {
                    _sPlayingAnim = null;
                }

                if( _sPlayingAnim == null )
                {
                    StartBreakingLoop();
                }
            }

            private void StartBreakingLoop()
            {
                _Rock.StartBreaking();
                _Parent.PlayAnim( _Rock.BreakLoopAnim );
            }

            /// <summary>
            /// Last step, run after the finish animation or at once if there is none. It resumes
            /// the trail and dig loop and stops the breaking sound; clearing _sPlayingAnim then
            /// lets IsFinished become true.
            /// </summary>
            private void Finish()
            {
				if( _Parent._ParticleComp != null )
                {
                    _Parent._ParticleComp.Start();
				}
                _Parent.DigLoop = Interop.PlaySoundCue("avatar_dig_loop");
                Interop.StopSound( _breakingSound );

                _sPlayingAnim = null;
            }
			
			/// <summary>
			/// breakRock false, passed when backing out of an unbroken rock, plays the dive cue
			/// instead of the rock's finish sound.
			/// </summary>
			private void FinishBreakingRock( bool breakRock = true )
			{
				// Do animation stuff.
				Interop.StopSound( _breakingSound );

				if( breakRock )
				{
                    if( _Rock.FinishBreakingSound != null )
                    {
					    Interop.PlaySoundCue( _Rock.FinishBreakingSound );
                    }
                }
				else
				{
					Interop.PlaySoundCue("avatar_dive");					
				}

                _sPlayingAnim = _Parent.PlayAnim( _Rock.FinishLoopAnim );

				// And dive.
				_Rock = null;

                if( _sPlayingAnim == null )
                {
                    Finish();
                }
			}

            protected override bool ReplaceOrder( AvatarOrder aNewOrder )            
            {
                // The same rock is never a replacement, and CanQueueOrder rejects it too, so a
                // repeated break command for this rock is dropped.
                if( ( ( aNewOrder as BreakRock ) != null ) && 
                    ( _Rock != null ) &&
                    ( ( ( aNewOrder as BreakRock ).Rock == _Rock ) ) )
                {
                    return false;
                }

                // If the rock is broken, or our animation hasn't finished, start canceling
                if( !( _Rock == null ) &&
                    !_Rock.CanQueueCollection &&
                    !_Rock.IsBroken && 
                    !_bCanceling )
                {
                    // For a committed rock (cannot queue collection, not broken, not already
                    // cancelling), progress decides. If it is breaking or an animation is playing,
                    // it stops breaking, plays the exit and returns false so the new order queues
                    // behind. If it has not started, it returns true and is replaced outright. In
                    // every other case the new order queues.
                    if( _Rock.IsBreaking ||
                        ( _sPlayingAnim != null ) )
                    {
                        _Rock.StopBreaking();
                        // We have to get out of there!  Finish animations appropriately.
                        FinishBreakingRock( _Rock.IsBroken );
                        _bCanceling = true;
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Accepts any order except a BreakRock for the rock this order still holds.
            /// </summary>
            protected override bool CanQueueOrder( AvatarOrder aNewOrder )
            {
                return ( ( aNewOrder as BreakRock ) == null ) ||
                    ( _Rock == null ) ||
                    ( ( ( aNewOrder as BreakRock ).Rock != _Rock ) );
            }

            /*
             * Animation states
             */
            public override Point TargetLoc
            {
                get { return _Rock.GridLocation; }
            }

            /// <summary>
            /// Resolved name of the start or finish animation the order is waiting on, or null when
            /// none.
            /// </summary>
            private string _sPlayingAnim = null;
            /// <summary>
            /// When the awaited animation ends with the rock already released, it was the finish
            /// animation, so Finish runs. With the rock still held, a match with the resolved
            /// StartLoopAnim starts the breaking loop.
            /// </summary>
            public override void AnimationEnded( string asAnimName )
            {
                if( _sPlayingAnim != null && asAnimName == _sPlayingAnim )
                {
                    if( _Rock == null )
                    {
                        Finish();
                    }
                    else
                    {
                        if( asAnimName == _Parent.FindAnim( _Rock.StartLoopAnim ) )
                        {
                            StartBreakingLoop();
                        }
                    }
                }
            }
        }
	}
}
