/*
 * Fires mammoth weapons from a tower. Each frame it advances a timer while the owning tower is
 * placed and the game is running. Once the timer reaches the configured delay, scaled by the
 * tower's rate-of-fire multiplier, it spawns a "weapons/mammoth" entity. The spawn cell is chosen
 * again on every shot, from path nodes next to the tower or else from the line-of-sight path, and
 * the new mammoth starts pathing from there. Init must run before Update, because Update reads the
 * parent tower that Init caches.
 */
using System;
using System.Collections.Generic;
using AresInterop;
using AresInterop.NativeComponents;
using Microsoft.Xna.Framework;
using BelneFen.Panels;
namespace BelneFen.GameComponents
{
	/*
		This class controls Mammoth weapon behavior. Mammoth weapon must be attached
		to an entity which has a MammothBehavior component on it.
	 */
	public class MammothBehavior : AresScriptComponent
	{
            /// <summary>
            /// Grid cell for the next spawn, overwritten by DetermineSpawnPoint on every shot.
            /// </summary>
            private Point _MammothSpawnPoint = new Point();
		protected float _FireTimer = 0;
		protected TowerBase _ParentTower;

		protected float _FireDelay = 1.0f;

		public MammothBehavior(Entity e, string data) : base(e, data) 
		{
			// Without "rate_of_fire" in the creation data the delay stays at one second.
			if (this._CreationData.Contains ("rate_of_fire")) 
			{
				this._FireDelay = (float) this._CreationData ["rate_of_fire"];
			}
		}

		public override void Init()
		{
			base.Init();
			// Cached once here; Update and DetermineSpawnPoint both rely on it.
			this._ParentTower = base.Parent.As<TowerBase>();
		}

		public void Die()
		{

		}

		public override void Update(float t, float dt)
		{
			if ( ! this._ParentTower.Placed || Game.Instance.IsGameOver) 
			{
				return; 
			}

			// The timer keeps growing while the tower is disabled, so a tower that is re-enabled
			// after a long pause fires at once.
			this._FireTimer += dt;
			// Example: a delay of 1.0 and a multiplier of 0.5 give a shot every 0.5 seconds of
			// accumulated dt.
			float fireDelay = this._FireDelay * this._ParentTower.GetRateOfFireMultiplier ();
			if ( _ParentTower.Enabled && this._FireTimer >= fireDelay ) 
			{
				this.OnFire ();
			}
		}

		public override void HandleMessage(Message msg)
		{
		}

		public void OnFire()
		{  
                  this.DetermineSpawnPoint();
			// Reset to zero rather than reduced by the delay, so any overshoot is dropped.
			this._FireTimer = 0;

                  Entity mammoth = Game.Instance.CreateEntityFromType( "weapons/mammoth" );
                  Transform mamTransform = mammoth.As<Transform>();

                  mamTransform.Pos = LevelState.Instance.GridToPos(this._MammothSpawnPoint);
            
                  MammothState state = mammoth.As<MammothState>();
                  // Pathing starts only after the position is set, so it begins from the spawn
                  // cell.
                  state.StartPathing();
		}

            /// <summary>
            /// Determines the mammoth spawn point based on my location and adjacent paths.
            /// </summary>
            private void DetermineSpawnPoint()
            {
                  Point myPoint = LevelState.Instance.PosToGrid( Parent.As<Transform>().Pos );
                  // Candidates keep the order GetAdjacentPoints returns, so the first adjacent
                  // path node becomes the spawn point.
                  Point[] checkPoints = this._ParentTower.GetAdjacentPoints( myPoint );

                  List<Point> pathNodes = new List<Point>();
                  for( int i = 0, max = checkPoints.Length; i < max; ++i )
                  {
                        GridObject obj = LevelState.Instance.GetObjectAt( checkPoints[i] );
                  
                        if( obj != null )
                        {
                              if( obj.IsPathNode )
                              {
                                    pathNodes.Add( new Point(checkPoints[i].X, checkPoints[i].Y) );
                              }
                        }
                  }

                  // If not near any nodes spawn on the line of sight movement path.
                  if( pathNodes.Count < 1 )
                  {
                        // Every line-of-sight point is added, but only the first is used below.
                        Point[] sightLine = 
                              LevelState.Instance.LineOfSightPathPoints( myPoint );
                        
                        for( int i = 0, max = sightLine.Length; i < max; ++i )
                        {
                              pathNodes.Add(new Point(sightLine[i].X, sightLine[i].Y));
                        }
                  }

                  this._MammothSpawnPoint = pathNodes[0];
            }

            public static string[] Load(string asType, string asData)
            {
                  return EntityManager.LoadComponentsFromType("weapons/mammoth");
            }
      }
}
