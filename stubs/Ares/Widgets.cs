// Stand-in for the Ares engine's GUI widgets: built from a panel's config or a "create_widget"
// message, they keep their text, visibility, position, enable state and node settings so the host
// can print them; a state the widget's config lists under "states" may show or hide it and play
// its anim. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using LitJson;
using Microsoft.Xna.Framework;

namespace AresInterop.Flow
{
    public enum GestureType
    {
        TAP,
        SWIPE,
        TWO_FINGER_SWIPE,
    }

    public enum GestureDirection
    {
        NONE,
        SWIPE_LEFT,
        SWIPE_RIGHT,
        SWIPE_UP,
        SWIPE_DOWN,
    }

    public class Widget
    {
        protected JsonData _WidgetData;
        protected MenuPanel _Parent;
        internal Widget _Owner;
        internal List<Widget> _Children = new List<Widget>();
        internal Dictionary<string, bool> _NodeVisibility = new Dictionary<string, bool>();
        internal Dictionary<string, string> _Materials = new Dictionary<string, string>();
        internal string _Text = "";
        internal string _Mesh;
        internal Vector4 _ModColor = Vector4.One;
        internal Vector2 _Size = new Vector2(100, 40);
        internal bool _Entered;

        public Widget(string asData, MenuPanel aParent)
        {
            _WidgetData = JsonMapper.ToObject(asData);
            _Parent = aParent;
            Name = Json.ReadString(_WidgetData, "name", "");
            _WidgetData.SafeGet("text", ref _Text);
            _WidgetData.SafeGet("mesh", ref _Mesh);
            bool visible = true;
            _WidgetData.SafeGet("visible", ref visible);
            Disabled = !visible;
            Vector3 position = Vector3.Zero;
            if (!Json.ReadVector3(_WidgetData, "position", ref position))
                Json.ReadVector3(_WidgetData, "location_offset", ref position);
            Position = position;
            Vector2 size = _Size;
            Json.ReadVector2(_WidgetData, "size", ref size);
            _Size = size;
            JsonData children = null;
            // "children" is the same list as "widgets", as the widget-list messages give it.
            if ((_WidgetData.SafeGet("widgets", ref children) || _WidgetData.SafeGet("children", ref children)) && children.IsArray)
            {
                for (int i = 0; i < children.Count; ++i)
                    AddChild(WidgetFactory.Create(children[i], aParent));
            }
        }

        internal string _ShortName;

        /// <summary>As in the engine, a child's name is its path from the panel: "parent:child".</summary>
        public string Name
        {
            get { return _Owner != null ? _Owner.Name + ":" + _ShortName : _ShortName; }
            internal set { _ShortName = value; }
        }

        public string FullName { get { return Name; } }
        public JsonData WidgetData { get { return _WidgetData; } }
        public bool Disabled { get; set; }
        public bool HitBoxEnabled { get; set; } = true;
        public Vector3 Position { get; set; }
        public Vector3 Scale { get; set; } = Vector3.One;
        public Quaternion Rotation { get; set; } = Quaternion.Identity;
        public Vector3 WorldPosition { get { return ScreenPosition; } }
        public string ParentNode { get { return _Owner != null ? _Owner.Name : Json.ReadString(_WidgetData, "attach", ""); } }

        internal void AddChild(Widget aChild)
        {
            aChild._Owner = this;
            _Children.Add(aChild);
        }

        /// <summary>Depth-first, this widget's children and theirs.</summary>
        internal IEnumerable<Widget> Descendants()
        {
            foreach (Widget child in _Children)
            {
                yield return child;
                foreach (Widget grandChild in child.Descendants())
                    yield return grandChild;
            }
        }

        /// <summary>A widget below this one by its own name, or by a "child:grandchild" path.</summary>
        public Widget FindWidget(string asName)
        {
            Widget found = this;
            foreach (string part in asName.Split(':'))
            {
                found = found.Descendants().FirstOrDefault(w => w._ShortName == part);
                if (found == null)
                    break;
            }
            return found;
        }

        public virtual void Enter()
        {
            _Entered = true;
            foreach (Widget child in _Children.ToList())
                child.Enter();
        }

        public virtual void Exit()
        {
            foreach (Widget child in _Children.ToList())
                child.Exit();
            _Entered = false;
        }

        public virtual void Update(float t, float dt)
        {
            foreach (Widget child in _Children.ToList())
                child.Update(t, dt);
        }

        public virtual bool OnLeftMouseClick(int x, int y) { return IsMouseOver(x, y); }
        public virtual bool OnLeftMouseDown(int x, int y) { return IsMouseOver(x, y); }
        public virtual bool OnLeftMouseUp(int x, int y) { return IsMouseOver(x, y); }
        public virtual bool OnTouchBegan(int touchIndex, int x, int y) { return IsMouseOver(x, y); }
        public virtual bool OnTouchEnded(int touchIndex, int x, int y) { return IsMouseOver(x, y); }

        /// <summary>
        /// True when the point is inside the widget's box, centred on its screen position; a
        /// disabled or hit-box-less widget is never under the mouse.
        /// </summary>
        public bool IsMouseOver(int x, int y)
        {
            if (Disabled || !HitBoxEnabled)
                return false;
            Vector3 pos = ScreenPosition;
            return Math.Abs(x - pos.X) <= _Size.X * Scale.X / 2 && Math.Abs(y - pos.Y) <= _Size.Y * Scale.Y / 2;
        }

        /// <summary>
        /// The widget this one hangs under: its owner, else a widget of the panel named by its
        /// "attach" node, which it follows and hides with while keeping its own name.
        /// </summary>
        Widget Holder
        {
            get
            {
                if (_Owner != null)
                    return _Owner;
                string attach = Json.ReadString(_WidgetData, "attach", null);
                Widget holder = attach != null && attach != Name && _Parent != null ? FlowManagerNative.Native(_Parent).FindWidget(attach) : null;
                return holder != this ? holder : null;
            }
        }

        public Vector3 ScreenPosition { get { Widget holder = Holder; return holder != null ? holder.ScreenPosition + Position : Position; } }

        public bool IsVisible { get { Widget holder = Holder; return !Disabled && (holder == null || holder.IsVisible); } }

        public void SetDisabled(bool abDisabled) { Disabled = abDisabled; }
        public void SetHitBoxEnabled(bool abEnabled) { HitBoxEnabled = abEnabled; }
        public void SetText(string asText) { _Text = asText ?? ""; }
        public void SetText(string asText, bool abAnimate) { SetText(asText); }
        public Vector3 GetWorldPosition() { return ScreenPosition; }
        public Vector3 GetScale() { return Scale; }
        public void SetScale(Vector3 aScale) { Scale = aScale; }
        public void SetModel(string asMesh) { _Mesh = asMesh; }

        /// <summary>A widget that loses focus takes no clicks until it gains it again.</summary>
        public virtual void OnPanelFocusChange(bool abGainedFocus) { HitBoxEnabled = abGainedFocus; }
        public string GetDisplayedText() { return _Text; }
        public void SetPosition(Vector3 aPos) { Position = aPos; }
        public void SetMesh(string asMesh) { _Mesh = asMesh; }

        public bool SetNodeVisibility(string asNode, bool abVisible)
        {
            _NodeVisibility[asNode ?? ""] = abVisible;
            return true;
        }

        public void SetMaterial(string asMaterial) { SetMaterial(asMaterial, null); }
        public void SetMaterial(string asMaterial, string asMesh) { _Materials[asMesh ?? ""] = asMaterial; }
        public void SetModColor(Vector4 aColor) { _ModColor = aColor; }
        public void SetModColor(string asMesh, Vector4 aColor) { _ModColor = aColor; }
        public void SetModColor(float r, float g, float b, float a) { _ModColor = new Vector4(r, g, b, a); }
        /// <summary>
        /// A state the widget's config lists under "states" may show or hide it ("visible") and
        /// play its anim on the panel ("anim"), which then gets AnimationEnded.
        /// </summary>
        public void SetState(string asState)
        {
            _Materials["state"] = asState;
            bool visible = true;
            string anim = null;
            JsonData state = Config.GetObjectFromPath("states/" + asState, _WidgetData);
            if (state != null && state.SafeGet("visible", ref visible))
                Disabled = !visible;
            if (state != null && state.SafeGet("anim", ref anim) && _Parent != null)
                PanelNative.PlayOgreSceneAnim(_Parent, anim, false);
        }

        /// <summary>The widget's anim plays on its panel as an entity animation named after the widget.</summary>
        public void PlayAnimation(string asAnim, bool abStopOthers)
        {
            _Parent.PlayOgreEntityAnim(Name, asAnim, abStopOthers);
        }

        public string GetParentNodeName() { return ParentNode; }
        public string GetChildNodeName(string asChild) { return Name + ":" + asChild; }

        /// <summary>Name, text, and the nodes hidden on it (e.g. a check box's tick).</summary>
        public override string ToString()
        {
            string hidden = string.Join(" ", _NodeVisibility.Where(n => !n.Value).Select(n => n.Key));
            return _ShortName + (_Text.Length > 0 ? " \"" + _Text + "\"" : "") + (hidden.Length > 0 ? " (hidden: " + hidden + ")" : "");
        }
    }

    public class ButtonWidget : Widget
    {
        public ButtonWidget(string asData, MenuPanel aParent) : base(asData, aParent) { }

        public ButtonWidget FindAndAssertWidget(string asName)
        {
            ButtonWidget widget = FindWidget(asName) as ButtonWidget;
            Logger.Assert(widget != null, "Couldn't find widget named: \"" + asName + "\"");
            return widget;
        }
    }

    /// <summary>Scroll bar: a value between 0 and its range.</summary>
    public class SliderWidget : ButtonWidget
    {
        public SliderWidget(string asData, MenuPanel aParent) : base(asData, aParent) { }

        float _Percent;

        /// <summary>Between 0 and 1; each change tells the panel with a "slider_update" message.</summary>
        public float Percent
        {
            get { return _Percent; }
            set
            {
                _Percent = MathHelper.Clamp(value, 0.0f, 1.0f);
                JsonData data = new JsonData(JsonType.Object);
                data["slider_name"] = Name;
                data["slider_amount"] = _Percent;
                Switchboard.QueueMessage(new Message("slider_update", data));
            }
        }

        public void SetSliderPercent(float afPercent) { _Percent = MathHelper.Clamp(afPercent, 0.0f, 1.0f); }

        /// <summary>
        /// A click on the bar sets the percent from where along it the click lands (left to right,
        /// or top to bottom for a bar taller than wide); being the player's own move, it also
        /// sends "manual_slider_update".
        /// </summary>
        public override bool OnLeftMouseClick(int x, int y)
        {
            if (!IsMouseOver(x, y))
                return false;
            if (_Size.Y > _Size.X)
                Percent = (y - (ScreenPosition.Y - _Size.Y * Scale.Y / 2)) / (_Size.Y * Scale.Y);
            else
                Percent = (x - (ScreenPosition.X - _Size.X * Scale.X / 2)) / (_Size.X * Scale.X);
            JsonData data = new JsonData(JsonType.Object);
            data["slider_name"] = Name;
            data["slider_amount"] = _Percent;
            Switchboard.QueueMessage(new Message("manual_slider_update", data));
            return true;
        }

        public override string ToString()
        {
            return base.ToString() + " " + Math.Round(_Percent * 100) + "%";
        }
    }

    /// <summary>Particle effect in the GUI: Start and Stop keep its state.</summary>
    public class ParticleWidget : ButtonWidget
    {
        public ParticleWidget(string asData, MenuPanel aParent) : base(asData, aParent) { }

        public bool IsPlaying { get; private set; }
        public void Start() { IsPlaying = true; }
        public void Stop() { IsPlaying = false; }
    }

    /// <summary>
    /// Builds widgets: a "style" entry is merged from widget_styles in config under the widget's
    /// own keys; "class" names a managed widget type by full name; otherwise "type" picks
    /// slider, particle or button.
    /// </summary>
    internal static class WidgetFactory
    {
        public static Widget Create(JsonData aData, MenuPanel aParent)
        {
            JsonData data = aData.Clone(true);
            string style = null;
            JsonData styleData = null;
            if (data.SafeGet("style", ref style) && style != null)
                styleData = Config.GetObjectFromPath("widget_styles/" + style);
            if (styleData != null)
            {
                data = JsonData.Merge(styleData, data, true);
            }
            string className = Json.ReadString(data, "class", null);
            string type = Json.ReadString(data, "type", "button");
            Type widgetType = className != null ? TypeFinder.Find(className) : null;
            Logger.Assert(className == null || widgetType != null, "Unknown widget class " + className);
            if (widgetType == null)
                widgetType = type == "slider" ? typeof(SliderWidget) : type == "particle" ? typeof(ParticleWidget) : typeof(ButtonWidget);
            return (Widget)Activator.CreateInstance(widgetType, data.ToJson(), aParent);
        }
    }

    /// <summary>Finds a managed type by full name in the loaded assemblies.</summary>
    internal static class TypeFinder
    {
        public static Type Find(string asFullName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type found = assembly.GetType(asFullName);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
