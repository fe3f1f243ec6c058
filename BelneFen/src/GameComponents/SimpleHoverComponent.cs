/*
 * Bobs its entity up and down by adding a sine-driven amount to the Y position each frame, with
 * frequency and magnitude taken from creation data.
 */
using System;
using AresInterop;
using AresInterop.NativeComponents;

namespace BelneFen.GameComponents
{
    class SimpleHoverComponent : AresScriptComponent
    {
        public SimpleHoverComponent(Entity e, string data)
            : base(e, data)
        {
            _CreationData.SafeGet("bobbing_frequency", ref _BobbingFrequency);
            _CreationData.SafeGet("bobbing_magnitude", ref _BobbingMagnitude);
        }
        private float _Time = 0.0f;
        private float _BobbingFrequency = 1.0f;
        private float _BobbingMagnitude = 0.5f;

        public override void Update(float t, float dt)
        {
            _Time += dt;

            float dy = _BobbingMagnitude * (float)Math.Sin( (double)(_Time * _BobbingFrequency ) );
            Transform trans = Parent.As<Transform>();
            var pos = trans.Pos;
            // Because dy is multiplied by dt, it acts as a vertical speed, and the swing peaks at
            // about 2 × magnitude / frequency; the defaults give about 1 unit.
            pos.Y = pos.Y + (dy * dt);
            trans.Pos = pos;
        }

        public override void HandleMessage(Message msg)
        {
        }
    }
}
