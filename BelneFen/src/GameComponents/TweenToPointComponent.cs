/*
 * Moves the entity in a straight line at a constant speed toward a target point from its config.
 * Init can shift that target by the camera position and direction. Update waits out the move delay
 * and then steps speed * dt toward the target. On arrival it snaps to the target and queues the
 * optional arrive message, which carries the entity id and the arrive data. Then it destroys the
 * entity or removes only this component.
 */
using System;
using AresInterop;
using BelneFen.Panels;
using LitJson;
using Microsoft.Xna.Framework;

namespace BelneFen.GameComponents
{
    public class TweenToPointComponent : AresScriptComponent
    {
        /// <summary>
        /// Setting this while moving redirects the tween. The camera offset is applied only once,
        /// in Init.
        /// </summary>
        public Vector3 ToPoint
        {
            get
            {
                return _ToPoint;
            }
            set
            {
                _ToPoint = value;
            }
        }

        /// <summary>
        /// Sent as "arrive_data" in the arrive message.
        /// </summary>
        public LitJson.JsonData ArriveData
        {
            get
            {
                return _ArriveData;
            }
            set
            {
                _ArriveData = value;
            }
        }

        private float _Speed;
        private float _MoveDelay;
        private Vector3 _ToPoint;
        private bool _bDieOnArrival;
        private string _ArriveMessage;
        private LitJson.JsonData _ArriveData;
        private bool _RelativeToCamera;
        private bool _AlongCameraDirection;
        private float _DistanceFromCenter;

        private AresInterop.NativeComponents.Transform _Trans;

        public TweenToPointComponent(Entity e, string asCreationData) : base(e, asCreationData)
        {
            // The default speed is 4 units per second toward the origin; config keys override
            // both.
            _Speed = 4.0f;
            _ToPoint = Vector3.Zero;
            
            Json.ReadVector3(_CreationData, "to_point", ref _ToPoint);
            _CreationData.SafeGet("relative_to_camera", ref _RelativeToCamera);
            _CreationData.SafeGet("along_camera_direction", ref _AlongCameraDirection);
            _CreationData.SafeGet("die_on_arrival", ref _bDieOnArrival);
            _CreationData.SafeGet("speed", ref _Speed);
            _CreationData.SafeGet("arrive_message", ref _ArriveMessage);
            _CreationData.SafeGet("arrive_data", ref _ArriveData);
            _CreationData.SafeGet("move_delay", ref _MoveDelay);
            _CreationData.SafeGet("distance_from_center", ref _DistanceFromCenter);
        }

        //------------------------------------------------------------------------
        public override void Init()
        {
            _Trans = Parent.As<AresInterop.NativeComponents.Transform>();
            Logger.Assert(_Trans != null, "Must have transform component for TweenToPointComponent!");

            // to_point becomes an offset from the camera. Example: camera at (0, 10, 0), to_point
            // (1, 0, 0), direction (0, 0, 1) and distance 5 give (1, 10, 5). distance_from_center
            // defaults to 0.
            if (_RelativeToCamera)
            {
                Logger.Assert(Game.Instance != null, "Must have Game initialized in order to use game camera!");
                _ToPoint = ToPoint + Game.Instance.GetCameraPosition();
                if (_AlongCameraDirection)
                {
                    Logger.Assert(Game.Instance != null, "Must have Game initialized in order to use game camera!");
                    _ToPoint += Game.Instance.GetCameraDirection() * _DistanceFromCenter;
                }
            }
        }

        //------------------------------------------------------------------------
        public override void Update(float t, float dt)
        {
            // The delay keeps falling after it passes zero, so once movement starts it never
            // pauses again.
            _MoveDelay -= dt;
            if (_MoveDelay > 0)
            {
                return;
            }
            Vector3 start = _Trans.Pos;
            Vector3 direction = ToPoint - start;
            float dist = direction.Length();
            direction.Normalize();
            float amountToMove = _Speed * dt;

            // Snaps when this frame's step would reach or pass the target, which avoids overshoot;
            // the normalized direction is not used in that branch. Example: speed 4 and dt 0.033
            // give a 0.132 step, so a distance of 0.1 snaps.
            if (dist <= amountToMove)
            {
                _Trans.Pos = ToPoint;
                if (_ArriveMessage != null)
                {
                    LitJson.JsonData eventData = new LitJson.JsonData();
                    eventData["from_entity"] = (long)Parent._iId;
                    eventData["arrive_data"] = _ArriveData;

                    Message arriveMessage = new Message(_ArriveMessage, eventData);
                    // Queued, not sent directly.
                    Switchboard.QueueMessage(arriveMessage);
                }
                if (_bDieOnArrival)
                {
                    Game.Instance.DestroyEntity(Parent);
                }
                else
                {
                    // Only this component is removed; the entity stays at the target.
                    EntityManager.RemoveEntityComponent<TweenToPointComponent>(Parent._iId);
                }
            }
            else
            {
                _Trans.Pos = start + amountToMove * direction;
            }
        }

        //------------------------------------------------------------------------
        public override void HandleMessage(Message msg)
        {
            // Not handling any messages!
        }
    }
}
