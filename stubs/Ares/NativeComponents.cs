// Stand-in for the Ares engine's native components: they keep their state (position, anims,
// particles, text, collisions) so the game's scripts run headless. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using LitJson;
using Microsoft.Xna.Framework;

namespace AresInterop.NativeComponents
{
    public delegate void CollisionEventHandler(uint aEntityId);

    public class NativeComponent
    {
        protected Entity _Entity;
        protected JsonData _Data;

        internal void Setup(Entity aEntity, JsonData aData)
        {
            _Entity = aEntity;
            _Data = aData;
        }

        public Entity Parent { get { return _Entity; } }

        internal virtual void Init() { }
        internal virtual void Update(float dt) { }
        internal virtual JsonData Serialize() { return new JsonData(JsonType.Object); }
        internal virtual void Deserialize(JsonData aData) { }

        /// <summary>Reads [x, y, z] or one number for all three.</summary>
        protected static bool ReadVectorOrNumber(JsonData aData, string asKey, ref Vector3 aValue)
        {
            float value = 0.0f;
            if (aData != null && aData.SafeGet(asKey, ref value))
            {
                aValue = value * Vector3.One;
                return true;
            }
            return Json.ReadVector3(aData, asKey, ref aValue);
        }

        protected static JsonData ToJson(params float[] aValues)
        {
            JsonData data = new JsonData(JsonType.Array);
            foreach (float value in aValues)
                data.Add(value);
            return data;
        }

        /// <summary>The entity's Transform position and rotation (origin and identity without one).</summary>
        protected void Pose(out Vector3 aPos, out Quaternion aRot)
        {
            Transform transform = _Entity.As<Transform>();
            aPos = transform != null ? transform.Pos : Vector3.Zero;
            aRot = transform != null ? transform.Rot : Quaternion.Identity;
        }
    }

    /// <summary>Data: "position" [x, y, z], "rotation" [yaw, pitch, roll] in radians, "scale" (vector or number).</summary>
    public class Transform : NativeComponent
    {
        public Vector3 Pos { get; set; }
        public Quaternion Rot { get; set; } = Quaternion.Identity;
        public Vector3 Scale { get; set; } = Vector3.One;

        /// <summary>Turns the forward axis (+Z) along aDir and keeps the entity upright; a zero or invalid direction is ignored.</summary>
        public void RotateToDir(Vector3 aDir)
        {
            float length = aDir.Length();
            if (!(length > 1e-6f) || float.IsInfinity(length))
                return;
            aDir /= length;
            float pitch = (float)Math.Asin(MathHelper.Clamp(-aDir.Y, -1.0f, 1.0f));
            float yaw = (aDir.X * aDir.X + aDir.Z * aDir.Z) > 1e-12f ? (float)Math.Atan2(aDir.X, aDir.Z) : 0.0f;
            Rot = Quaternion.CreateFromYawPitchRoll(yaw, pitch, 0.0f);
        }

        internal override void Init()
        {
            Vector3 value = Vector3.Zero;
            if (Json.ReadVector3(_Data, "position", ref value))
                Pos = value;
            if (Json.ReadVector3(_Data, "rotation", ref value))
                Rot = Quaternion.CreateFromYawPitchRoll(value.X, value.Y, value.Z);
            value = Vector3.One;
            if (ReadVectorOrNumber(_Data, "scale", ref value))
                Scale = value;
        }

        internal override JsonData Serialize()
        {
            JsonData data = new JsonData(JsonType.Object);
            data["position"] = ToJson(Pos.X, Pos.Y, Pos.Z);
            data["orientation"] = ToJson(Rot.X, Rot.Y, Rot.Z, Rot.W);
            data["scale"] = ToJson(Scale.X, Scale.Y, Scale.Z);
            return data;
        }

        internal override void Deserialize(JsonData aData)
        {
            Vector3 value = Pos;
            if (Json.ReadVector3(aData, "position", ref value))
                Pos = value;
            Vector4 rot = Vector4.Zero;
            if (Json.ReadVector4(aData, "orientation", ref rot))
                Rot = new Quaternion(rot.X, rot.Y, rot.Z, rot.W);
            value = Scale;
            if (ReadVectorOrNumber(aData, "scale", ref value))
                Scale = value;
        }
    }

    /// <summary>
    /// An animated mesh. Data: "mesh", "name", "material", "materials" {sub-mesh: material},
    /// "nodes" {node: [x, y, z]} (or a list of names), "offset", "scale", "visible", "mod_color",
    /// "anim_lengths" {anim: seconds} (else the config's "default_anim_length", 0.5 s) and
    /// "events" {anim: [[event, seconds], ...]}. A playing anim sends the entity "AnimationEvent"
    /// {event_name, anim_name} at each event time and, unless looping, "AnimationEnded" {anim_name}.
    /// </summary>
    public class OgreEntityComponent : NativeComponent
    {
        struct ChildMesh
        {
            public string Mesh;
            public string Node;
            public Vector3 Scale;
        }

        string _Mesh = "";
        string _Name = "";
        string _Material;
        readonly Dictionary<string, string> _SubMaterials = new Dictionary<string, string>();
        readonly Dictionary<string, Vector3> _Nodes = new Dictionary<string, Vector3>();
        readonly HashSet<string> _HiddenNodes = new HashSet<string>();
        readonly Dictionary<string, Vector3> _NodeFacing = new Dictionary<string, Vector3>();
        readonly List<ChildMesh> _ChildMeshes = new List<ChildMesh>();
        bool _bVisible = true;
        Vector4 _ModColor = Vector4.One;
        Quaternion _Rotation = Quaternion.Identity;
        uint _AttachParentId;
        string _AttachNode;

        string _CurrentAnim = "";
        bool _bLoop;
        bool _bAnimating;
        bool _bAnimStarted;
        float _AnimTime;
        float _AnimLength;
        int _AnimSerial;

        public string Name { get { return _Name; } }
        public Vector3 Offset { get; set; }
        public Vector3 Scale { get; set; } = Vector3.One;
        /// <summary>Multiplies the time that playing anims advance by.</summary>
        public float AnimSpeed { get; set; } = 1.0f;

        internal override void Init()
        {
            _Mesh = Json.ReadString(_Data, "mesh", "");
            _Name = Json.ReadString(_Data, "name", _Mesh);
            _Material = Json.ReadString(_Data, "material", null);
            JsonData node = null;
            if (_Data != null && _Data.SafeGet("materials", ref node) && node.IsObject)
            {
                foreach (string mesh in node.Keys)
                    _SubMaterials[mesh] = (string)node[mesh];
            }
            if (_Data != null && _Data.SafeGet("nodes", ref node) && node.IsObject)
            {
                foreach (string name in node.Keys)
                {
                    Vector3 local = Vector3.Zero;
                    ReadVectorOrNumber(node, name, ref local);
                    _Nodes[name] = local;
                }
            }
            else if (node != null && node.IsArray)
            {
                foreach (JsonData name in node)
                    _Nodes[(string)name] = Vector3.Zero;
            }
            Vector3 value = Vector3.Zero;
            if (Json.ReadVector3(_Data, "offset", ref value))
                Offset = value;
            value = Vector3.One;
            if (ReadVectorOrNumber(_Data, "scale", ref value))
                Scale = value;
            if (_Data != null)
                _Data.SafeGet("visible", ref _bVisible);
            Json.ReadVector4(_Data, "mod_color", ref _ModColor);
        }

        public Vector3 GetScale() { return Scale; }
        public void SetScale(Vector3 aScale) { Scale = aScale; }
        /// <summary>The mesh's own orientation under its entity.</summary>
        public void SetRotation(Quaternion aRot) { _Rotation = aRot; }
        public void SetVisible(bool abVisible) { _bVisible = abVisible; }
        public void SetModColor(float afR, float afG, float afB, float afA) { _ModColor = new Vector4(afR, afG, afB, afA); }

        /// <summary>Shows or hides a node of the mesh; false when the mesh has no such node.</summary>
        public bool SetNodeVisibility(string asNode, bool abVisible)
        {
            if (asNode == null || !_Nodes.ContainsKey(asNode))
                return false;
            if (abVisible)
                _HiddenNodes.Remove(asNode);
            else
                _HiddenNodes.Add(asNode);
            return true;
        }

        /// <summary>Sets the material of one sub-mesh, or of the whole mesh when asMesh is null or empty.</summary>
        public void SetMaterial(string asMaterial, string asMesh = null)
        {
            if (string.IsNullOrEmpty(asMesh) || asMesh == _Mesh)
            {
                _Material = asMaterial;
                foreach (string mesh in _SubMaterials.Keys.ToList())
                    _SubMaterials[mesh] = asMaterial;
            }
            else
                _SubMaterials[asMesh] = asMaterial;
        }

        /// <summary>Replaces material asOld by asNew wherever it is used (on asMesh only, if given).</summary>
        public void SwapMaterial(string asOld, string asNew, string asMesh)
        {
            ChangeMaterials(asMesh, m => m == asOld ? asNew : m);
        }

        /// <summary>Replaces the suffix asOldSuffix by asNewSuffix on each material ending with it.</summary>
        public void SwapMaterialSuffix(string asOldSuffix, string asNewSuffix, string asMesh = null)
        {
            asOldSuffix = asOldSuffix ?? "";
            ChangeMaterials(asMesh, m => m.EndsWith(asOldSuffix, StringComparison.Ordinal)
                ? m.Substring(0, m.Length - asOldSuffix.Length) + asNewSuffix : m);
        }

        void ChangeMaterials(string asMesh, Func<string, string> aChange)
        {
            bool all = string.IsNullOrEmpty(asMesh);
            if (_Material != null && (all || asMesh == _Mesh))
                _Material = aChange(_Material);
            foreach (string mesh in _SubMaterials.Keys.ToList())
            {
                if ((all || mesh == asMesh) && _SubMaterials[mesh] != null)
                    _SubMaterials[mesh] = aChange(_SubMaterials[mesh]);
            }
        }

        /// <summary>Hangs this mesh under aParent's node (its pivot without one); the Transform then counts from there.</summary>
        public void SetAttachPoint(Entity aParent, string asNode = null)
        {
            _AttachParentId = aParent != null ? aParent._iId : 0;
            _AttachNode = asNode;
        }

        public void CreateChildMesh(string asMesh, string asNode)
        {
            CreateChildMesh2(asMesh, asNode, Vector3.One);
        }

        /// <summary>Adds a mesh hung under a node; it takes materials as a sub-mesh of its name.</summary>
        public void CreateChildMesh2(string asMesh, string asNode, Vector3 aScale)
        {
            _ChildMeshes.Add(new ChildMesh { Mesh = asMesh, Node = asNode, Scale = aScale });
            if (!_SubMaterials.ContainsKey(asMesh))
                _SubMaterials[asMesh] = null;
        }

        /// <summary>World position of a node (of the mesh's pivot when it has no such node).</summary>
        public Vector3 FindNode(string asNode)
        {
            return FindNode(asNode, 0);
        }

        Vector3 FindNode(string asNode, int aiDepth)
        {
            Vector3 pos;
            Quaternion rot;
            Vector3 entityScale = World(out pos, out rot, aiDepth);
            Vector3 local = Vector3.Zero;
            if (asNode != null)
                _Nodes.TryGetValue(asNode, out local);
            return pos + Vector3.Transform(Offset + local * Scale * entityScale, rot);
        }

        /// <summary>Pivot position and orientation in the world, through the chain of attach points; returns the Transform's scale.</summary>
        Vector3 World(out Vector3 aPos, out Quaternion aRot, int aiDepth)
        {
            Pose(out aPos, out aRot);
            Transform transform = _Entity.As<Transform>();
            Vector3 scale = transform != null ? transform.Scale : Vector3.One;
            OgreEntityComponent parent = _AttachParentId != 0 && aiDepth < 8 ? new Entity(_AttachParentId).As<OgreEntityComponent>() : null;
            if (parent != null)
            {
                Vector3 parentPos;
                Quaternion parentRot;
                parent.World(out parentPos, out parentRot, aiDepth + 1);
                // Relative to the node: its world position, turned with the parent.
                aPos = parent.FindNode(_AttachNode, aiDepth + 1) + Vector3.Transform(aPos, parentRot);
                aRot = parentRot * aRot;
            }
            aRot = aRot * _Rotation;
            return scale;
        }

        /// <summary>The direction a node faces in the world: as last set, else the mesh's forward (+Z).</summary>
        public Vector3 GetNodeFacing(string asNode)
        {
            Vector3 facing;
            if (asNode != null && _NodeFacing.TryGetValue(asNode, out facing))
                return facing;
            Vector3 pos;
            Quaternion rot;
            World(out pos, out rot, 0);
            return Vector3.Transform(Vector3.UnitZ, rot);
        }

        /// <summary>Turns a node to face aDir (world); a zero or invalid direction is ignored.</summary>
        public void SetNodeFacing(string asNode, Vector3 aDir)
        {
            float length = aDir.Length();
            if (asNode != null && length > 1e-6f && !float.IsInfinity(length))
                _NodeFacing[asNode] = aDir / length;
        }

        /// <summary>Starts an anim from its beginning; an empty name stops animating.</summary>
        public void PlayAnim(string asAnim, bool abLoop = false)
        {
            ++_AnimSerial;
            _CurrentAnim = asAnim ?? "";
            _bLoop = abLoop;
            _AnimTime = 0.0f;
            _bAnimStarted = false;
            _bAnimating = _CurrentAnim.Length > 0;
            _AnimLength = Json.ReadFloat(Config.Instance, "default_anim_length", 0.5f);
            JsonData lengths = null;
            if (_Data != null && _Data.SafeGet("anim_lengths", ref lengths))
                _AnimLength = Json.ReadFloat(lengths, _CurrentAnim, _AnimLength);
        }

        public bool IsAnimating() { return _bAnimating; }

        /// <summary>The anim last played, "" before any.</summary>
        public string GetCurrentAnim() { return _CurrentAnim; }

        internal override void Update(float dt)
        {
            if (!_bAnimating || EntityManager.UpdatesPaused || (_bLoop && _AnimLength <= 0.0f))
                return;
            int serial = _AnimSerial;
            float from = _AnimTime;
            float to = from + dt * AnimSpeed;
            bool fromIncluded = !_bAnimStarted;
            _bAnimStarted = true;
            bool ended = !_bLoop && to >= _AnimLength;
            if (!_bLoop)
                to = Math.Min(to, _AnimLength);
            _AnimTime = _bLoop ? to % _AnimLength : to;

            // The anim's events that fall in (from, to], over each loop the step crosses.
            List<KeyValuePair<float, string>> due = new List<KeyValuePair<float, string>>();
            JsonData allEvents = null;
            JsonData events = null;
            if (_Data != null && _Data.SafeGet("events", ref allEvents) && allEvents.SafeGet(_CurrentAnim, ref events) && events.IsArray)
            {
                int lastCycle = _bLoop ? (int)Math.Floor(to / _AnimLength) : 0;
                for (int cycle = _bLoop ? (int)Math.Floor(from / _AnimLength) : 0; cycle <= lastCycle; ++cycle)
                {
                    foreach (JsonData entry in events)
                    {
                        float at = cycle * _AnimLength + MathHelper.Clamp((float)entry[1], 0.0f, Math.Max(_AnimLength, 0.0f));
                        if ((at > from || (fromIncluded && at >= from)) && at <= to)
                            due.Add(new KeyValuePair<float, string>(at, (string)entry[0]));
                    }
                }
            }
            foreach (KeyValuePair<float, string> entry in due.OrderBy(e => e.Key))
            {
                JsonData data = new JsonData(JsonType.Object);
                data["event_name"] = entry.Value;
                data["anim_name"] = _CurrentAnim;
                Parent.SendMessage(new Message("AnimationEvent", data));
                // A handler may have started another anim or removed the entity.
                if (serial != _AnimSerial || !EntityManager.Exists(_Entity._iId))
                    return;
            }
            if (ended)
            {
                _bAnimating = false;
                JsonData data = new JsonData(JsonType.Object);
                data["anim_name"] = _CurrentAnim;
                Parent.SendMessage(new Message("AnimationEnded", data));
            }
        }
    }

    /// <summary>
    /// Data: "auto_start" (false), "duration" (seconds of emission after Start, 0 for endless) and
    /// "fade_time" (seconds the last particles live after emission stops); a list of emitters
    /// takes the longest of each.
    /// </summary>
    public class ParticleComponent : NativeComponent
    {
        float _Duration;
        float _FadeTime;
        bool _bEmitting;
        float _Elapsed;
        float _FadeLeft;

        internal override void Init()
        {
            bool autoStart = false;
            foreach (JsonData emitter in _Data != null && _Data.IsArray ? _Data.Cast<JsonData>() : new[] { _Data })
            {
                _Duration = Math.Max(_Duration, Json.ReadFloat(emitter, "duration", 0.0f));
                _FadeTime = Math.Max(_FadeTime, Json.ReadFloat(emitter, "fade_time", 0.0f));
                if (emitter != null)
                    emitter.SafeGet("auto_start", ref autoStart);
            }
            if (autoStart)
                Start();
        }

        /// <summary>Starts emitting afresh.</summary>
        public void Start()
        {
            _bEmitting = true;
            _Elapsed = 0.0f;
            _FadeLeft = 0.0f;
        }

        /// <summary>Stops emitting; the particles out already live for the fade time.</summary>
        public void StopFade()
        {
            if (!_bEmitting)
                return;
            _bEmitting = false;
            _FadeLeft = _FadeTime;
        }

        /// <summary>True while emitting or while particles are still out.</summary>
        public bool IsActive() { return _bEmitting || _FadeLeft > 0.0f; }

        internal override void Update(float dt)
        {
            if (EntityManager.UpdatesPaused)
                return;
            if (_bEmitting)
            {
                _Elapsed += dt;
                if (_Duration > 0.0f && _Elapsed >= _Duration)
                    StopFade();
            }
            else if (_FadeLeft > 0.0f)
                _FadeLeft -= dt;
        }
    }

    /// <summary>Data: "width" (1), "height" (1), "visible" (true).</summary>
    public class OgreBillboardComponent : NativeComponent
    {
        float _Width = 1.0f;
        float _Height = 1.0f;
        bool _bVisible = true;

        internal override void Init()
        {
            _Width = Json.ReadFloat(_Data, "width", 1.0f);
            _Height = Json.ReadFloat(_Data, "height", 1.0f);
            if (_Data != null)
                _Data.SafeGet("visible", ref _bVisible);
        }

        public float GetWidth() { return _Width; }
        public void SetWidth(float afWidth) { _Width = afWidth; }
        public void SetVisible(bool abVisible) { _bVisible = abVisible; }
    }

    /// <summary>Data: "text".</summary>
    public class OgreTextComponent : NativeComponent
    {
        public string Text { get; set; } = "";

        internal override void Init()
        {
            Text = Json.ReadString(_Data, "text", Text);
        }
    }

    /// <summary>
    /// A shape on the ground plane (X/Z), at the entity's Transform plus "offset" (turned with
    /// the entity). Data "type": "sphere" (a circle of "radius", or "size" as a number or
    /// [r, r, r]; 0.5 by default) or "box" (a rectangle from the pivot to "size" [x, y, z],
    /// signed, turned with the entity); "clickable" (true). Each frame CheckAll raises
    /// EnterCollision / LeaveCollision with the other entity's id as overlaps start and stop.
    /// </summary>
    public class SimpleCollidable : NativeComponent
    {
        struct Shape
        {
            public Vector2 Center;
            public Vector2 AxisX;
            public Vector2 AxisZ;
            public Vector2 Min;
            public Vector2 Max;
            public float Radius;
            public bool IsBox;

            public Vector2 ToLocal(Vector2 aPoint) { return Turn(aPoint - Center); }
            public Vector2 Turn(Vector2 aDir) { return new Vector2(Vector2.Dot(aDir, AxisX), Vector2.Dot(aDir, AxisZ)); }

            public IEnumerable<Vector2> Corners()
            {
                yield return Center + AxisX * Min.X + AxisZ * Min.Y;
                yield return Center + AxisX * Max.X + AxisZ * Min.Y;
                yield return Center + AxisX * Min.X + AxisZ * Max.Y;
                yield return Center + AxisX * Max.X + AxisZ * Max.Y;
            }
        }

        string _Type = "sphere";
        Vector3 _Size = 0.5f * Vector3.One;
        Vector3 _Offset;
        bool _bClickable = true;
        readonly HashSet<uint> _Touching = new HashSet<uint>();

        public event CollisionEventHandler EnterCollision;
        public event CollisionEventHandler LeaveCollision;

        /// <summary>Radius in each axis for a sphere; the signed extent for a box.</summary>
        public Vector3 Size { get { return _Size; } }
        public bool CanBeClicked { get { return _bClickable; } }
        public string GetCollisionType() { return _Type; }

        internal override void Init()
        {
            _Type = Json.ReadString(_Data, "type", "sphere");
            if (_Type == "box")
            {
                _Size = Vector3.One;
                ReadVectorOrNumber(_Data, "size", ref _Size);
            }
            else
            {
                Vector3 size = _Size;
                ReadVectorOrNumber(_Data, "size", ref size);
                _Size = Json.ReadFloat(_Data, "radius", size.X) * Vector3.One;
            }
            Json.ReadVector3(_Data, "offset", ref _Offset);
            if (_Data != null)
                _Data.SafeGet("clickable", ref _bClickable);
        }

        /// <summary>Whether the two shapes overlap now.</summary>
        public bool TestCollision(SimpleCollidable aOther)
        {
            return aOther != null && Overlap(GetShape(), aOther.GetShape());
        }

        /// <summary>Whether the ray from aOrigin along aDir passes over the shape.</summary>
        public bool TestRayIntersection(Vector3 aOrigin, Vector3 aDir)
        {
            return Crosses(GetShape(), Flat(aOrigin), Flat(aDir), float.PositiveInfinity);
        }

        /// <summary>Whether the segment from aStart to aEnd passes over the shape.</summary>
        public bool TestSegmentIntersect(Vector3 aStart, Vector3 aEnd)
        {
            return Crosses(GetShape(), Flat(aStart), Flat(aEnd - aStart), 1.0f);
        }

        static Vector2 Flat(Vector3 aValue) { return new Vector2(aValue.X, aValue.Z); }

        Shape GetShape()
        {
            Vector3 pos;
            Quaternion rot;
            Pose(out pos, out rot);
            Shape shape = new Shape { Center = Flat(pos + Vector3.Transform(_Offset, rot)), IsBox = _Type == "box", Radius = _Size.X };
            // The yaw of the entity: its +Z on the ground, or its +X when it faces straight up or down.
            Vector2 forward = Flat(Vector3.Transform(Vector3.UnitZ, rot));
            Vector2 right = Flat(Vector3.Transform(Vector3.UnitX, rot));
            if (forward.LengthSquared() > 1e-8f)
                forward.Normalize();
            else
                forward = right.LengthSquared() > 1e-8f ? Vector2.Normalize(new Vector2(-right.Y, right.X)) : Vector2.UnitY;
            shape.AxisZ = forward;
            shape.AxisX = new Vector2(forward.Y, -forward.X);
            shape.Min = new Vector2(Math.Min(0.0f, _Size.X), Math.Min(0.0f, _Size.Z));
            shape.Max = new Vector2(Math.Max(0.0f, _Size.X), Math.Max(0.0f, _Size.Z));
            return shape;
        }

        static bool Overlap(Shape a, Shape b)
        {
            if (!a.IsBox && !b.IsBox)
                return Vector2.DistanceSquared(a.Center, b.Center) <= (a.Radius + b.Radius) * (a.Radius + b.Radius);
            if (!a.IsBox || !b.IsBox)
            {
                Shape circle = a.IsBox ? b : a;
                Shape box = a.IsBox ? a : b;
                Vector2 local = box.ToLocal(circle.Center);
                return Vector2.DistanceSquared(local, Vector2.Clamp(local, box.Min, box.Max)) <= circle.Radius * circle.Radius;
            }
            return !Separated(a, b) && !Separated(b, a);
        }

        /// <summary>True when b's corners all lie past one side of box a.</summary>
        static bool Separated(Shape a, Shape b)
        {
            Vector2[] corners = b.Corners().Select(a.ToLocal).ToArray();
            return corners.Max(c => c.X) < a.Min.X || corners.Min(c => c.X) > a.Max.X
                || corners.Max(c => c.Y) < a.Min.Y || corners.Min(c => c.Y) > a.Max.Y;
        }

        /// <summary>Whether aStart + t * aDir lies inside the shape for some t in [0, afMaxT].</summary>
        static bool Crosses(Shape aShape, Vector2 aStart, Vector2 aDir, float afMaxT)
        {
            if (!aShape.IsBox)
            {
                Vector2 from = aStart - aShape.Center;
                float c = from.LengthSquared() - aShape.Radius * aShape.Radius;
                float a = aDir.LengthSquared();
                if (c <= 0.0f)
                    return true;
                if (a < 1e-12f)
                    return false;
                float b = 2.0f * Vector2.Dot(from, aDir);
                float disc = b * b - 4.0f * a * c;
                if (disc < 0.0f)
                    return false;
                float t = (-b - (float)Math.Sqrt(disc)) / (2.0f * a);
                return t >= 0.0f && t <= afMaxT;
            }
            Vector2 start = aShape.ToLocal(aStart);
            Vector2 dir = aShape.Turn(aDir);
            float tMin = 0.0f;
            float tMax = afMaxT;
            for (int axis = 0; axis < 2; ++axis)
            {
                float p = axis == 0 ? start.X : start.Y;
                float d = axis == 0 ? dir.X : dir.Y;
                float min = axis == 0 ? aShape.Min.X : aShape.Min.Y;
                float max = axis == 0 ? aShape.Max.X : aShape.Max.Y;
                if (Math.Abs(d) < 1e-9f)
                {
                    if (p < min || p > max)
                        return false;
                    continue;
                }
                float t0 = (min - p) / d;
                float t1 = (max - p) / d;
                tMin = Math.Max(tMin, Math.Min(t0, t1));
                tMax = Math.Min(tMax, Math.Max(t0, t1));
                if (tMin > tMax)
                    return false;
            }
            return true;
        }

        /// <summary>Once a frame: every pair on different entities, then enter and leave events from the change.</summary>
        internal static void CheckAll()
        {
            SimpleCollidable[] all = EntityManager.GetAllComponents<SimpleCollidable>() ?? new SimpleCollidable[0];
            Shape[] shapes = all.Select(c => c.GetShape()).ToArray();
            HashSet<uint>[] touching = all.Select(c => new HashSet<uint>()).ToArray();
            for (int i = 0; i < all.Length; ++i)
            {
                for (int j = i + 1; j < all.Length; ++j)
                {
                    uint first = all[i]._Entity._iId;
                    uint second = all[j]._Entity._iId;
                    if (first != second && Overlap(shapes[i], shapes[j]))
                    {
                        touching[i].Add(second);
                        touching[j].Add(first);
                    }
                }
            }
            for (int i = 0; i < all.Length; ++i)
                all[i].Raise(touching[i]);
        }

        void Raise(HashSet<uint> aTouching)
        {
            foreach (uint id in _Touching.Where(id => !aTouching.Contains(id)).ToList())
            {
                _Touching.Remove(id);
                if (LeaveCollision != null && EntityManager.Exists(_Entity._iId))
                    LeaveCollision(id);
            }
            foreach (uint id in aTouching)
            {
                // Handlers earlier this frame may have removed either entity.
                if (_Touching.Contains(id) || !EntityManager.Exists(id) || !EntityManager.Exists(_Entity._iId))
                    continue;
                _Touching.Add(id);
                if (EnterCollision != null)
                    EnterCollision(id);
            }
        }
    }

    /// <summary>Moves its entity's Transform by Velocity each frame. Data: "velocity" [x, y, z].</summary>
    public class SimpleMovable : NativeComponent
    {
        public Vector3 Velocity { get; set; }

        internal override void Init()
        {
            Vector3 velocity = Vector3.Zero;
            if (Json.ReadVector3(_Data, "velocity", ref velocity))
                Velocity = velocity;
        }

        internal override void Update(float dt)
        {
            Transform transform = _Entity.As<Transform>();
            if (transform != null && !EntityManager.UpdatesPaused)
                transform.Pos += Velocity * dt;
        }
    }

    /// <summary>The game only names this type (an alias in Tutorial.cs); it calls no member of it.</summary>
    public class CommandStream : NativeComponent
    {
    }
}
