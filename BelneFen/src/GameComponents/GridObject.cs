/*
 * Places a multi-cell object on the level grid. A footprint of cell offsets from creation data is
 * rotated about a pivot in quarter turns and shifted to a grid cell, giving the occupied cells,
 * their neighbours and any required path cells. Rotation is kept as a four-step value that also
 * sets the entity transform's quaternion. SetPosition turns a grid cell into a world position
 * using that rotation, the offset and the pivot. OnPlaced and OnRemoved track placement, and only
 * the grid location and rotation are saved and restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AresInterop;
using LitJson;
using Microsoft.Xna.Framework;


namespace BelneFen.GameComponents
{
    public class GridObject : AresScriptComponent
    {
        /// <summary>
        /// Cell offsets relative to the object's origin, before rotation; creation data must supply
        /// them.
        /// </summary>
        protected Point[] _Footprint;
        /// <summary>
        /// Optional cells that must be path. It stays null when required_paths is absent, and
        /// TransformPoints then returns null.
        /// </summary>
        protected Point[] _RequiredFootprintPaths;

        /// <summary>
        /// Starts at (-1, -1) from the constructor. Only the setter and Deserialize change it;
        /// SetPosition does not.
        /// </summary>
        protected Point _GridLocation;
        protected bool _CanBuildOnTopOf;
        protected bool _CanMoveOnTopOf;

        protected bool _IsContainsChickens;
        protected Rotation _CurrentRotation;

        protected bool _bIsOnGrid;
        /// <summary>
        /// Pivot that the footprint turns about in TransformPoints, also added as an X/Z world
        /// offset in SetPosition.
        /// </summary>
        protected Vector2 _RotationPivot;
        protected Vector3 _Offset;
        protected bool _PathNode;
        


        /// <summary>
        /// Whether this GridObject permits another one to be built on top of it.
        /// For example, dynamite sticks be built on top of Path pieces, but not on top
        /// of other traps. Empty squares always implicitly support building.
        /// </summary>
        public bool CanBuildOnTopOf
        {
            get { return _CanBuildOnTopOf; }
        }

        /// <summary>
        /// Whether dinos are allowed to move on top of this object.
        /// </summary>
        public bool CanMoveOnTopOf
        {
            get { return _CanMoveOnTopOf; }
        }

        /// <summary>
        /// Whether the player has put chickens in this object.
        /// </summary>
        public bool IsContainsChickens
        {
            get { return _IsContainsChickens; }
        }

        /// <summary>
        /// Whether this GridObject is a tower.
        /// </summary>
        public bool IsTower
        {
            get { return (Parent.As<TowerBase>() != null); }
        }

        /// <summary>
        /// Current location of this object in the grid, as an [x, y] pair.
        /// </summary>
        public Point GridLocation 
        {
            get { return _GridLocation; }
            set { _GridLocation = value; }
        } 


        /// <summary>
        /// Offset from pivot
        /// </summary>
        public Vector3 Offset
        {
            get { return _Offset; }
            set { _Offset = value; }
        }

        /// <summary>
        /// Location of the rotation pivot in the Footprint list.
        /// </summary>
        public Vector2 RotationPivot
        {
            get { return _RotationPivot; }
        }


        public Rotation Rotation
        {
            get { return _CurrentRotation; }
        }

        public bool IsPathNode
        {
            get { return _PathNode; }
        }

        public bool IsOnGrid
        {
            get
            {
                return _bIsOnGrid;
            }
        }

        /// <summary>
        /// footprint must be present; every other key is optional. The flags stay false, and Offset
        /// and RotationPivot stay zero, unless configured.
        /// </summary>
        public GridObject(Entity e, string aData) : base(e, aData)
        {
            _RotationPivot = Vector2.Zero;
            _Offset = Vector3.Zero;

            var footprintData = _CreationData["footprint"];
            _Footprint = new Point[footprintData.Count];
            for (int i = 0; i < footprintData.Count; i++)
            {
                _Footprint[i] = Config.ReadPoint(footprintData[i]);
            }

            
            JsonData requiredFootprintPathsData = null;
            if (_CreationData.SafeGet("required_paths", ref requiredFootprintPathsData))
            {
                _RequiredFootprintPaths = new Point[requiredFootprintPathsData.Count];
                for (int i = 0; i < requiredFootprintPathsData.Count; i++)
                {
                    _RequiredFootprintPaths[i] = Config.ReadPoint(requiredFootprintPathsData[i]);
                }
            }

            _CreationData.SafeGet("can_build_on", ref _CanBuildOnTopOf);
            _CreationData.SafeGet("can_move_on", ref _CanMoveOnTopOf);
            _CreationData.SafeGet("is_path", ref _PathNode);
            Json.ReadVector3(_CreationData, "offset", ref _Offset);
            Json.ReadVector2(_CreationData, "footprint_offset", ref _RotationPivot);
            _GridLocation.X = _GridLocation.Y = -1;
        }

        public override void Update(float t, float dt)
        {

        }

        public override void HandleMessage(Message msg)
        {
        }

        /// <summary>
        /// Only these two hooks change IsOnGrid.
        /// </summary>
        public virtual void OnPlaced()
        {
            _bIsOnGrid = true;
        }


        public virtual void OnRemoved()
        {
            _bIsOnGrid = false;
        }

        /// <summary>
        /// For each point it subtracts the pivot, rotates, adds the pivot back, casts to int
        /// (truncating toward zero), then adds atCoord. Example: point (1,0) with pivot (0.5,0.5)
        /// and Right gives (0.5,-0.5), then (0.5,0.5), then (1,1); at (5,5) that is cell (6,6).
        /// </summary>
        public static Point[] TransformPoints(Point atCoord, Point[] aPointList, Vector2 aRotationPivot, Rotation aRotation)
        {
            if (aPointList == null)
            {
                return null;
            }

            Point[] Output = new Point[aPointList.Length];
            for (int i = 0; i < aPointList.Length; i++)
            {
                Vector2 transCoord = new Vector2(aPointList[i].X, aPointList[i].Y);
                Vector2 pivotOffsettedCoord = transCoord - aRotationPivot;
                pivotOffsettedCoord = RotateCoord(pivotOffsettedCoord, aRotation);
                pivotOffsettedCoord += aRotationPivot;
                Output[i] = new Point(
                    atCoord.X + (int)pivotOffsettedCoord.X,
                    atCoord.Y + (int)pivotOffsettedCoord.Y);
            }
            return Output;
        }

        public Point[] GetFootprintAt(Point atCoord)
        {
            return TransformPoints(atCoord, _Footprint, _RotationPivot, _CurrentRotation);
        }

        public Point[] GetRequiredFootprintPathAt(Point atCoord)
        {
            return TransformPoints(atCoord, _RequiredFootprintPaths, _RotationPivot, _CurrentRotation);
        }

        

        /// <summary>
        /// Collects the 3x3 neighbourhood of every footprint cell, diagonals included, minus the
        /// footprint's own cells and without duplicates. Example: a single-cell footprint at (2,2)
        /// yields its 8 surrounding cells. The nested scans make the cost quadratic in footprint
        /// size.
        /// </summary>
        public Point[] GetAdjacentPoints(Point atCoord)
        {
            Point[] footprintPoints = GetFootprintAt(atCoord);
            List<Point> toConsider = new List<Point>();
            for (int i = 0; i < footprintPoints.Length; ++i)
            {
                for (int k = -1; k < 2; ++k)
                {
                    for (int j = -1; j < 2; ++j)
                    {
                        bool bIsAdjacent = false;
                        Point coord;
                        coord.X = footprintPoints[i].X + j;
                        coord.Y = footprintPoints[i].Y + k;
                        for (int n = 0; n < footprintPoints.Length; ++n)
                        {
                            if (footprintPoints[n] == coord)
                            {
                                bIsAdjacent = true;
                                break;
                            }
                        }

                        if (!bIsAdjacent)
                        {
                            if (!toConsider.Contains(coord))
                            {
                                toConsider.Add(coord);
                            }
                        }
                    }
                }
            }
            return toConsider.ToArray();
        }

        /// <summary>
        /// Applies quarter turns to an offset. Right maps (x,y) to (-y,x), so (1,0) becomes (0,1);
        /// Down negates both; Left maps to (y,-x); any other value is returned unchanged.
        /// </summary>
        public static Vector2 RotateCoord(Vector2 input, Rotation rot)
        {
            switch (rot)
            {
                case Rotation.Right: return new Vector2(-input.Y, input.X);
                case Rotation.Down: return new Vector2(-input.X, -input.Y);
                case Rotation.Left: return new Vector2(input.Y, -input.X);
                default: return input;
            }
        }

        /// <summary>
        /// Steps the rotation one place and wraps within 0-3. Stepping left from 0 gives -1, then
        /// 3; stepping right from 3 gives 4, then 0.
        /// </summary>
        public void Rotate(bool rotateRight)
        {
            int rot = (int)_CurrentRotation;

            if (rotateRight)
                rot++;
            else
                rot--;

            if (rot < 0)
                rot += 4;
            rot %= 4;

            SetRotation((Rotation)rot);
        }

        /// <summary>
        /// Converts a rotation to a quaternion, so that we can rotate objects.
        /// </summary>
        /// <param name="rot">4 value rotation.</param>
        /// <returns>Quaternion of the rotational value.</returns>
        public static Quaternion RotToQuat(Rotation rot)
        {
            switch (rot)
            {
                case Rotation.Right: return Quaternion.CreateFromAxisAngle(Vector3.UnitY, 1.5F * MathHelper.Pi);
                case Rotation.Down: return Quaternion.CreateFromAxisAngle(Vector3.UnitY, 1.0F * MathHelper.Pi);
                case Rotation.Left: return Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.5F * MathHelper.Pi);
                default: return Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0F * MathHelper.Pi);
            }
        }

        /// <summary>
        /// Converts a grid cell to world space, adds Offset rotated by whatever rotation the
        /// transform holds at the call, then adds the pivot on X and Z. It moves the entity but
        /// leaves GridLocation unchanged.
        /// </summary>
        public void SetPosition(Point aGridPos)
        {
            Vector3 NewPos = LevelState.Instance.GridToPos(aGridPos.X, aGridPos.Y);

            NativeComponents.Transform BasePos = Parent.As<NativeComponents.Transform>();
            Matrix RotationMatrix = Matrix.CreateFromQuaternion(BasePos.Rot);
            Vector3 OffsetChange = Vector3.Transform(this.Offset, RotationMatrix);
            NewPos += OffsetChange;

            Vector3 PivotOffset = new Vector3(this.RotationPivot.X, 0, this.RotationPivot.Y);
            NewPos += PivotOffset;

            BasePos.Pos = NewPos;
        }

        /// <summary>
        /// Keeps the grid rotation and the transform's quaternion in step, then sends
        /// OnRotationChanged to the parent.
        /// </summary>
        public void SetRotation(Rotation rot)
        {
            _CurrentRotation = rot;

            NativeComponents.Transform xform = Parent.As<NativeComponents.Transform>();
            xform.Rot = RotToQuat(_CurrentRotation);
            Parent.SendMessage("OnRotationChanged");            
        }

        /// <summary>
        /// Writes {location: [x, y], rotation: n}, with the rotation stored as its integer value.
        /// </summary>
        public override JsonData Serialize()
        {
            JsonData data = new JsonData(JsonType.Object);
            data["location"] = new JsonData(JsonType.Array);
            data["location"].Add(_GridLocation.X);
            data["location"].Add(_GridLocation.Y);
            data["rotation"] = (int)_CurrentRotation;
            return data;
        }

        /// <summary>
        /// Restores only the fields that Serialize writes and leaves the transform untouched.
        /// </summary>
        public override void Deserialize(JsonData aData)
        {
            _GridLocation.X = (int)aData["location"][0];
            _GridLocation.Y = (int)aData["location"][1];
            _CurrentRotation = (Rotation)(int)aData["rotation"];
        }
    }
}
