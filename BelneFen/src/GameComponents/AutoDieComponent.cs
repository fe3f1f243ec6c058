/*
 * Counts the "after" seconds from creation data (default 1.0) down by each frame's dt and destroys
 * the owning entity once the remainder reaches zero or below.
 */
using AresInterop;
using BelneFen.Panels;
using LitJson;

namespace BelneFen.GameComponents
{
public class AutoDieComponent : AresScriptComponent
    {
        private float _TimeToDie;

        public AutoDieComponent(Entity e, string data) : base(e,data)
        {
            // For example, "after": 0.5 makes the first Update past half a second destroy the
            // entity.
            _TimeToDie = AresInterop.Json.ReadFloat(_CreationData, "after", 1.0f);
        }

        public override void Update(float t, float dt)
        {
            _TimeToDie -= dt;

            if (_TimeToDie <= 0.0f)
            {
                Game.Instance.DestroyEntity(Parent);
            }
        }

        public override void HandleMessage(Message msg)
        {            
        }
    };
}
