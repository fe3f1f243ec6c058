/*
 * Shows a range marker for a tower. Init reads the parent's collision shape and spawns a separate
 * indicator entity, then attaches it to the parent. Spheres get a scaled circle, and boxes get a
 * line rotated toward the box's dominant axis. Visibility is cached so that only changes reach the
 * render component, and Update hides the marker while the parent tower is dropping. Die destroys
 * the spawned entity, and the static Load picks a component set from a type name.
 */
using System;
using AresInterop;
using LitJson;
using Microsoft.Xna.Framework;

namespace BelneFen.GameComponents
{
    public class RangeIndicator : AresScriptComponent
    {
		public bool Visible
		{
			get
			{
				return _Visible;
			}
			set
			{
				SetVisible(value);
			}
		}
		
        protected TowerBase _ParentTower;
        protected Entity _RangeObject = null;

        protected AresInterop.NativeComponents.OgreEntityComponent _OgreEntityComp;
        protected AresInterop.NativeComponents.Transform _RangeObjectTrans; 

        protected Quaternion _Rot = Quaternion.Identity;        
        protected string _ColType = "";
        protected Vector3 _Offset = Vector3.Zero;
        protected float _ScaleMultiplier = 2.0f;
        protected bool _Visible = true;

        public RangeIndicator(Entity e, string data) : base(e, data)
        {
            // y_offset sets only the Y component. offset is read afterwards, so a full vector can
            // replace it.
            _CreationData.SafeGet("y_offset", ref _Offset.Y);
            Json.ReadVector3(_CreationData, "offset", ref _Offset);

            _CreationData.SafeGet("scale_multiplier", ref _ScaleMultiplier);
        }

        public override void Init()
        {
            base.Init();

            _ParentTower = Parent.As<TowerBase>();

            AresInterop.NativeComponents.SimpleCollidable colComp = Parent.As<AresInterop.NativeComponents.SimpleCollidable>();
            Vector3 bounds = colComp.Size;
            _ColType = colComp.GetCollisionType();
            
            Quaternion rot = Quaternion.Identity;
            float scale = 1f;

            if (_ColType == "sphere")
            {
                _RangeObject = Panels.Game.Instance.CreateEntityFromType("weapons/range_indicator");

                // The scale is the multiplier times the sphere's X size; with the default
                // multiplier of 2 and an X of 5 it is 10.
                scale = _ScaleMultiplier * bounds.X;
            }
            else if (_ColType == "box")
            {
                _RangeObject = Panels.Game.Instance.CreateEntityFromType("weapons/line_range_indicator");

                // The sign of whichever of X and Z is larger picks one of four quarter-turn
                // headings about Y: +X gives 0, -X gives π, +Z gives π/2 and -Z gives 3π/2. When
                // |X| equals |Z|, the Z branch wins, so a size of (3, 0, -3) gives 3π/2.
                float rotationAngle = 0;

                if (Math.Abs(bounds.X) > Math.Abs(bounds.Z))
                {
                    if (bounds.X > 0)
                    {
                        rotationAngle = 0;
                    }
                    else
                    {
                        rotationAngle = (float)Math.PI;
                    }
                }
                else
                {
                    if (bounds.Z > 0)
                    {
                        rotationAngle = (float)Math.PI / 2;
                    }
                else
                    {
                        rotationAngle = (float)(3 * Math.PI) / 2;
                    }
                }
            
                rot = Quaternion.CreateFromAxisAngle(Vector3.UnitY, rotationAngle);
            }
            else
            {
                Logger.Assert(false, "Unhandled collision type: " + _ColType);
            }

            if (!_RangeObject.IsNull)
            {
                _OgreEntityComp = _RangeObject.As<AresInterop.NativeComponents.OgreEntityComponent>();    
                _OgreEntityComp.Offset = _Offset;
                _OgreEntityComp.SetRotation(rot);

                // The target scale is divided by the parent's X scale before attaching, so a
                // target of 10 on a parent scaled 2 is set as 5.
                _OgreEntityComp.Scale = (scale / Parent.As<AresInterop.NativeComponents.OgreEntityComponent>().Scale.X) * Vector3.One;
                _OgreEntityComp.SetAttachPoint(Parent);
            }
        }

        public void Die() 
        {
            Panels.Game.Instance.DestroyEntity(_RangeObject);
        }

        public override void Update(float t, float dt)
        {
            // This only hides the marker; nothing here shows it again after the tower stops
            // dropping.
            if (_ParentTower.IsDropping)
            {
                SetVisible(false);
            }
        }

        public override void HandleMessage(Message msg)
        {
        }

		/// <summary>
		/// Returns early when the state is unchanged, so repeated calls from Update do not reach
		/// the render component.
		/// </summary>
		protected void SetVisible(bool bVisible)
		{
			if (_Visible == bVisible)
			{
				return;
			}
			
			_Visible = bVisible;
			
			_OgreEntityComp.SetVisible(bVisible);
		}

        /// <summary>
        /// Reads the type field, defaulting to sphere. line selects the line indicator, and any
        /// other value falls back to the sphere indicator.
        /// </summary>
        public static string[] Load(string asType, string asData)
        {
            JsonData data = JsonMapper.ToObject(asData);

            string type = "sphere";
            data.SafeGet("type", ref type);

            switch (type)
            {
                case "sphere":
                    return EntityManager.LoadComponentsFromType("weapons/range_indicator");
                case "line":
                    return EntityManager.LoadComponentsFromType("weapons/line_range_indicator");
            }

            return EntityManager.LoadComponentsFromType("weapons/range_indicator");
        }
    }
}
