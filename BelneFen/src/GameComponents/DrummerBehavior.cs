/*
 * Tower component that buffs nearby towers once the tower it sits on is placed. The constructor
 * reads the grid offsets of the affected area and the fire-rate and damage adjustments from the
 * creation data. On each OnTowerPlaced message it looks at the cell under every offset from its
 * own grid cell. It gives each enhanceable tower found there one TowerEffect, and records that
 * tower so it is never buffed twice by this drummer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AresInterop;
using AresInterop.NativeComponents;
using Microsoft.Xna.Framework;
using LitJson;

namespace BelneFen.GameComponents
{
    public class DrummerBehavior : AresScriptComponent
    {
        protected TowerBase _ParentTower;
        protected List<TowerBase> _AffectedTowers = new List<TowerBase>();
        protected int _NumAffectedTowers;
        /// <summary>
        /// Offsets in grid cells, relative to the drummer's own cell.
        /// </summary>
        protected Point[] _EffectArea;
        /// <summary>
        /// Defaults to -0.1 unless rate_adjust is given; the damage adjustment defaults to 0.
        /// </summary>
        protected float _RateAdjust = -0.1f;
        protected float _DamageAdjust;

        public DrummerBehavior(Entity e, string data)
            : base(e, data)
        {
            if (_CreationData.Contains("rate_adjust"))
            {
                _RateAdjust = (float)_CreationData["rate_adjust"];
            }
            if (_CreationData.Contains("damage_adjust"))
            {
                _DamageAdjust = (float)_CreationData["damage_adjust"];
            }
            // effect_area is required, as a list of [x, y] pairs; for example [[1,0],[-1,0]]
            // covers the cells to the right and left.
            JsonData effectArea = _CreationData["effect_area"];
            _EffectArea = new Point[effectArea.Count];
            for (int i = 0; i < effectArea.Count; i++)
            {
                _EffectArea[i] = new Point((int)effectArea[i][0], (int)effectArea[i][1]);
            }
        }

        public override void Init()
        {
            base.Init();
            _ParentTower = base.Parent.As<TowerBase>();
        }

        public override void Update(float t, float dt)
        {
        }

        public override void HandleMessage(Message msg)
        {
            switch (msg.MessageType)
            {
                case "OnTowerPlaced":
                    EnhanceTowers();
                    break;
            }
        }

        public void EnhanceTowers()
        {
            Point gridPos = LevelState.Instance.PosToGrid(base.Parent.As<Transform>().Pos, false);
            Point effectGridPos;
            for (int i = 0; i < _EffectArea.Length; i++ )
            {
                // With the drummer at (4,2) and the offset (-1,0), the cell checked is (3,2).
                effectGridPos.X = gridPos.X + _EffectArea[i].X;
                effectGridPos.Y = gridPos.Y + _EffectArea[i].Y;
                GridObject result = LevelState.Instance.GetObjectAt(effectGridPos);
                if (result != null)
                {
                    TowerBase tower = result.Parent.As<TowerBase>();
                    // Each OnTowerPlaced message reruns the whole scan. The list keeps an already
                    // buffed tower from stacking a second effect, and towers that cannot be
                    // enhanced are passed over.
                    if(tower != null && tower.CanEnhance && !_AffectedTowers.Contains(tower))
                    {
                        _AffectedTowers.Add(tower);
                        TowerEffect newEffect = new TowerEffect();
                        newEffect.FireRateAdjust = _RateAdjust;
                        newEffect.DamageAdjust = _DamageAdjust;
                        tower.AddEffect(newEffect);
                    }
                }
            }
        }

        /// <summary>
        /// Hides the base Load with new, ignores both arguments and always loads the components of
        /// the weapons/drummer_effect type.
        /// </summary>
        public new static string[] Load(string asType, string asData)
        {
            return EntityManager.LoadComponentsFromType("weapons/drummer_effect");
        }
    }
}
