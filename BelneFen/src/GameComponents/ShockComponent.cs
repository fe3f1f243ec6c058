/*
 * Applies a timed shock to a dino entity. Init reads the shock time and a shocked speed, and
 * registers that speed as a modifier on the DinoState. Update counts the time down on frames with
 * positive dt, then removes the modifier and a ShockComponent from the entity once it runs out.
 */
using AresInterop;
using AresInterop.NativeComponents;
using BelneFen.GameComponents.Dinos;

namespace BelneFen.GameComponents
{
    public class ShockComponent : AresScriptComponent
    {
        OgreEntityComponent _OgreEnt;
        DinoState _Dino;

        string _OriginalAnim;

        float _Lifetime;

        EffectMods _Mods = new EffectMods();

        public ShockComponent(Entity e, string data) : base(e, data)
        {

        }
        public override void Init()
        {
            _OgreEnt = base.Parent.As<OgreEntityComponent>();
            Logger.Assert(_OgreEnt != null, "ShockComponent requires an OgreEntityComponent to function!");
            _Dino = base.Parent.As<DinoState>();
            Logger.Assert(_Dino != null, "ShockComponent only works with DinoState components!");

            _OriginalAnim = _OgreEnt.GetCurrentAnim();

            _CreationData.SafeGet("shock_time", ref _Lifetime);

            // Unless shocked_speed is given, the dino is slowed to 0.01, close to a standstill.
            float newSpeed = 0.01f;
            _CreationData.SafeGet("shocked_speed", ref newSpeed);

            _Mods.SpeedAdjust = newSpeed;
            _Mods.EffectType = "Shock";
            _Dino.AddDinoEffect(_Mods);
        }

        public override void Update(float t, float dt)
        {
            // Frames with zero dt do not use up shock time.
            if(dt <= 0.0f)
            {
                return;
            }

            _Lifetime -= dt;

            // The test is strictly below zero, so a shock_time of 0 ends on the first frame with
            // positive dt.
            if (_Lifetime < 0.0f)
            {
                _Dino.RemoveDinoEffect(_Mods);
                EntityManager.RemoveEntityComponent<ShockComponent>(base.Parent._iId);
            }
        }

        public override void HandleMessage(Message msg)
        {
        }
    }
}
