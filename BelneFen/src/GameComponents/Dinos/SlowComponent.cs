/*
 * Applies a slow effect to the parent dino for as long as this component is active. The effect
 * scales both movement and animation speed by the configured rate, and it is added to or removed
 * from the dino's DinoState. Init turns the effect on unless the dino has freeze immunity. Each
 * change of state also asks the DinoEffectComponent to pick its material again. While no beam
 * source is attached, Update counts the duration down and removes the component once it drops
 * below zero.
 */
using AresInterop;
using AresInterop.NativeComponents;
using LitJson;
using Microsoft.Xna.Framework;

namespace BelneFen.GameComponents.Dinos
{
    public class SlowComponent : AresScriptComponent
    {
        /// <summary>
        /// While this is non-null the duration countdown in Update is paused.
        /// </summary>
        private BeamBehavior _Source;

        /// <summary>
        /// Seconds left once no source is attached, read from "duration" and 0 when that key is
        /// absent.
        /// </summary>
        private float _DurationRemaining;

        private bool _IsActive;

        public bool NeedsSource
        {
            // True when the remaining duration is exactly zero and no beam is attached, for
            // example a component created without "duration" that has not been updated yet.
            get { return _DurationRemaining == 0.0f && _Source == null; }
        }

        public bool IsActive
        {
            get { return _IsActive; }
            set { SetActive(value); }
        }

        public BeamBehavior Source
        {
            get { return _Source; }
            set { _Source = value; }
        }

        public SlowComponent(Entity e, string data)
            : base(e, data)
        {
            _SlowEffect = new EffectMods();
            // "effect_name" in the creation data can override this default.
            _SlowEffect.EffectType = "Snowflake Sentry Beam";

            _CreationData.SafeGet("duration", ref _DurationRemaining);
            _CreationData.SafeGet("effect_name", ref _SlowEffect.EffectType);
            _CreationData.SafeGet("slow_rate", ref _SlowEffect.SpeedAdjust);

            // Animation is slowed by the same factor as movement.
            _SlowEffect.AnimSpeedAdjust = _SlowEffect.SpeedAdjust;
        }

        protected EffectMods _SlowEffect;

        public override void Init()
        {
            DinoState dinoState = Parent.As<DinoState>();
            SetActive(!dinoState.FreezeImmunity);
        }

        public override void Update(float t, float dt)
        {
            if (_Source == null)
            {
                _DurationRemaining -= dt;
                // With duration 2.0 and dt 0.5 the timer goes 1.5, 1.0, 0.5, 0.0, -0.5, so removal
                // happens on the fifth update because 0.0 is not below zero.
                if (_DurationRemaining < 0.0f)
                {
                    Remove();
                }
            }
        }

        public void SetActive(bool abIsActive)
        {
            // Returning early keeps AddDinoEffect and RemoveDinoEffect paired, so the effect is
            // never added twice or removed without having been added.
            if (abIsActive == _IsActive)
            {
                return;
            }

            _IsActive = abIsActive;

            DinoState dinoState = Parent.As<DinoState>();
            if (dinoState != null)
            {
                if (abIsActive)
                {
                    dinoState.AddDinoEffect(_SlowEffect);
                }
                else
                {
                    dinoState.RemoveDinoEffect(_SlowEffect);
                }
            }

            var effectComponent = Parent.As<DinoEffectComponent>();
            if (effectComponent != null)
            {
                effectComponent.DetermineMaterialToUse();
            }
        }

        public void Remove()
        {
            // Deactivating first takes the effect off the DinoState before the component itself is
            // detached.
            SetActive(false);

            EntityManager.RemoveEntityComponent<SlowComponent>(Parent._iId, this);
        }

        public override void HandleMessage(Message msg)
        {
        }

    }
}
