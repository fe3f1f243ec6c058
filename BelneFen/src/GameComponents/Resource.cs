/*
 * A harvestable grid object that grows to max_growth, plus one with the fez hat, and yields that
 * many resource entities. StartHarvest spawns the first at once, and Update then spawns one more
 * every time_between_harvest seconds. When growth reaches zero it plays the death animation and,
 * after death_anim_length, destroys the entity and updates the level's resource counters. Each
 * spawned entity tweens to the HUD coconut bag carrying this resource's value. Hover, click and
 * animation-end handlers pick animations, and a click stops hover from changing them.
 */
using System;
using Microsoft.Xna.Framework;
using AresInterop;
using AresInterop.NativeComponents;
using BelneFen.Panels;
using LitJson;

namespace BelneFen.GameComponents
{
	public class Resource : GridObject
	{
        private float _TimeBetweenHarvest;

        /// <summary>
        /// A shared countdown: time until the next harvest while being consumed, then time left in
        /// the death animation once harvested.
        /// </summary>
        private float _ConsumeTimer;
        private bool _IsBeingConsumed, _ResourceHarvested;
        
		private bool _FirstUpdate;
        
        /// <summary>
        /// _GrowthAmount is what remains to harvest; _TotalGrowth is its value when harvesting
        /// started and is used to pick harvest sounds.
        /// </summary>
        private int _MaxGrowth, _TotalGrowth, _GrowthAmount;

        private string _BirthAnim;
        private string _HarvestAnim;
        private string _DeathAnim;
        private string _IdleAnim;
        private string _HoverUpAnim;
        private string _HoverUpIdleAnim;
        private string _ClickAnim;

        private bool _WasClicked;
        private OgreEntityComponent _OgreEnt;

        public bool IsBeingConsumed { get { return _IsBeingConsumed; } }
        public bool ResourceHarvested { get { return _ResourceHarvested; } }
        /// <summary>
        /// Read from creation data on each access, and also sent as the arrive data of each spawned
        /// resource.
        /// </summary>
        public int Value { get { return (int)_CreationData["value"]; } }

        public Resource( Entity e, string data )
			: base( e, data )
		{
            _TimeBetweenHarvest = 5.0f;
            _ConsumeTimer = 10.0f;
            _FirstUpdate = true;
            
            // The 5.0 default is replaced by the required time_between_harvest value.
            _TimeBetweenHarvest = (float)_CreationData["time_between_harvest"];
            _MaxGrowth = (int)_CreationData["max_growth"];

            JsonData anims = _CreationData["anims"];
            anims.SafeGet("birth", ref _BirthAnim);
            anims.SafeGet("resource_harvest", ref _HarvestAnim);
            anims.SafeGet("death", ref _DeathAnim);
            anims.SafeGet("idle", ref _IdleAnim);
            anims.SafeGet("hover_on", ref _HoverUpAnim);
            anims.SafeGet("hover_on_idle", ref _HoverUpIdleAnim);
            anims.SafeGet("click", ref _ClickAnim);
        }

        public override void Init()
        {
			if(PlayerProfile.Instance.Hat == "hat_fez"){
				++_MaxGrowth;
			}
			
            _OgreEnt = Parent.As<OgreEntityComponent>();
            if (_OgreEnt == null)
            {
                Logger.Warn("Resource with no OgreEntityComponent created!");
            }
        }
        
        public override void Update( float t, float dt )
        {
            // The birth animation and full growth wait for the first update; ForceFullGrown clears
            // the flag to skip the animation.
            if (_FirstUpdate)
            {
                
                if (_OgreEnt != null)
                {
                    _OgreEnt.PlayAnim(_BirthAnim, false);
                }
                
                _GrowthAmount = _MaxGrowth;
                
                _FirstUpdate = false;
            }
            
			// dt > 0 keeps paused frames from advancing the countdown.
			if( _IsBeingConsumed && !_ResourceHarvested && dt > 0 && _ConsumeTimer > 0.0f )
			{
				_ConsumeTimer -= dt;
                if( _ConsumeTimer <= 0.0f )
				{
					_ConsumeTimer = 0.0f;
                    
					// When growth is used up, the same timer is reused for the death animation.
					// Example: max growth 3 with 2 seconds between harvests spawns resources at 0,
					// 2 and 4 seconds, and the death animation starts at 6.
					if (_GrowthAmount == 0)
					{
                        _ResourceHarvested = true;
						
                        if (_OgreEnt != null)
						{
                            _OgreEnt.PlayAnim(_DeathAnim, false);
                        }
                        
                        _ConsumeTimer = (float)_CreationData["death_anim_length"];
					}
					else
					{
						Harvest();
					}
				}
			}            

			// This also runs in the frame the death animation starts, so that frame's dt already
			// counts against it.
			if( _ResourceHarvested && dt > 0 )
			{
				_ConsumeTimer -= dt;
				if( _ConsumeTimer <= 0.0f )
				{
					// Destroys the entity, removes it from the grid and moves one resource from
					// the live count to the harvested count.
					Game.Instance.DestroyEntity( Parent );
					LevelState.Instance.RemoveFromGrid( this );
					--LevelState.Instance.NumberResources;
					++LevelState.Instance.NumberResourcesHarvested;
				}
			}

        }

        public override void HandleMessage(Message msg)
        {
            switch( msg.MessageType )
            {
                case "AnimationEnded":
                    string gemAnimName = "";
                    msg.Data.SafeGet("anim_name", ref gemAnimName);
                    OnAnimationEnded( gemAnimName, msg.Data );
                    break;
            }
        }

		private void OnAnimationEnded( string asAnimName, JsonData data )
		{
			// Once harvested, the death animation must not be replaced.
			if( ResourceHarvested )
            {
                return;
            }
			
            // Birth leads into a looping idle only when an idle animation is configured; hover-on
            // leads into its own looping idle.
            if( _IdleAnim != null && asAnimName == _BirthAnim )
            {
                _OgreEnt.PlayAnim( _IdleAnim, true );
            }
            else if( asAnimName == _HoverUpAnim )
            {
				_OgreEnt.PlayAnim( _HoverUpIdleAnim, true );
            }
        }
        
        /// <summary>
        /// True if the ray hits any clickable collidable on the entity.
        /// </summary>
        public bool DoesRayIntersect(Ray aRay)
        {
            SimpleCollidable[] collidables = Parent.AsAll<SimpleCollidable>();
            if (collidables != null)
            {
                foreach (SimpleCollidable col in collidables)
                {
                    if (col.CanBeClicked && col.TestRayIntersection(aRay.Position, aRay.Direction))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        
        /// <summary>
        /// With no growth left, harvesting is skipped and the death animation starts at once.
        /// </summary>
        public void StartHarvest()
        {
            _IsBeingConsumed = true;
            _TotalGrowth = _GrowthAmount;

			if( _TotalGrowth > 0 )
			{
				Harvest();
			}
			else
			{
				_ResourceHarvested = true;
				
				if( _OgreEnt != null )
				{
					_OgreEnt.PlayAnim( _DeathAnim, false );
				}
				_ConsumeTimer = (float)_CreationData["death_anim_length"];
			}
        }

		private void Harvest()
		{
			// The index counts harvests already done and is clamped to the last sound. Example: a
			// total of 3 with 2 sounds gives indexes 0, 1, then 1.
			int index = _TotalGrowth - _GrowthAmount;
			index = Math.Min(index, _CreationData["harvest_sounds"].Count - 1);
			Interop.PlaySoundCue((string)_CreationData["harvest_sounds"][index]);
			
			// The default resource type when creation data has no "resource"; Load uses the same
			// default so this type gets loaded.
			var resourceName = "level/vis_money";
			_CreationData.SafeGet("resource", ref resourceName);
			
			if( Tutorial.Instance != null )
			{
				Tutorial.Instance.OnTreeHarvested();
			}
			
			var newRes = Game.Instance.CreateEntityFromType( resourceName );

			Transform resourceTransform = newRes.As< Transform >();
			Vector3 resourcePos = resourceTransform.Pos;

			// The new entity's own position is treated as an offset from this resource.
			Vector3 parentPos = Parent.As< Transform >().Pos;
			resourceTransform.Pos = resourcePos + parentPos;

			_GrowthAmount--;
			
			if( _OgreEnt != null )
			{
				_OgreEnt.PlayAnim( _HarvestAnim, false );
			}
			
			var component = newRes.As< TweenToPointComponent >();
			if( component != null )
			{
				component.ToPoint = Hud.Instance.CoconutBagPosition;
				JsonData data = new JsonData(JsonType.String);
			    data = Value.ToString();
				component.ArriveData = data;
			}

            // Restarts the countdown to the next harvest.
            _ConsumeTimer = _TimeBetweenHarvest;
		}

		public void ForceFullGrown()
		{
            _GrowthAmount = _MaxGrowth;
            _FirstUpdate = false;
		}

        public void PlaySpawnSound()
        {
            if( _CreationData.Contains( "spawn_sound" ) )
            {
                Interop.PlaySoundCue( (string)_CreationData["spawn_sound"] );
            }

			Resource[] resArray = EntityManager.GetAllComponents< Resource >();
			int count = 3;
			_CreationData.SafeGet("avatar_vo_min_trees", ref count);
			// The voice-over plays when the number of Resource components is a multiple of
			// avatar_vo_min_trees, which defaults to 3; a value of 0 turns it off. Example: with
			// 3, totals of 3, 6 or 9 trigger it.
			if( count != 0 && resArray != null && resArray.Length % count == 0 )
			{
				GopherVO.Instance.CheckVOEvent( "avatar_coconut_spawnVO", false );
			}
        }

        public void SelectForHarvesting()
        {
            if (_OgreEnt != null && !ResourceHarvested)
            {
                _OgreEnt.PlayAnim(_ClickAnim, false);
            }
            
            // While this is set, entering and leaving hover leave the animation alone.
            _WasClicked = true;
        }

        public void CancelForHarvesting()
        {
            if (_OgreEnt != null && !ResourceHarvested)
            {
                _OgreEnt.PlayAnim(_IdleAnim, false);
            }
            
            _WasClicked = false;
        }

        public void OnEnterHover()
        {
            if ( _OgreEnt != null && !_WasClicked && !ResourceHarvested)
			{
                _OgreEnt.PlayAnim(_HoverUpAnim, false);
			}
        }
        
        public void OnExitHover()
        {
            if ( _OgreEnt != null && !_WasClicked && !ResourceHarvested)
            {
                _OgreEnt.PlayAnim(_IdleAnim, false);
            }
        }

		/// <summary>
		/// Returns the component list of the resource type this object spawns, so that type is
		/// loaded along with this entity.
		/// </summary>
		public static string[] Load( string asType, string asData )
		{
			JsonData creationData = JsonMapper.ToObject( asData );
	
			var resourceName = "level/vis_money";
			creationData.SafeGet("resource", ref resourceName);
			
			return EntityManager.LoadComponentsFromType( resourceName );
		}
	}
}
