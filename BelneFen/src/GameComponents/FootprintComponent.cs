/*
 * Shows a tower's placement footprint as an extra Ogre entity component on the tower's entity.
 * Init builds that component from the tower's FootprintInfo and takes the last Ogre component on
 * the entity as its own. The first Update lifts one Ogre component 1000 units and raises the
 * footprint by the configured height. UpdateValid sets validity and material from a per-cell bool
 * array, and Update flashes the material while the tower drops. On the OnTowerPlaced message it
 * spawns one particle per footprint cell and flags this component to remove itself on the next
 * Update.
 */
using System;
using System.Linq;
using AresInterop;

namespace BelneFen.GameComponents
{
    public class FootprintComponent : AresScriptComponent
    {
        /// <summary>
        /// Written by UpdateValid, and also settable from outside.
        /// </summary>
        public bool ValidLocation
        {
            get
            {
                return _ValidLocation;
            }
            set
            {
                _ValidLocation = value;
            }
        }
        /// <summary>
        /// Set by OnTowerPlaced and handled at the end of the next Update.
        /// </summary>
        private bool _bNeedToDie;
        private bool _ValidLocation;
        /// <summary>
        /// Increasing drop times; each one that has passed toggles the flash material in Update.
        /// </summary>
        private LitJson.JsonData _FlashTimes;
        private AresInterop.NativeComponents.OgreEntityComponent _OgreEntity;
        private TowerBase _TowerEntity;

        /// <summary>
        /// Every value set here is a default that the matching config key can override.
        /// </summary>
        public FootprintComponent(Entity e, string asData) : base(e, asData)
        {
            _bFirstUpdate = true;
            _Height = 0.05f;

            _sValidMaterial = "Footprint_Mat";
            _sInvalidMaterial = "Invalid_Footprint_Mat";
            _sFlashMaterial = "Footprint_Mat";

            _sPlacedParticleEffectType = "weapons/tower_placed_effect";

            _CreationData.SafeGet("height", ref _Height);

            _CreationData.SafeGet("valid_material", ref _sValidMaterial);
            _CreationData.SafeGet("invalid_material", ref _sInvalidMaterial);
            _CreationData.SafeGet("flash_material", ref _sFlashMaterial);

            _CreationData.SafeGet("flashing_times", ref _FlashTimes);

            _CreationData.SafeGet("tower_placed_effect", ref _sPlacedParticleEffectType);
        }

        bool _bFirstUpdate;
        float _Height;
        string _sValidMaterial;
        string _sInvalidMaterial;
        string _sFlashMaterial;
        string _sPlacedParticleEffectType;

        public override void Init()
        {
            base.Init();

            LitJson.JsonData footprintOgreInfo = null;

            _TowerEntity = Parent.As<TowerBase>();
            if (_TowerEntity != null)
            {
                footprintOgreInfo = _TowerEntity.FootprintInfo;
                if (footprintOgreInfo != null)
                {
                    // Gives the footprint component the name "TowerFootprint" when its info has
                    // none.
                    if (!footprintOgreInfo.Contains("name"))
                    {
                        footprintOgreInfo["name"] = "TowerFootprint";
                    }

                    // AddComponentsFromConfig takes an object keyed by component type, so the info
                    // is wrapped as {"OgreEntityComponent": info}.
                    LitJson.JsonData addData = new LitJson.JsonData(LitJson.JsonType.Object);
                    addData["OgreEntityComponent"] = footprintOgreInfo;

                    EntityManager.AddComponentsFromConfig(Parent._iId, addData.ToJson());
                }
            }

            // find my ogre component
            AresInterop.NativeComponents.OgreEntityComponent[] allOgreComps = Parent.AsAll<AresInterop.NativeComponents.OgreEntityComponent>();
            // Without FootprintInfo, no component is added and this picks whatever Ogre component
            // is last on the entity.
            if (allOgreComps != null && allOgreComps.Length > 0)
            {
                // the one I created in this component is the last one on the entity (should be)
                _OgreEntity = allOgreComps[allOgreComps.Length - 1];
            }
        }

        /// <summary>
        /// Removes only the footprint's Ogre component; this FootprintComponent stays.
        /// </summary>
        public void Die()
        {
            if (_OgreEntity != null)
            {
                EntityManager.RemoveEntityComponent<AresInterop.NativeComponents.OgreEntityComponent>(Parent._iId, 
                    _OgreEntity);
            }
        }
        public override void Update(float t, float dt)
        {
            // comp is whatever Parent.As returns, and it is lifted 1000 units, while _OgreEntity
            // is raised by _Height. If both are the same component, it gets both offsets.
            if (_bFirstUpdate)
            {
                AresInterop.NativeComponents.OgreEntityComponent comp = Parent.As<AresInterop.NativeComponents.OgreEntityComponent>();
                comp.Offset = comp.Offset + new Microsoft.Xna.Framework.Vector3(0, 1000.0f, 0);
                _bFirstUpdate = false;

                _OgreEntity.Offset = _OgreEntity.Offset + new Microsoft.Xna.Framework.Vector3(0, _Height, 0);
            }

            // Example: with times [0.2, 0.4, 0.6] and 0.3 s of drop, one toggle shows the flash
            // material; at 0.5 s, two toggles show the valid material again. Because the loop
            // stops at the first time not yet reached, the list must be increasing.
            if (_TowerEntity != null && _FlashTimes != null && _TowerEntity.IsDropping)
            {
                bool flashOn = false;
                float dropTime = _TowerEntity.DropTimeElapsed;

                // Flash the material
                for (int i = 0; i < _FlashTimes.Count; ++i)
                {
                    if (((float)_FlashTimes[i]) > dropTime) break;
                    flashOn = !flashOn;
                }

                _OgreEntity.SetMaterial(flashOn ? _sFlashMaterial : _sValidMaterial);
            }

            // Doing this in update so that we're sure that we aren't detecting a collision
            //  with a dead tower footprint
            if (_bNeedToDie)
            {
                // Removes only this component; the Ogre footprint it added stays unless Die is
                // called.
                EntityManager.RemoveEntityComponent<FootprintComponent>(Parent._iId);
                _bNeedToDie = false;
            }
        }

        /// <summary>
        /// A null array hides the footprint and marks it invalid. Otherwise the footprint is shown
        /// and is valid only if every cell is true, so an empty array counts as valid.
        /// </summary>
        public void UpdateValid(bool[] aValidFootprints)
        {
            if (_OgreEntity != null)
            {
                _OgreEntity.SetVisible(aValidFootprints != null);
            }

            if (aValidFootprints == null)
            {
                _ValidLocation = false;
                return;
            }

            bool containsInvalid = false;
            for(int i=0; i < aValidFootprints.Length; ++i)
            {
                if(!aValidFootprints[i])
                {
                    containsInvalid = true;
                    break;
                }
            }
            _ValidLocation = !containsInvalid;

            if (_OgreEntity != null)
            {
                _OgreEntity.SetMaterial(containsInvalid ? _sInvalidMaterial : _sValidMaterial);
            }
        }

        public override void HandleMessage(AresInterop.Message msg)
        {
            switch (msg.MessageType)
            {
                case "OnTowerPlaced":
                    _bNeedToDie = true;
                    // Spawns one placement effect at the world position of each footprint cell of
                    // the tower's grid location.
                    var allPoints = _TowerEntity.GetFootprintAt(_TowerEntity.GridLocation);
                    foreach (var pt in allPoints)
                    {
                        Entity sparks = Panels.Game.Instance.CreateEntityFromType(_sPlacedParticleEffectType);
                        sparks.As<AresInterop.NativeComponents.Transform>().Pos =
                            LevelState.Instance.GridToPos(pt);
                    }
                    break;

                default:
                    break;
            }
        }
    }
}
