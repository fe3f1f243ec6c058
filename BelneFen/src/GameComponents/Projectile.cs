/*
 * Moves a projectile entity across the ground plane toward a target dino each update and applies
 * its damage on arrival. The constructor reads its settings from the component's creation JSON.
 * Init must run before Update, because it caches the parent Transform that Update moves. On
 * arrival, OnHitTarget splashes damage over dinos within the splash radius or hits the target
 * alone, plays an impact sound, spawns an optional hit effect and destroys the entity. The static
 * Load returns the components of the hit-effect type named in the data.
 */
using System.Collections.Generic;
using System.Linq;
using AresInterop;
using AresInterop.NativeComponents;
using LitJson;
using Microsoft.Xna.Framework;

using BelneFen.Panels;

namespace BelneFen.GameComponents
{
    public class Projectile : AresScriptComponent
    {
        #region Properties
        private DinoState _DinoTarget;
        public DinoState Target
        {
            get { return _DinoTarget; }
            set { _DinoTarget = value; }
        }

        /// <summary>
        /// Zero or less gives single-target damage; above zero, OnHitTarget damages an area of this
        /// radius instead.
        /// </summary>
        private float _SplashRadius;
        
        private float _Damage;
        public float Damage
        {
            get { return _Damage; }
            set { _Damage = value; }
        }

        /// <summary>
        /// Extra splash damage scaled by closeness to the impact point, once linearly and once
        /// squared; see CalculateDamageForAOE.
        /// </summary>
        private float _LinearDamage;
        private float _QuadraticDamage;
        /// <summary>
        /// Extra damage given to the target alone on a splash hit.
        /// </summary>
        private float _TargetOnlyDamage;
        
        /// <summary>
        /// Set on impact; Update returns early once it is set.
        /// </summary>
        private bool _HitTarget;
        public bool noImpactSound;

        private Transform _ParentTrans;

        private TowerBase _FiredBy;
        
        private string _DamageType;
        public string DamageType
        {
            get
            {
                // Without a damage type of its own, the firing tower's Type is used.
                if (_DamageType == null && _FiredBy != null)
                {
                    return _FiredBy.Type;
                }
                return _DamageType;
            }
            set
            {
                _DamageType = value;
            }
        }

        private string _ImpactVOType;
        public string ImpactVOType
        {
            get
            {
                return _ImpactVOType;
            }
            set
            {
                _ImpactVOType = value;
            }
        }

        private float _Speed;

        public TowerBase FiredBy
        {
            get { return _FiredBy; }
            set { _FiredBy = value; }
        }
        #endregion

        #region Constructors
        public LitJson.JsonData CreationData
        {
            get { return _CreationData; }
        }

        public Projectile(Entity e, string data)
            : base(e, data)
        {
            // Speed defaults to 1 when "speed" is absent; the other fields keep zero or null
            // unless their keys are present.
            _Speed = 1.0f;
            _CreationData.SafeGet("speed", ref _Speed);
            _CreationData.SafeGet("damage", ref _Damage);
            _CreationData.SafeGet("damage_type", ref _DamageType);
            _CreationData.SafeGet("linear_damage", ref _LinearDamage);
            _CreationData.SafeGet("quadratic_damage", ref _QuadraticDamage);
            _CreationData.SafeGet("target_only_damage", ref _TargetOnlyDamage);
            _CreationData.SafeGet("splash_radius", ref _SplashRadius);
            _CreationData.SafeGet("impact_vo_type", ref _ImpactVOType);
        }
        #endregion

        #region IComponent
        public override void Init()
        {
            base.Init();
            _ParentTrans = Parent.As<Transform>();
        }

        public override void Update(float t, float dt)
        {
            // A target that has lost its entity or is teleporting destroys the projectile without
            // any hit.
            if (_HitTarget || _DinoTarget == null) return;
            if (!_DinoTarget.HasEntity || _DinoTarget.Teleport)
            {
                KillMyself();
                return;
            }

            Vector3 vLocation = _DinoTarget.Parent.As<Transform>().Pos;

            Vector3 vDiff = vLocation - _ParentTrans.Pos;
            // Height difference is ignored, so distance and movement stay in the XZ plane.
            vDiff.Y = 0;
            float fDiffLength = vDiff.Length();

            float fTravelDist = dt * _Speed;

            // When this frame's step reaches or passes the target, the projectile snaps onto it
            // and hits; e.g. 0.4 units left with speed 10 and dt 0.05 gives a step of 0.5, so it
            // hits.
            if (fDiffLength <= fTravelDist)
            {
                // We hit the target!
                _ParentTrans.Pos = vLocation;
                OnHitTarget();
                return;
            }
            // Otherwise it moves exactly fTravelDist along the flat direction to the target.
            Vector3 vDeriv = (vDiff * fTravelDist / fDiffLength);
            vDeriv.Y = 0;
            _ParentTrans.Pos += vDeriv;
        }

        public override void HandleMessage(Message msg)
        {
        }
        #endregion
        #region Collision
        /// <summary>
        /// With a splash radius, the area is centred on the projectile, which Update placed on the
        /// target, and the target takes extra target-only damage if still valid. Without one, only
        /// the target is hit, with base damage and the optional "dino_effect".
        /// </summary>
        public void OnHitTarget()
        {
            if (_SplashRadius > 0f)
            {
                DoAOE(_ParentTrans.Pos);
                
                if (_TargetOnlyDamage > 0 && !DinoState.IsStateInvalid(_DinoTarget))
                {
                    _DinoTarget.OnHit(_TargetOnlyDamage, DamageType, null, true);
                }
            }
            else
            {
                LitJson.JsonData data = null;
                _CreationData.SafeGet("dino_effect", ref data);

                _DinoTarget.OnHit(_Damage, DamageType, data, true);    
            }

            if(!noImpactSound)
            {
                if (_ImpactVOType != null)
                {
                    Interop.PlaySoundCue(_ImpactVOType);
                }
                else
                {
                    Interop.PlaySoundCue("basic_impact");
                }
            }

            string hitEffect = null;

            // The hit-effect entity is created at the impact point.
            if (_CreationData.SafeGet("hit_effect", ref hitEffect))
            {
                Game.Instance.CreateEntityFromType(hitEffect).As<Transform>().Pos = _ParentTrans.Pos;
            }       

            _HitTarget = true;
            KillMyself();
        }

        /// <summary>
        /// Hurt all enemies within _SplashRadius of the projectiles target.
        /// </summary>
        public void DoAOE(Vector3 aPosition)
        {
            // Every dino is tested, the target included, by full 3D distance, unlike the flat
            // distance in Update.
            DinoState[] dinos = AresInterop.EntityManager.GetAllComponents<DinoState>();
            if (dinos == null) { return; }
            
            LitJson.JsonData data = null;
            _CreationData.SafeGet("dino_effect", ref data);

            foreach (DinoState dino in dinos)
            {
                float distanceFromTarget = (dino.Parent.As<Transform>().Pos - aPosition).Length();
                if (distanceFromTarget <= _SplashRadius)
                {
                    dino.OnHit(CalculateDamageForAOE(distanceFromTarget), DamageType, data, true);
                }
            }
        }

        // The closer you are to the target the more damage you take...
        private float CalculateDamageForAOE(float afDistance)
        {
            // t runs from 1 at the impact point to 0 at the edge; e.g. radius 4 and distance 1
            // give t = 0.75 and damage = base + 0.75 × linear + 0.5625 × quadratic.
            float t = 1f - (afDistance / _SplashRadius);
            return (_Damage) + (t * _LinearDamage) + ((t * t) * _QuadraticDamage);
        }
        #endregion
        #region Kill
        private void KillMyself()
        {
            // Clearing the target first makes any further Update return early.
            _DinoTarget = null;
            Game.Instance.DestroyEntity(base.Parent);
        }
        #endregion

        #region Loading
        /// <summary>
        /// Parses asData and returns the components of its "hit_effect" type, or an empty array
        /// when that key is missing.
        /// </summary>
        private static string[] Load(string asType, string asData)
        {
            List<string> components = new List<string>();
            LitJson.JsonData data = LitJson.JsonMapper.ToObject(asData);

            string hitEffect = null;
            if (data.SafeGet("hit_effect", ref hitEffect))
            {
                components.AddRange(AresInterop.EntityManager.LoadComponentsFromType(hitEffect));
            }
            return components.ToArray();
        }
        #endregion
    }
}
