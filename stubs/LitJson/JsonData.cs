// Stand-in for the Ares engine's LitJson: one JSON value (object, array, string, int, long,
// double, boolean, or none yet). Object keys keep their insertion order. Writing JSON text is
// System.Text.Json's; this only walks the tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace LitJson
{
    public class JsonData : IDictionary, IList, IEquatable<JsonData>
    {
        #region Members
        private JsonType _Type;
        private OrderedDictionary<string, JsonData> _Object;
        private List<JsonData> _Array;
        private string _String;
        private long _Integer;
        private double _Double;
        private bool _Boolean;
        #endregion

        #region Construction
        public JsonData()
        {
        }

        public JsonData(JsonType aType)
        {
            SetJsonType(aType);
        }

        public JsonData(string aValue)
        {
            _Type = JsonType.String;
            _String = aValue;
        }

        public static implicit operator JsonData(string aValue)
        {
            // A null string gives a null reference in this stub, unlike LitJSON, which returns a
            // new JsonData of type String that holds null.
            return aValue == null ? null : new JsonData(aValue);
        }

        public static implicit operator JsonData(int aValue)
        {
            JsonData data = new JsonData(JsonType.Int);
            data._Integer = aValue;
            return data;
        }

        public static implicit operator JsonData(long aValue)
        {
            JsonData data = new JsonData(JsonType.Long);
            data._Integer = aValue;
            return data;
        }

        public static implicit operator JsonData(float aValue)
        {
            // Through the float's shortest text, so 0.1f is stored as 0.1 and not 0.100000001490116.
            return double.Parse(aValue.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        public static implicit operator JsonData(double aValue)
        {
            JsonData data = new JsonData(JsonType.Double);
            data._Double = aValue;
            return data;
        }

        public static implicit operator JsonData(bool aValue)
        {
            JsonData data = new JsonData(JsonType.Boolean);
            data._Boolean = aValue;
            return data;
        }

        /// <summary>
        /// Changes the kind of value held; the old content is dropped.
        /// </summary>
        public void SetJsonType(JsonType aType)
        {
            if (_Type == aType)
            {
                return;
            }
            _Type = aType;
            _Object = aType == JsonType.Object ? new OrderedDictionary<string, JsonData>() : null;
            _Array = aType == JsonType.Array ? new List<JsonData>() : null;
            _String = aType == JsonType.String ? string.Empty : null;
            _Integer = 0;
            _Double = 0;
            _Boolean = false;
        }

        public JsonData Clone(bool abDeep)
        {
            JsonData copy = new JsonData(_Type);
            copy._String = _String;
            copy._Integer = _Integer;
            copy._Double = _Double;
            copy._Boolean = _Boolean;
            if (_Type == JsonType.Object)
            {
                foreach (KeyValuePair<string, JsonData> pair in _Object)
                {
                    copy._Object.Add(pair.Key, CloneItem(pair.Value, abDeep));
                }
            }
            else if (_Type == JsonType.Array)
            {
                foreach (JsonData item in _Array)
                {
                    copy._Array.Add(CloneItem(item, abDeep));
                }
            }
            return copy;
        }

        /// <summary>
        /// Returns a new tree: a deep copy of aBase with aOverride's keys set over it. With
        /// abRecursive, a key holding an object on both sides is merged key by key; otherwise
        /// aOverride's value replaces the base's. Neither argument is changed.
        /// </summary>
        public static JsonData Merge(JsonData aBase, JsonData aOverride, bool abRecursive)
        {
            if (aOverride == null)
            {
                return CloneItem(aBase, true);
            }
            if (aBase == null || !aBase.IsObject || !aOverride.IsObject)
            {
                return aOverride.Clone(true);
            }

            JsonData result = aBase.Clone(true);
            foreach (KeyValuePair<string, JsonData> pair in aOverride._Object)
            {
                JsonData current;
                if (abRecursive && result._Object.TryGetValue(pair.Key, out current) && current != null && current.IsObject
                    && pair.Value != null && pair.Value.IsObject)
                {
                    result._Object[pair.Key] = Merge(current, pair.Value, true);
                }
                else
                {
                    result._Object[pair.Key] = CloneItem(pair.Value, true);
                }
            }
            return result;
        }

        private static JsonData CloneItem(JsonData aItem, bool abDeep)
        {
            if (aItem == null || !abDeep)
            {
                return aItem;
            }
            return aItem.Clone(true);
        }
        #endregion

        #region Properties
        public bool IsObject { get { return _Type == JsonType.Object; } }
        public bool IsArray { get { return _Type == JsonType.Array; } }
        public bool IsString { get { return _Type == JsonType.String; } }
        public bool IsInt { get { return _Type == JsonType.Int; } }
        public bool IsBoolean { get { return _Type == JsonType.Boolean; } }

        private bool IsInteger { get { return _Type == JsonType.Int || _Type == JsonType.Long; } }
        public bool IsNumeric { get { return IsInteger || _Type == JsonType.Double; } }

        /// <summary>
        /// Entries of an object or an array; 0 for a value not set yet.
        /// </summary>
        public int Count
        {
            get
            {
                switch (_Type)
                {
                    case JsonType.Object:
                        return _Object.Count;
                    case JsonType.Array:
                        return _Array.Count;
                    // A value not set yet gives 0 in this stub, unlike LitJSON, whose Count throws
                    // InvalidOperationException for any value that is neither an object nor an
                    // array.
                    case JsonType.None:
                        return 0;
                    default:
                        throw new InvalidOperationException("JsonData of type " + _Type + " has no Count.");
                }
            }
        }

        public ICollection<string> Keys
        {
            get { return EnsureObject().Keys; }
        }

        /// <summary>
        /// Reading a missing key throws KeyNotFoundException; setting one adds it at the end. A
        /// value not set yet becomes an object.
        /// </summary>
        public JsonData this[string aKey]
        {
            get { return EnsureObject()[aKey]; }
            set { EnsureObject()[aKey] = value; }
        }

        /// <summary>
        /// The item of an array, or the value at that position of an object.
        /// </summary>
        public JsonData this[int aIndex]
        {
            get
            {
                if (_Type == JsonType.Object)
                {
                    return _Object.GetAt(aIndex).Value;
                }
                return EnsureArray()[aIndex];
            }
            set
            {
                if (_Type == JsonType.Object)
                {
                    _Object.SetAt(aIndex, value);
                    return;
                }
                EnsureArray()[aIndex] = value;
            }
        }
        #endregion

        #region Access
        public bool Contains(string aKey)
        {
            return _Type == JsonType.Object && _Object.ContainsKey(aKey);
        }

        /// <summary>
        /// Adds to an array; a value not set yet becomes an array.
        /// </summary>
        public void Add(JsonData aValue)
        {
            EnsureArray().Add(aValue);
        }

        public void Clear()
        {
            if (_Type == JsonType.Object)
            {
                _Object.Clear();
            }
            else if (_Type == JsonType.Array)
            {
                _Array.Clear();
            }
        }

        // Each SafeGet sets aValue and returns true when this is an object whose aKey holds a
        // value of that kind; otherwise aValue is left as it was and it returns false.
        public bool SafeGet(string aKey, ref JsonData aValue)
        {
            JsonData value = Find(aKey);
            if (value == null)
            {
                return false;
            }
            aValue = value;
            return true;
        }

        public bool SafeGet(string aKey, ref string aValue)
        {
            JsonData value = Find(aKey);
            if (value == null || !value.IsString)
            {
                return false;
            }
            aValue = value._String;
            return true;
        }

        public bool SafeGet(string aKey, ref int aValue)
        {
            JsonData value = Find(aKey);
            if (value == null || !value.IsInt)
            {
                return false;
            }
            aValue = (int)value._Integer;
            return true;
        }

        public bool SafeGet(string aKey, ref float aValue)
        {
            JsonData value = Find(aKey);
            if (value == null || !value.IsNumeric)
            {
                return false;
            }
            aValue = (float)value;
            return true;
        }

        public bool SafeGet(string aKey, ref bool aValue)
        {
            JsonData value = Find(aKey);
            if (value == null || !value.IsBoolean)
            {
                return false;
            }
            aValue = value._Boolean;
            return true;
        }

        /// <summary>
        /// The out form, for string and float. Callers set a default first and expect it to stay
        /// when the key is missing, as with the ref forms, so the variable is not written then.
        /// </summary>
        public bool SafeGet<T>(string aKey, out T aValue)
        {
            Unsafe.SkipInit(out aValue);
            if (typeof(T) == typeof(string))
            {
                string value = null;
                if (SafeGet(aKey, ref value))
                {
                    aValue = (T)(object)value;
                    return true;
                }
                return false;
            }
            if (typeof(T) == typeof(float))
            {
                float value = 0;
                if (SafeGet(aKey, ref value))
                {
                    aValue = (T)(object)value;
                    return true;
                }
                return false;
            }
            throw new NotSupportedException("SafeGet with out " + typeof(T).Name);
        }

        private JsonData Find(string aKey)
        {
            JsonData value;
            if (_Type == JsonType.Object && _Object.TryGetValue(aKey, out value))
            {
                return value;
            }
            return null;
        }

        private OrderedDictionary<string, JsonData> EnsureObject()
        {
            if (_Type == JsonType.None)
            {
                SetJsonType(JsonType.Object);
            }
            if (_Type != JsonType.Object)
            {
                throw new InvalidOperationException("JsonData of type " + _Type + " is not an object.");
            }
            return _Object;
        }

        private List<JsonData> EnsureArray()
        {
            if (_Type == JsonType.None)
            {
                SetJsonType(JsonType.Array);
            }
            if (_Type != JsonType.Array)
            {
                throw new InvalidOperationException("JsonData of type " + _Type + " is not an array.");
            }
            return _Array;
        }

        private static JsonData ToJsonData(object aValue)
        {
            if (aValue == null || aValue is JsonData)
            {
                return (JsonData)aValue;
            }
            if (aValue is string)
            {
                return (string)aValue;
            }
            if (aValue is int)
            {
                return (int)aValue;
            }
            if (aValue is long)
            {
                return (long)aValue;
            }
            if (aValue is float)
            {
                return (float)aValue;
            }
            if (aValue is double)
            {
                return (double)aValue;
            }
            if (aValue is bool)
            {
                return (bool)aValue;
            }
            throw new ArgumentException("JsonData can't hold a " + aValue.GetType().Name);
        }
        #endregion

        #region Conversions
        public static explicit operator string(JsonData aData)
        {
            if (aData == null)
            {
                return null;
            }
            if (!aData.IsString)
            {
                throw CastError(aData, "a string");
            }
            return aData._String;
        }

        public static explicit operator int(JsonData aData)
        {
            if (aData == null || !aData.IsInt)
            {
                throw CastError(aData, "an int");
            }
            return (int)aData._Integer;
        }

        public static explicit operator long(JsonData aData)
        {
            if (aData == null || !aData.IsInteger)
            {
                throw CastError(aData, "a long");
            }
            return aData._Integer;
        }

        public static explicit operator double(JsonData aData)
        {
            if (aData == null || !aData.IsNumeric)
            {
                throw CastError(aData, "a number");
            }
            // Int and Long values also convert to double in this stub, so (double) of an Int
            // holding 3 gives 3.0. LitJSON throws InvalidCastException unless the value is a
            // Double. The float cast below goes through this operator, so it accepts integers too.
            return aData._Type == JsonType.Double ? aData._Double : aData._Integer;
        }

        public static explicit operator float(JsonData aData)
        {
            return (float)(double)aData;
        }

        public static explicit operator bool(JsonData aData)
        {
            if (aData == null || !aData.IsBoolean)
            {
                throw CastError(aData, "a boolean");
            }
            return aData._Boolean;
        }

        private static InvalidCastException CastError(JsonData aData, string asWanted)
        {
            string held = aData == null ? "null" : aData._Type + " " + aData.ToJson();
            return new InvalidCastException("JsonData holds " + held + ", not " + asWanted + ".");
        }
        #endregion

        #region Equality
        /// <summary>
        /// Strings, numbers and booleans compare by value (an Int equals a Long of the same
        /// value); an object or an array only equals itself.
        /// </summary>
        public bool Equals(JsonData aOther)
        {
            if (aOther == null)
            {
                return false;
            }
            if (IsInteger && aOther.IsInteger)
            {
                return _Integer == aOther._Integer;
            }
            if (_Type != aOther._Type)
            {
                return false;
            }
            switch (_Type)
            {
                case JsonType.String:
                    return _String == aOther._String;
                case JsonType.Double:
                    return _Double.Equals(aOther._Double);
                case JsonType.Boolean:
                    return _Boolean == aOther._Boolean;
                case JsonType.None:
                    return true;
                default:
                    return ReferenceEquals(this, aOther);
            }
        }

        public override bool Equals(object aOther)
        {
            return Equals(aOther as JsonData);
        }

        public override int GetHashCode()
        {
            switch (_Type)
            {
                case JsonType.String:
                    return _String == null ? 0 : _String.GetHashCode();
                case JsonType.Int:
                case JsonType.Long:
                    return _Integer.GetHashCode();
                case JsonType.Double:
                    return _Double.GetHashCode();
                case JsonType.Boolean:
                    return _Boolean.GetHashCode();
                case JsonType.None:
                    return 0;
                default:
                    return RuntimeHelpers.GetHashCode(this);
            }
        }
        #endregion

        #region Output
        public string ToJson()
        {
            return WriteJson(this, false);
        }

        public string ToJson(bool abPrettyPrint)
        {
            return WriteJson(this, abPrettyPrint);
        }

        /// <summary>
        /// A string gives its value; anything else its JSON text.
        /// </summary>
        public override string ToString()
        {
            // This stub gives JSON text for every kind but a string, for example "true", 2.0 or
            // {"a":1}. LitJSON gives "JsonData object" and "JsonData array" for collections and
            // .NET's own ToString for numbers and booleans, for example "True".
            return IsString ? _String : ToJson();
        }

        /// <summary>
        /// JSON text of aData (null and a value not set yet are written as null).
        /// </summary>
        public static string WriteJson(JsonData aData, bool abPrettyPrint)
        {
            JsonWriterOptions options = new JsonWriterOptions();
            options.Indented = abPrettyPrint;
            options.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
            using (MemoryStream stream = new MemoryStream())
            {
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, options))
                {
                    Write(writer, aData);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static void Write(Utf8JsonWriter aWriter, JsonData aData)
        {
            if (aData == null)
            {
                aWriter.WriteNullValue();
                return;
            }
            switch (aData._Type)
            {
                case JsonType.Object:
                    aWriter.WriteStartObject();
                    foreach (KeyValuePair<string, JsonData> pair in aData._Object)
                    {
                        aWriter.WritePropertyName(pair.Key);
                        Write(aWriter, pair.Value);
                    }
                    aWriter.WriteEndObject();
                    break;
                case JsonType.Array:
                    aWriter.WriteStartArray();
                    foreach (JsonData item in aData._Array)
                    {
                        Write(aWriter, item);
                    }
                    aWriter.WriteEndArray();
                    break;
                case JsonType.String:
                    aWriter.WriteStringValue(aData._String);
                    break;
                case JsonType.Int:
                case JsonType.Long:
                    aWriter.WriteNumberValue(aData._Integer);
                    break;
                case JsonType.Double:
                    // Round-trip text, with ".0" added to a whole number so it reads back as a double.
                    string text = aData._Double.ToString("R", CultureInfo.InvariantCulture);
                    if (text.IndexOfAny(new char[] { '.', 'E', 'e' }) < 0)
                    {
                        text += ".0";
                    }
                    aWriter.WriteRawValue(text);
                    break;
                case JsonType.Boolean:
                    aWriter.WriteBooleanValue(aData._Boolean);
                    break;
                default:
                    aWriter.WriteNullValue();
                    break;
            }
        }
        #endregion

        #region Collection interfaces
        // foreach over an object gives KeyValuePair<string, JsonData> in key order, over an array
        // its items, and over a value not set yet nothing.
        IEnumerator IEnumerable.GetEnumerator()
        {
            switch (_Type)
            {
                case JsonType.Object:
                    return ((IEnumerable)_Object).GetEnumerator();
                case JsonType.Array:
                    return _Array.GetEnumerator();
                // Enumerating a value not set yet gives nothing in this stub, unlike LitJSON,
                // which throws InvalidOperationException until the value is an object or an array.
                case JsonType.None:
                    return System.Array.Empty<JsonData>().GetEnumerator();
                default:
                    throw new InvalidOperationException("JsonData of type " + _Type + " can't be enumerated.");
            }
        }

        bool ICollection.IsSynchronized { get { return false; } }
        object ICollection.SyncRoot { get { return this; } }

        void ICollection.CopyTo(Array aArray, int aIndex)
        {
            if (_Type == JsonType.Object)
            {
                ((ICollection)_Object).CopyTo(aArray, aIndex);
            }
            else
            {
                ((ICollection)EnsureArray()).CopyTo(aArray, aIndex);
            }
        }

        // IDictionary: the code reads Keys, Values and Contains(key) through it.
        object IDictionary.this[object aKey]
        {
            get { return this[(string)aKey]; }
            set { this[(string)aKey] = ToJsonData(value); }
        }

        ICollection IDictionary.Keys { get { return ((IDictionary)EnsureObject()).Keys; } }
        ICollection IDictionary.Values { get { return ((IDictionary)EnsureObject()).Values; } }
        bool IDictionary.IsFixedSize { get { return false; } }
        bool IDictionary.IsReadOnly { get { return false; } }

        void IDictionary.Add(object aKey, object aValue)
        {
            EnsureObject().Add((string)aKey, ToJsonData(aValue));
        }

        bool IDictionary.Contains(object aKey)
        {
            return aKey is string && Contains((string)aKey);
        }

        IDictionaryEnumerator IDictionary.GetEnumerator()
        {
            return ((IDictionary)EnsureObject()).GetEnumerator();
        }

        void IDictionary.Remove(object aKey)
        {
            EnsureObject().Remove((string)aKey);
        }

        // IList: the code uses Contains, IndexOf, Insert, Remove and RemoveAt through it, with
        // JsonData (or plain) values compared by value.
        object IList.this[int aIndex]
        {
            get { return this[aIndex]; }
            set { this[aIndex] = ToJsonData(value); }
        }

        bool IList.IsFixedSize { get { return false; } }
        bool IList.IsReadOnly { get { return false; } }

        int IList.Add(object aValue)
        {
            Add(ToJsonData(aValue));
            return _Array.Count - 1;
        }

        bool IList.Contains(object aValue)
        {
            return EnsureArray().Contains(ToJsonData(aValue));
        }

        int IList.IndexOf(object aValue)
        {
            return EnsureArray().IndexOf(ToJsonData(aValue));
        }

        void IList.Insert(int aIndex, object aValue)
        {
            EnsureArray().Insert(aIndex, ToJsonData(aValue));
        }

        void IList.Remove(object aValue)
        {
            EnsureArray().Remove(ToJsonData(aValue));
        }

        void IList.RemoveAt(int aIndex)
        {
            EnsureArray().RemoveAt(aIndex);
        }
        #endregion
    }
}
