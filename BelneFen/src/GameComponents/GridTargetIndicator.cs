/*
 * Shows one ground marker per footprint cell of the tower it is attached to, and moves the markers
 * each frame onto the grid cells that tower currently covers. The constructor reads the footprint
 * offsets, Init creates the markers, and Update places them, hiding any marker on an out-of-bounds
 * cell or on a cell held by an object that is neither a tower nor a resource. All markers are
 * hidden when the tower starts dropping, when it receives "OnTowerPlaced", or when a fade set
 * through SetVisible runs out. Init must run before SetVisible, Update or Die, since they all
 * index _TargetEffects.
 */
using System;
using System.Linq;
using AresInterop;
using AresInterop.NativeComponents;
using BelneFen.Panels;
using Microsoft.Xna.Framework;

namespace BelneFen.GameComponents
{
    public class GridTargetIndicator : AresScriptComponent
    {
        /// <summary>
        /// Cells relative to the tower's anchor cell, one per marker.
        /// </summary>
        protected Point[] _Footprint = null;
        protected Entity[] _TargetEffects = null;
        protected TowerBase _ParentTower = null;
        
        private bool _IsShowing = true;
        /// <summary>
        /// When set, Update hides every marker whatever the state of its cell.
        /// </summary>
        public bool IsOutOfBounds = false;
        /// <summary>
        /// Seconds left before a delayed hide; 0 means no hide is pending.
        /// </summary>
        private float _FadeTime = 0.0f;
        
        public GridTargetIndicator(Entity e, string data)
            : base(e, data)
        {
            LitJson.JsonData footprintData = _CreationData["footprint"];
            _Footprint = new Point[footprintData.Count];
            for (int i = 0; i < footprintData.Count; i++)
            {
                // Each entry is read as an [x, y] pair, so [[0,0],[1,0]] gives a two-cell
                // footprint.
                _Footprint[i] = new Point((int)footprintData[i][0], (int)footprintData[i][1]);
            }
        }

        public override void Init()
        {
            base.Init();

            // Update and GetFootprintAt use _ParentTower without a null check, so the owning
            // entity needs a TowerBase.
            _ParentTower = Parent.As<TowerBase>();

            int len = _Footprint.Length;
            _TargetEffects = new Entity[len];
            for (int i = 0; i < len; i++)
            {
                // One marker per footprint cell, created in footprint order.
                _TargetEffects[i] = Game.Instance.CreateEntityFromType("level/grid_buff");
            }

            SetVisible(true);
        }

        /// <summary>
        /// Applies the visibility to every marker at once; a positive fFadeTime does not delay this
        /// call but arms the countdown in Update, so SetVisible(true, 2) shows the markers now and
        /// hides them about 2 seconds later.
        /// </summary>
        public void SetVisible(bool bIsVisible, float fFadeTime = 0)
        {
            _IsShowing = bIsVisible;
            _FadeTime = fFadeTime;
            for (int i = 0; i < _TargetEffects.Length; i++)
            {   
                _TargetEffects[i].As<OgreEntityComponent>().SetVisible(bIsVisible);
            }
        }

        public void Die()
        {           
            for (int i = 0; i < _TargetEffects.Length; i++)
            {
                Game.Instance.DestroyEntity(_TargetEffects[i]);
            }
        }
        
        public override void Update( float t, float dt )
        {
            // Checked only while showing, so the hide and log happen once per drop rather than
            // every frame.
            if (_IsShowing && _ParentTower.IsDropping)
            {
                Logger.Log("Parent tower is dropping. Setting to false");
                SetVisible(false);
            }

            if (_FadeTime > 0)
            {
                // With _FadeTime 0.5 and dt 0.2 the value goes 0.3, 0.1, then -0.1, and the
                // markers hide on the third frame; SetVisible(false) also resets _FadeTime to 0,
                // which stops the countdown.
                _FadeTime -= dt;
                if (_FadeTime <= 0)
                {
                    SetVisible(false);
                }
            }

            if( !_IsShowing )   
                return;

            // Get coordinate from position. Convert to matrix + offset. Convert back to positions. Set positions.
            Vector3 pos = Parent.As<Transform>().Pos;

            // We need to account for the object's origin not being in the center of its footprint;
            // We accomplish this by transforming the tower's offset by its rotation as well, then subtracting that from the tower's position
            Matrix transRot = Matrix.CreateFromQuaternion(Parent.As<Transform>().Rot);
            Vector3 posOffset = Vector3.Transform(_ParentTower.Offset, transRot);
            pos -= posOffset;
            
            // The corrected position gives the anchor cell, and GetFootprintAt turns the footprint
            // offsets into the cells covered at that anchor.
            Point coord = LevelState.Instance.PosToGrid(pos);
            Point[] fp = GetFootprintAt(coord);
            for (int i = 0; i < fp.Length; i++)
            {
                Vector3 p = LevelState.Instance.GridToPos(fp[i]);
                // Markers are moved even if they are hidden below, so a cell that comes back in
                // bounds shows its marker in the right place.
                _TargetEffects[i].As<Transform>().Pos = p;
                p.Y += 0.001f; // float just above level
            }

            for (int i = 0; i < fp.Length; i++)
            {
                Point c = fp[i];
                if( IsOutOfBounds || !LevelState.Instance.WithinBounds( c ) )
                {
                    _TargetEffects[i].As<OgreEntityComponent>().SetVisible( false );
                }
                else
                {
                    TowerBase tower = null;
                    Resource foliage = null;

                    // An empty cell, or a cell holding a tower or a resource, shows its marker;
                    // any other grid object hides it.
                    GridObject objAtCoord = LevelState.Instance.GetObjectAt(c);
                    if (objAtCoord != null)
                    {
                        Entity parent = objAtCoord.Parent;
                        tower = parent.As<TowerBase>();
                        parent = objAtCoord.Parent;
                        foliage = parent.As<Resource>();
                        if ( tower == null && foliage == null )
                        {
                            _TargetEffects[i].As<OgreEntityComponent>().SetVisible( false );
                            continue;
                        }
                    }

                    _TargetEffects[i].As<OgreEntityComponent>().SetVisible( true );
                }
            }
            
            Vector3 effectPos = Parent.As<Transform>().Pos;            
            effectPos.Y += 0.001f; // float just above level
        }

        public override void HandleMessage(Message msg)
        {
            switch (msg.MessageType)
            {
                case "OnTowerPlaced":
                    Logger.Log("Parent tower placed. Setting to false");
                    SetVisible(false);
                    break;
            }
        }

        /// <summary>
        /// Rotates the footprint about the tower's pivot by its current rotation; Update indexes
        /// markers with the same i, so the result must not hold more points than _TargetEffects.
        /// </summary>
        public Point[] GetFootprintAt(Point atCoord)
        {
            return GridObject.TransformPoints(atCoord, _Footprint, _ParentTower.RotationPivot, _ParentTower.Rotation);
        }
    }
}
