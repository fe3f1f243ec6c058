/*
 * Raises and lowers a tower with its targets. The tower starts disabled, and a TargetsAvailable
 * message enables it with the up animation. Once the delay has passed since the last change and
 * the parent's ProjectileTowerBehavior has no possible targets, the tower is disabled again with
 * the down animation.
 */
using System;
using System.Linq;
using AresInterop;
using LitJson;
using Microsoft.Xna.Framework;
using BelneFen.GameComponents.Dinos;

namespace BelneFen.GameComponents
{
    public class RamboBehavior : AresScriptComponent
    {
        protected string _UpAnim;
        protected string _DownAnim;
        protected TowerBase _ParentTower;
        protected ProjectileTowerBehavior _ParentBehavior;

        protected NativeComponents.OgreEntityComponent _OgreEnt;
        protected float _StateTime = 0;

        /// <summary>
        /// Seconds that must pass after the last reveal or hide before Update may hide the tower;
        /// delay_time overrides it.
        /// </summary>
        protected float _DelayTime = .5f;



        public RamboBehavior(Entity e, string data)
            : base(e, data)
        {
            if (_CreationData.Contains("anims"))
            {
                _UpAnim = _CreationData["anims"]["up"].ToString();
                _DownAnim = _CreationData["anims"]["down"].ToString();
            }
            if (_CreationData.Contains("delay_time"))
            {
                _DelayTime = (float)_CreationData["delay_time"];
            }
            
        }

        public override void Init()
        {
            base.Init();            

            _ParentTower = Parent.As<TowerBase>();
            _ParentTower.Enabled = false;
            _OgreEnt = Parent.As<NativeComponents.OgreEntityComponent>();
            _ParentBehavior = Parent.As<ProjectileTowerBehavior>();

        }


        public void Die()
        {
        }


        /// <summary>
        /// _StateTime keeps growing while the tower is hidden, because Hide returns early and skips
        /// the reset. Reveal does reset it, so a fresh reveal stays up for at least the delay.
        /// </summary>
        public override void Update(float t, float dt)
        {
            if(!_ParentTower.Placed)
                return;

            _StateTime += dt;

            if (_StateTime >= _DelayTime && _ParentTower.Placed)
            {
                if(_ParentBehavior.PossibleTargets.Count < 1)
                {
                    Hide();
                }
            }
        }





        public override void HandleMessage(Message msg)
        {
            switch (msg.MessageType)
            {
                case "TargetsAvailable":
                    Reveal();
                    break;
            }
        }

        /// <summary>
        /// Skips when the tower is already disabled, so the down animation is not replayed.
        /// </summary>
        public void Hide()
        {
            if (!_ParentTower.Enabled)
            {
                return;
            }


            _ParentTower.Enabled = false;
            _OgreEnt.PlayAnim(_DownAnim, false);
            _StateTime = 0;
            
        }

        /// <summary>
        /// Skips when the tower is already enabled, so repeated TargetsAvailable messages do not
        /// restart the up animation or the delay.
        /// </summary>
        public void Reveal()
        {
            if (_ParentTower.Enabled)
                return;

            _OgreEnt.PlayAnim(_UpAnim, false);
            _ParentTower.Enabled = true;
            _StateTime = 0;
        }

    }
}
