/*
 * Drives a collectable card entity. Init finds the entity's Ogre render component, hides its
 * numbered card-stack nodes and applies an optional tint from the creation data. The CardType
 * setter swaps the card's material on that same render component. Collect marks the card as taken
 * and, if the creation data has an on_collect block, attaches those components to the parent
 * entity.
 */
using System;
using Microsoft.Xna.Framework;
using AresInterop;
using AresInterop.NativeComponents;
using LitJson;

namespace BelneFen.GameComponents
{
    public class CardCollectableComponent : AresScriptComponent
    {
        private CardInfo _CardType;
        /// <summary>
        /// The material is only applied once Init has stored the render component. Before that, or
        /// with a null value, the type is just stored.
        /// </summary>
        public CardInfo CardType {
            get { return _CardType; }
            set 
            {
                _CardType = value;
                if (_EntityComponent != null && _CardType != null)
                {
                    _EntityComponent.SetMaterial(this.CardType.MaterialName, CardManager.Instance.CardMeshName);
                }
            }
        }

        private OgreEntityComponent _EntityComponent;
        private bool _IsCollected = false;

        public CardCollectableComponent(Entity e, string asData)
            : base(e, asData)
        {
        }

        public override void Init()
        {
            _EntityComponent = Parent.As<OgreEntityComponent>();
            Logger.Assert(_EntityComponent != null, "Couldn't find OgreEntityComponent for CardCollectableComponent");
            
            const string baseNodeName = "cardstack_";
            // Hides cardstack_1, cardstack_2 and so on in turn, stopping at the first name for
            // which SetNodeVisibility returns false. The body is empty because the call in the
            // condition does the work.
            for (int i = 1; _EntityComponent.SetNodeVisibility(baseNodeName + i, false); ++i)
            { }
            
            Vector4 modColor = Vector4.One;
            // The tint is applied only when mod_color is present; otherwise the entity's color is
            // left as it is.
            if (Json.ReadVector4(_CreationData, "mod_color", ref modColor))
            {
                _EntityComponent.SetModColor(modColor.X, modColor.Y, modColor.Z, modColor.W);
            }
        }

        public void Die() 
        { 
        }

        public override void Update(float t, float dt)
        { 
        }

        public override void HandleMessage(Message msg)
        { 
        }

        public void Collect()
        {
            // The flag turns repeat calls into no-ops, so the on_collect components are added at
            // most once per component.
            if (_IsCollected)
                return;

            _IsCollected = true;

            if (_CreationData.Contains("on_collect"))
            {
                EntityManager.AddComponentsFromConfig(this.Parent._iId, _CreationData["on_collect"].ToJson());
            }
        }
    }
}
