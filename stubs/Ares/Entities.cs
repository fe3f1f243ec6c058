// Stand-in for the Ares engine's entity system: an entity is an id with components built from a
// type in config ("entities/..."): native components by short name, script components
// (AresScriptComponent subclasses) by full .NET type name. Init runs after all are built, Update
// each frame unless paused, removal calls the component's Die.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using AresInterop.NativeComponents;
using LitJson;

namespace AresInterop
{
    public class Entity
    {
        public uint _iId;

        public Entity(uint aId)
        {
            _iId = aId;
        }

        public static Entity NullEntity { get { return new Entity(0); } }

        public bool IsNull { get { return _iId == 0 || !EntityManager.Exists(_iId); } }

        public T As<T>() where T : class
        {
            return EntityManager.GetComponent<T>(_iId);
        }

        /// <summary>Every component of the type on the entity; null when it has none, as the engine gives it.</summary>
        public T[] AsAll<T>() where T : class
        {
            T[] all = EntityManager.Components(_iId).OfType<T>().ToArray();
            return all.Length > 0 ? all : null;
        }

        /// <summary>Delivers the message at once to each component of the entity.</summary>
        public void SendMessage(Message aMsg)
        {
            foreach (object component in EntityManager.Components(_iId).ToList())
            {
                AresScriptComponent script = component as AresScriptComponent;
                if (script != null)
                    script.HandleMessage(aMsg);
            }
        }

        public void SendMessage(string asType)
        {
            SendMessage(new Message(asType));
        }

        public void SendMessage(string asType, JsonData aData)
        {
            SendMessage(new Message(asType, aData));
        }

        public static bool operator ==(Entity a, Entity b)
        {
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return ReferenceEquals(a, b);
            return a._iId == b._iId;
        }

        public static bool operator !=(Entity a, Entity b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Entity && ((Entity)obj)._iId == _iId; }
        public override int GetHashCode() { return (int)_iId; }
        public override string ToString() { return "Entity " + _iId + " (" + EntityManager.TypeOf(_iId) + ")"; }
    }

    /// <summary>Base of the game's script components.</summary>
    public class AresScriptComponent
    {
        protected JsonData _CreationData;
        private readonly Entity _Parent;

        public AresScriptComponent(Entity e, string data)
        {
            _Parent = e;
            _CreationData = data != null ? JsonMapper.ToObject(data) : new JsonData(JsonType.Object);
        }

        public Entity Parent { get { return _Parent; } }
        public JsonData CreationData { get { return _CreationData; } }

        public virtual void Init() { }
        public virtual void Update(float t, float dt) { }
        public virtual void HandleMessage(Message msg) { }
        public virtual JsonData Serialize() { return new JsonData(JsonType.Object); }
        public virtual void Deserialize(JsonData aData) { }
    }

    public static class EntityManager
    {
        class Record
        {
            public uint Id;
            public string Type;
            public List<object> Components = new List<object>();
            public bool Dying;
        }

        static readonly Dictionary<uint, Record> s_Entities = new Dictionary<uint, Record>();
        static uint s_NextId = 1;

        /// <summary>Set by Interop.SetPauseComponentUpdates; script Updates are skipped while set.</summary>
        public static bool UpdatesPaused { get; set; }

        public static bool Exists(uint aId) { return s_Entities.ContainsKey(aId); }

        public static string TypeOf(uint aId)
        {
            Record record;
            return s_Entities.TryGetValue(aId, out record) ? record.Type : "none";
        }

        public static IEnumerable<uint> AllIds() { return s_Entities.Keys.ToList(); }

        internal static IEnumerable<object> Components(uint aId)
        {
            Record record;
            return s_Entities.TryGetValue(aId, out record) ? record.Components : Enumerable.Empty<object>();
        }

        public static T GetComponent<T>(uint aId) where T : class
        {
            return Components(aId).OfType<T>().FirstOrDefault();
        }

        /// <summary>Builds an entity from its config (null config builds nothing and returns 0).</summary>
        public static uint CreateEntity(JsonData aConfig, string asType)
        {
            if (aConfig == null)
            {
                Logger.Error("No entity type " + asType + " in config");
                return 0;
            }
            Record record = new Record { Id = s_NextId++, Type = asType };
            s_Entities[record.Id] = record;
            List<object> added = AddComponents(record, aConfig);
            InitAll(added);
            return record.Id;
        }

        static List<object> AddComponents(Record aRecord, JsonData aConfig)
        {
            List<object> added = new List<object>();
            foreach (string key in ((System.Collections.IDictionary)aConfig).Keys)
            {
                // A native component given as a list is several components of that type (a
                // particle component takes its list of emitters itself).
                JsonData data = aConfig[key];
                bool several = data != null && data.IsArray && !key.Contains(".") && key != "ParticleComponent";
                for (int i = 0; i < (several ? data.Count : 1); ++i)
                {
                    object component = BuildComponent(aRecord.Id, key, several ? data[i] : data);
                    if (component != null)
                    {
                        aRecord.Components.Add(component);
                        added.Add(component);
                    }
                }
            }
            return added;
        }

        static void InitAll(List<object> aComponents)
        {
            foreach (object component in aComponents)
            {
                NativeComponent native = component as NativeComponent;
                if (native != null)
                    native.Init();
            }
            foreach (object component in aComponents)
            {
                AresScriptComponent script = component as AresScriptComponent;
                if (script != null && Exists(script.Parent._iId))
                    script.Init();
            }
        }

        /// <summary>A native component by short name, or a script component by full type name; other keys are plain data.</summary>
        static object BuildComponent(uint aId, string asName, JsonData aData)
        {
            Entity entity = new Entity(aId);
            Type nativeType = typeof(NativeComponent).Assembly.GetType("AresInterop.NativeComponents." + asName);
            if (nativeType != null && typeof(NativeComponent).IsAssignableFrom(nativeType))
            {
                NativeComponent native = (NativeComponent)Activator.CreateInstance(nativeType);
                native.Setup(entity, aData);
                return native;
            }
            if (!asName.Contains("."))
                return null;
            Type scriptType = Flow.TypeFinder.Find(asName);
            if (scriptType == null || !typeof(AresScriptComponent).IsAssignableFrom(scriptType))
            {
                Logger.Error("Unknown component " + asName);
                return null;
            }
            try
            {
                return Activator.CreateInstance(scriptType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { entity, aData.ToJson() }, null);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        public static void AddComponentsFromConfig(uint aId, string asConfig)
        {
            Record record;
            if (!s_Entities.TryGetValue(aId, out record))
                return;
            InitAll(AddComponents(record, JsonMapper.ToObject(asConfig)));
        }

        public static void AddComponentFromConfig(Entity aEntity, string asName, JsonData aData)
        {
            Record record;
            if (!s_Entities.TryGetValue(aEntity._iId, out record))
                return;
            object component = BuildComponent(aEntity._iId, asName, aData);
            if (component == null)
                return;
            record.Components.Add(component);
            InitAll(new List<object> { component });
        }

        public static void RemoveEntityComponent<T>(uint aId) where T : class
        {
            Record record;
            if (!s_Entities.TryGetValue(aId, out record))
                return;
            foreach (object component in record.Components.OfType<T>().ToList())
                RemoveComponent(record, component);
        }

        /// <summary>Removes the one component given, where the entity has several of its type.</summary>
        public static void RemoveEntityComponent<T>(uint aId, T aComponent) where T : class
        {
            Record record;
            if (s_Entities.TryGetValue(aId, out record) && record.Components.Contains(aComponent))
                RemoveComponent(record, aComponent);
        }

        public static void RemoveEntityComponent(uint aId, string asName)
        {
            Record record;
            if (!s_Entities.TryGetValue(aId, out record))
                return;
            foreach (object component in record.Components.Where(c => c.GetType().FullName == asName || c.GetType().Name == asName).ToList())
                RemoveComponent(record, component);
        }

        static void RemoveComponent(Record aRecord, object aComponent)
        {
            aRecord.Components.Remove(aComponent);
            CallDie(aComponent);
        }

        /// <summary>The engine's removal path: a component's public Die, where it has one.</summary>
        static void CallDie(object aComponent)
        {
            MethodInfo die = aComponent.GetType().GetMethod("Die", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (die != null)
                die.Invoke(aComponent, null);
        }

        public static void DestroyEntity(uint aId)
        {
            Record record;
            if (!s_Entities.TryGetValue(aId, out record) || record.Dying)
                return;
            // Each Die runs while the entity still has its components, then the entity goes.
            record.Dying = true;
            foreach (object component in record.Components.ToList())
                CallDie(component);
            s_Entities.Remove(aId);
        }

        /// <summary>Every component of the type on any entity; null when there is none, as the engine gives it.</summary>
        public static T[] GetAllComponents<T>() where T : class
        {
            T[] all = s_Entities.Values.ToList().SelectMany(r => r.Components.OfType<T>()).ToArray();
            return all.Length > 0 ? all : null;
        }

        public static bool AnyComponentsExist<T>() where T : class
        {
            return s_Entities.Values.Any(r => r.Components.OfType<T>().Any());
        }

        /// <summary>The resource files an entity type would load: its meshes, particles and sounds.</summary>
        public static string[] LoadComponentsFromType(string asType)
        {
            List<string> files = new List<string>();
            JsonData config = Config.GetObjectFromPath("entities/" + asType);
            if (config == null)
                return files.ToArray();
            foreach (string key in ((System.Collections.IDictionary)config).Keys)
            {
                string file = null;
                if (config[key].IsObject && (config[key].SafeGet("mesh", ref file) || config[key].SafeGet("particle", ref file)))
                    files.Add(file);
            }
            return files.ToArray();
        }

        /// <summary>Each frame: every script component's Update, unless updates are paused.</summary>
        public static void Update(float t, float dt)
        {
            foreach (Record record in s_Entities.Values.ToList())
            {
                foreach (object component in record.Components.ToList())
                {
                    if (!s_Entities.ContainsKey(record.Id))
                        break;
                    NativeComponent native = component as NativeComponent;
                    if (native != null)
                        native.Update(dt);
                    AresScriptComponent script = component as AresScriptComponent;
                    if (script != null && !UpdatesPaused && record.Components.Contains(script))
                        script.Update(t, dt);
                }
            }
            SimpleCollidable.CheckAll();
        }

        /// <summary>Messages marked for entity broadcast go to every script component.</summary>
        public static void BroadcastMessage(Message aMsg)
        {
            if (!aMsg.IsForEntityBroadcast)
                return;
            foreach (AresScriptComponent script in GetAllComponents<AresScriptComponent>() ?? new AresScriptComponent[0])
                script.HandleMessage(aMsg);
        }

        /// <summary>The entity's type and each component's own data, as JSON.</summary>
        public static string SerializeEntity(uint aId)
        {
            Record record;
            if (!s_Entities.TryGetValue(aId, out record))
                return "{}";
            JsonData data = new JsonData(JsonType.Object);
            data["type"] = record.Type;
            JsonData components = new JsonData(JsonType.Object);
            foreach (object component in record.Components)
            {
                AresScriptComponent script = component as AresScriptComponent;
                if (script != null)
                    components[component.GetType().FullName] = script.Serialize();
                NativeComponent native = component as NativeComponent;
                if (native != null)
                    components[component.GetType().Name] = native.Serialize();
            }
            data["components"] = components;
            return data.ToJson();
        }

        /// <summary>Builds the entity of the saved type, then hands each component its saved data.</summary>
        public static uint DeserializeEntity(string asData)
        {
            JsonData data = JsonMapper.ToObject(asData);
            string type = (string)data["type"];
            uint id = CreateEntity(Config.GetObjectFromPath("entities/" + type) ?? Config.GetObjectFromPath(type), type);
            DeserializeEntity(id, asData);
            return id;
        }

        public static void DeserializeEntity(uint aId, string asData)
        {
            JsonData data = JsonMapper.ToObject(asData);
            JsonData components = null;
            if (!data.SafeGet("components", ref components))
                return;
            foreach (object component in Components(aId).ToList())
            {
                JsonData saved = null;
                AresScriptComponent script = component as AresScriptComponent;
                if (script != null && components.SafeGet(component.GetType().FullName, ref saved))
                    script.Deserialize(saved);
                NativeComponent native = component as NativeComponent;
                if (native != null && components.SafeGet(component.GetType().Name, ref saved))
                    native.Deserialize(saved);
            }
        }
    }
}
