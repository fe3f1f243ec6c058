/*
 * Moves its entity from a start position to a nearby landing spot along a parabolic hop. A landing
 * spot comes from ChooseNearbyPathLocation, which must follow SetStartingLocation. It picks a
 * random path tile or empty tile within the spawn radius, adds a small random offset, and then
 * randomizes peak height, pause time and flight duration. Update moves the entity straight across
 * horizontally and sets its height from a parabola. After the midpoint it holds the entity in
 * place for the pause time. On landing it snaps to the target, sends "finished_pop_to_location",
 * and stops.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

using AresInterop;

namespace BelneFen.GameComponents
{
    /// <summary>
    /// This component will move its parent entity to another spot over a short delay, creating the illusion of a pop.
    /// </summary>
    class PopToLocationComponent : AresScriptComponent
    {
        /// <summary>
        /// Fraction of the flight that is skipped: 0.25 starts the hop a quarter of the way
        /// through.
        /// </summary>
        private float _InitialProgress;

        private bool _InitStartingLocation;

        private AresInterop.NativeComponents.Transform _Transform;

        private Vector3 StartLocation
        {
            get { return _StartLocation; }
        }
        private Vector3 LandingLocation
        {
            get { return _LandingLocation; }
        }

        private PopToLocationComponent(Entity e, string aData)
            : base(e, aData)
        {
            _Gravity = 1.0f;
            _MaxHeight = 3.0f;
            _MinHeight = 3.0f;
            _SpawnRadius = 2;
            _FallOnPathOnly = true;
            _StartLocation = Vector3.Zero;
            _LandingLocation = Vector3.Zero;
            _Apogee = 1.0f;

            _CreationData.SafeGet("spawn_radius", ref _SpawnRadius);
            _CreationData.SafeGet("gravity", ref _Gravity);
            _CreationData.SafeGet("max_height", ref _MaxHeight);
            _CreationData.SafeGet("min_height", ref _MinHeight);
            _CreationData.SafeGet("initial_progress", ref _InitialProgress);
            _CreationData.SafeGet("fall_on_path_only", ref _FallOnPathOnly);
            _CreationData.SafeGet("min_time_to_wait_at_top", ref _MinTimeToWaitAtTop);
            _CreationData.SafeGet("max_time_to_wait_at_top", ref _MaxTimeToWaitAtTop);

            // This is only an assertion. The constructor continues even when the heights are out
            // of order.
            Logger.Assert(_MinHeight <= _MaxHeight, "min_height must be less than or equal to max_height!");
        }

        #region Config items

        private float _Gravity;

        private float _MaxHeight;

        private float _MinHeight;

        // number of grid squares this can fall to randomly
        private int _SpawnRadius;
        
        /// <summary>
        /// If this is true, the popping object will land on one of the tiles in the path.
        /// Otherwise, any random empty tile will be chosen.
        /// </summary>
        private bool _FallOnPathOnly;

        private float _MinTimeToWaitAtTop;

        private float _MaxTimeToWaitAtTop;

        #endregion

        private Vector3 _StartLocation;

        private Vector3 _LandingLocation;

        private float _Apogee;

        public override void Init()
        {
            base.Init();

            _Transform = Parent.As<AresInterop.NativeComponents.Transform>();
            Logger.Assert(_Transform != null, "Must have a transform component!");
        }

        public override void HandleMessage(Message msg)
        {
        }

        public void SetStartingLocation(Vector3 startLocation)
        {
            Logger.Assert(_Transform != null, "Must have a transform component!");
            _StartLocation = startLocation;
            // The landing defaults to the start, so a hop with no valid tile lands where it began.
            _LandingLocation = startLocation;
            _Transform.Pos = startLocation;
            _InitStartingLocation = true;
        }

        private float _TotalTime;
        private float _TimeLeft;

        private float _TimeLeftAtTop;

        /// <summary>
        /// Calculates the apogee height and time based on config values.
        /// </summary>
        private void CalculateArc()
        {
            _Apogee = Utils.RandomFloat(_MinHeight, _MaxHeight);
            _TimeLeftAtTop = Utils.RandomFloat(_MinTimeToWaitAtTop, _MaxTimeToWaitAtTop);

            // This is the fall time from height h under constant gravity, sqrt(2h/g), and it is
            // used for the whole flight. An apogee of 3 with gravity 1 gives about 2.45 s.
            _TotalTime = (float)Math.Sqrt(2 * _Apogee / _Gravity);

            // time left to land is based on total time and how early we want to start this (initialProgress)
            _TimeLeft = (1.0f - _InitialProgress) * _TotalTime;
        }

        public void ChooseNearbyPathLocation()
        {
            Logger.Assert(_InitStartingLocation, "Must initialize starting location before you can choose a landing location!");
            var startIndex = LevelState.Instance.PosToGrid(this.StartLocation);

            var validSpots = new List<Point>();
            var startPoint = new Point(Math.Max(0, startIndex.X - _SpawnRadius), Math.Max(0, startIndex.Y - _SpawnRadius));
            // The search square is clamped to the level. Radius 2 around tile (1,5) covers x 0 to
            // 3 and y 3 to 7.
            var endPoint = new Point(Math.Min(startIndex.X + _SpawnRadius, LevelState.Instance.LevelBounds.X - 1), Math.Min(startIndex.Y + _SpawnRadius, LevelState.Instance.LevelBounds.Y - 1));

            for (int i = startPoint.X; i <= endPoint.X; ++i)
            {
                for (int j = startPoint.Y; j <= endPoint.Y; ++j)
                {
                    var currIndex = new Point(i, j);
                    bool isValid = _FallOnPathOnly ? CheckPathSquare(currIndex) : CheckEmptySquare(currIndex);
                    if (isValid)
                    {
                        validSpots.Add(currIndex);
                    }
                }
            }

            float _ApproxObjectScale = 1.0f;
            if (validSpots.Count > 0)
            {
                _LandingLocation = LevelState.Instance.GridToPos(validSpots[Utils.RandomInt(0, validSpots.Count)]);
                // The landing point is jittered by up to 0.4 on X and Z so that several popped
                // objects do not stack exactly.
                _LandingLocation += _ApproxObjectScale * new Vector3(Utils.RandomFloat(-0.4f, 0.4f), 0.0f, Utils.RandomFloat(-0.4f, 0.4f));
            }
            else
            {
                Logger.Warn("Couldn't find a valid path tile to pop this object to!");
            }

            CalculateArc();
        }

        private bool CheckEmptySquare(Point aPoint)
        {
            var objAtLocation = LevelState.Instance.GetObjectAt(aPoint);

            bool avatarAtLocation = Avatar.ApplyToAllAvatars((Avatar avatar) => { return avatar.GridPos == aPoint; }, false);

            // Any tile with an avatar on it is rejected. Otherwise an empty tile or a path tile is
            // accepted.
            if (avatarAtLocation)
            {
                return false;
            }

            return objAtLocation == null || objAtLocation.IsPathNode;
        }

        private bool CheckPathSquare(Point aPoint)
        {
            var objAtLocation = LevelState.Instance.GetObjectAt(aPoint);
            return objAtLocation != null && objAtLocation.IsPathNode;
        }

        private bool _Done;

        public override void Update(float t, float dt)
        {
            if (_Done)
            {
                return;
            }

            // If no landing was ever chosen, _TimeLeft is still zero, so this first Update
            // finishes in place.
            if (!_InitStartingLocation)
            {
                SetStartingLocation(Parent.As<AresInterop.NativeComponents.Transform>().Pos);
            }


            // Only wait at the top once the object has passed the midpoint of its arc.
            if (_TimeLeftAtTop > 0.0f && _TimeLeft < _TotalTime * 0.5f)
            {
                // While the pause lasts, _TimeLeft is frozen, which holds progress just past 0.5,
                // near the peak of the arc.
                _TimeLeftAtTop -= dt;
            }
            else
            {
                _TimeLeft -= dt;
            }


            if (_TimeLeft <= 0.0f)
            {
                _Transform.Pos = LandingLocation;
                Parent.SendMessage("finished_pop_to_location");
                // Setting _Done makes later updates return at once, so the message is sent only
                // once.
                _Done = true;
                return;
            }

            Vector3 newPos = StartLocation;

            var progress = (_TotalTime - _TimeLeft) / _TotalTime;
            // lerp the X and Z components between the start and landing locations
            newPos = (1 - progress) * StartLocation + progress * LandingLocation;
            // height follows a parabola over the course of the arc
            newPos.Y = 4.0f * _Apogee * (1 - progress) * (progress);


            _Transform.Pos = newPos;
        }
    }
}
