using AresInterop;
using BelneFen.Panels;

namespace BelneFen.GameComponents
{
    class TimeOutComponent 
        : AresScriptComponent
    {
        float _TimeRemaining;

        public TimeOutComponent(Entity e, string data)
            : base(e, data)
        {
            // If "time" is missing it stays 0, so the entity is destroyed on its first update.
            _CreationData.SafeGet("time", ref _TimeRemaining);
        }
        
        public override void HandleMessage(Message msg)
        {           
        }

        public override void Update(float t, float dt)
        {
            _TimeRemaining -= dt;

            if (_TimeRemaining <= 0.0f)
            {
                // The check is <= and is not guarded, so the destroy call can repeat on every
                // frame that Update still runs after expiry.
                Game.Instance.DestroyEntity(Parent);
            }
        }
    }
}
