/*
 * Applies a timed shrink to a dino entity. Init reads the duration, damage multiplier, effect name
 * and speed from the creation data. It registers a speed and animation modifier with the
 * DinoState, and scales the model down only when no other ShrinkComponent is already on the
 * entity. Update ages the effect on frames with positive dt and calls RemoveMe once it expires.
 * RemoveMe withdraws the modifier and restores the scale only when this is the last shrink left,
 * so stacked shrinks scale the model once.
 */
using AresInterop;
using AresInterop.NativeComponents;
using Microsoft.Xna.Framework;

namespace BelneFen.GameComponents.Dinos
{
    public class ShrinkComponent : AresScriptComponent
    {
        public float DamageMultiplier
        {
            get { return _DamageMultiplier; }
        }

        OgreEntityComponent _OgreEnt;
        DinoState _Dino;

        float _Lifetime;

        /// <summary>
        /// This one object is registered with the DinoState in Init, and the same reference is
        /// handed back to remove it in RemoveMe.
        /// </summary>
        EffectMods _Mods = new EffectMods();

        /// <summary>
        /// Stays at 1.0 unless the creation data supplies damage_multiplier.
        /// </summary>
        float _DamageMultiplier = 1.0f;

        public ShrinkComponent(Entity e, string data)
            : base(e, data)
        {

        }
        public override void Init()
        {
            _OgreEnt = base.Parent.As<OgreEntityComponent>();
            Logger.Assert(_OgreEnt != null, "ShrinkComponent requires an OgreEntityComponent to function!");
            _Dino = base.Parent.As<DinoState>();
            Logger.Assert(_Dino != null, "ShrinkComponent only works with DinoState components!");

            _CreationData.SafeGet("duration", ref _Lifetime);
            _CreationData.SafeGet("damage_multiplier", ref _DamageMultiplier);

            // Assigned first, so "Shrink" stands unless SafeGet writes effect_name over it.
            _Mods.EffectType = "Shrink";
            _CreationData.SafeGet("effect_name", ref _Mods.EffectType);
            _Mods.AnimSpeedAdjust = _Dino.ShrinkAnimSpeed;
            _CreationData.SafeGet("speed", ref _Mods.SpeedAdjust);
            _Dino.AddDinoEffect(_Mods);
            

            // The count includes this component, so 1 means no other shrink is active. A second
            // shrink that lands while one is running sees 2 and leaves the scale alone.
            bool isFirstOne = base.Parent.AsAll<ShrinkComponent>().Length == 1;
            if (isFirstOne)
            {
                Vector3 currentScale = _OgreEnt.GetScale();
                _OgreEnt.SetScale(currentScale * _Dino.ShrinkScaleMultiplier);
            }
        }

        public override void Update(float t, float dt)
        {
            // Frames with zero dt, such as while paused, do not age the effect.
            if (dt <= 0.0f)
            {
                return;
            }

            _Lifetime -= dt;

            // The test is strictly below zero, so a duration of 0 expires on the first frame with
            // positive dt.
            if (_Lifetime < 0.0f)
            {
                RemoveMe();
            }
        }

        public void RemoveMe()
        {
            // Counted before this component is removed, so 1 means it is the last shrink. The
            // current scale is divided rather than reset, which undoes only the multiplication
            // made in Init.
            bool isFirstOne = base.Parent.AsAll<ShrinkComponent>().Length == 1;
            _Dino.RemoveDinoEffect(_Mods);
            EntityManager.RemoveEntityComponent<ShrinkComponent>(base.Parent._iId, this);

            if (isFirstOne)
            {
                Vector3 currentScale = _OgreEnt.GetScale();
                _OgreEnt.SetScale(currentScale / _Dino.ShrinkScaleMultiplier);
            }
        }

        public override void HandleMessage(Message msg)
        {
        }
    }
}
