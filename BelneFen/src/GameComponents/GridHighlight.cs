/*
 * Places a highlight mesh on one level grid cell and decides whether it shows and which material
 * it wears. It hides when an avatar stands on the cell or the cell is outside the level, and
 * otherwise chooses by the grid object found there. GridPos and Update both feed UpdateGridPos
 * with the cell and an avatar-occupancy test built from Avatar.ApplyToAllAvatars. UpdateGridPos
 * does no work when neither the cell nor the occupancy changed. Init must run before any position
 * update because it resolves the entity and transform components used there.
 */
using System;
using System.Linq;

using AresInterop;
using Microsoft.Xna.Framework;
using AresInterop.NativeComponents; 

namespace BelneFen.GameComponents
{
    public class GridHighlight : AresScriptComponent
    {
        OgreEntityComponent _OgreEnt;
        Transform _Trans; 
        /// <summary>
        /// Occupancy flag from the last UpdateGridPos; with _GridLocation it lets unchanged calls
        /// return early.
        /// </summary>
        bool _WasOnAvatar = false;
        /// <summary>
        /// Position in toggle_mats used by ToggleMaterial; 0 matches the material Init applies.
        /// </summary>
        int _MatIndex = 0;
        bool _ManualMatSwap = false; 
        
        String _MeshName = ""; 
        String _FloatingMeshName = ""; 
        String _BaseMaterial = "";
        String _MoveMaterial = ""; 
        String _BreakRockNode = ""; 

        public Point GridPos
        {
            get
            {
                return _GridLocation;
            }
            set 
            {
                // Runs the same avatar test as Update, so a cell holding an avatar hides the
                // highlight as soon as it is assigned.
                UpdateGridPos(value, Avatar.ApplyToAllAvatars(delegate(Avatar avatar) {
                    return avatar.GridPos == value;
                }, false));
            }
        }

        /// <summary>
        /// Starting at (-1, -1) means the first UpdateGridPos with any other cell gets past the
        /// early return.
        /// </summary>
        Point _GridLocation = new Point(-1, -1);
        
        public bool Visible
        {
            set
            {
                _OgreEnt.SetVisible(value);
            }
        }

        public GridHighlight(Entity e, String aData)
            : base(e, aData)
        {
            Logger.Assert(_CreationData.SafeGet("mesh_name", ref _MeshName), "GridHighlight object requires mesh_name");
            Logger.Assert(_CreationData.SafeGet("floating_mesh_name", ref _FloatingMeshName), "GridHighlight object requires floating_mesh_name");
            Logger.Assert(_CreationData.SafeGet("base_material", ref _BaseMaterial), "GridHighlight object requires base_material");
            Logger.Assert(_CreationData.SafeGet("move_material", ref _MoveMaterial), "GridHighlight object requires move_material");
            Logger.Assert(_CreationData.SafeGet("break_rock_node", ref _BreakRockNode), "GridHighlight object requires break_rock_node");

            // Only the key's presence is tested here; Init and ToggleMaterial later read it as an
            // indexed list of material names.
            _ManualMatSwap = _CreationData.Contains("toggle_mats") ;
        }

        public override void Init()
        {
            _OgreEnt = Parent.As<OgreEntityComponent>();
            Logger.Assert(_OgreEnt != null, "Could not find OgreEntityComponent for GridHighlight object!");

            _Trans = Parent.As<Transform>();
            Logger.Assert(_Trans != null, "Could not find Transform component for GridHighlight object!");
            
            _OgreEnt.PlayAnim("JackhammerAnim", true);
            // Stays hidden until UpdateGridPos decides visibility.
            Visible = false;

            if (_ManualMatSwap)
            {
                LitJson.JsonData mats = _CreationData["toggle_mats"];
                // The first listed material is applied here, matching _MatIndex starting at 0.
                _OgreEnt.SetMaterial((string)mats[0], _MeshName);
            }
        }

        public override void Update(float t, float dt)
        {
            UpdateGridPos(_GridLocation, 
                Avatar.ApplyToAllAvatars(delegate(Avatar avatar) { return avatar.GridPos == _GridLocation; }, false));
        }

        public override void HandleMessage(Message msg)
        {
            
        }
        
        public void UpdateGridPos(Point abNewPos, bool abOnAvatar)
        {
            if (abNewPos == _GridLocation && abOnAvatar == _WasOnAvatar)
            {
                return;
            }
            _WasOnAvatar = abOnAvatar;
            _GridLocation = abNewPos;

            // The transform moves before the visibility checks, so a hidden highlight still
            // follows its cell.
            _Trans.Pos = LevelState.Instance.GridToPos(_GridLocation.X, _GridLocation.Y);

            if (_WasOnAvatar || !LevelState.Instance.WithinBounds(_GridLocation))
            {
                _OgreEnt.SetVisible(false);
            }
            else
            {
                GridObject obj = LevelState.Instance.GetObjectAt(_GridLocation);

                if (obj == null)
                {
                    _OgreEnt.SetVisible(true);
                    if (!_ManualMatSwap)
                    {
                        _OgreEnt.SetMaterial(_MoveMaterial, _MeshName);
                    }
                    // An empty cell never shows the rock-break node.
                    ShowRockBreak(null);
                }
                else
                {
                    bool can_break = PlayerProfile.Instance.CanBreakRocks;

                    BreakableRock rock = obj as BreakableRock;
                    // A rock shows the highlight only if the player can break rocks; any other
                    // object shows it when it can be moved onto. For example, a rock with
                    // can_break false is hidden and gets no break node.
                    _OgreEnt.SetVisible(rock != null ? can_break : obj.CanMoveOnTopOf);
                    ShowRockBreak(can_break ? rock : null);

                    // With toggle_mats set, ToggleMaterial alone controls the material, so the
                    // move and base swaps are skipped.
                    if (!_ManualMatSwap)
                    {
                        _OgreEnt.SetMaterial(_BaseMaterial, _MeshName);
                    }
                }
            }
        }

        public void ShowRockBreak(BreakableRock aRock)
        {
            String matName = String.Empty; 
            if (aRock != null)
            {
                matName = aRock.MouseoverType;
            }

            // A null rock and a rock whose MouseoverType is empty both hide the break node and
            // leave the floating mesh's material as it was.
            _OgreEnt.SetNodeVisibility(_BreakRockNode, matName != String.Empty);
            if (matName != String.Empty)
            {
                _OgreEnt.SetMaterial(matName, _FloatingMeshName);
            }            
        }
        
        public void ToggleMaterial()
        {
            if (!_ManualMatSwap)
            {
                return;
            }

            LitJson.JsonData mats = _CreationData["toggle_mats"];
            _MatIndex++;
            // Wraps around the list: with three materials the index runs 1, 2, 0, 1.
            if (_MatIndex >= mats.Count)
            {
                _MatIndex = 0;
            }
            _OgreEnt.SetMaterial((string)mats[_MatIndex], _MeshName);           
        }
    }
}
