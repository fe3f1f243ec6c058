// Stand-in for the Ares engine's JSON read helpers: each reads a key if present, else keeps the default.
using LitJson;
using Microsoft.Xna.Framework;

namespace AresInterop
{
    public static class Json
    {
        public static float ReadFloat(JsonData aData, string asKey, float afDefault)
        {
            float value = afDefault;
            if (aData != null)
                aData.SafeGet(asKey, ref value);
            return value;
        }

        public static int ReadInt(JsonData aData, string asKey, int aiDefault)
        {
            int value = aiDefault;
            if (aData != null)
                aData.SafeGet(asKey, ref value);
            return value;
        }

        public static string ReadString(JsonData aData, string asKey, string asDefault)
        {
            string value = asDefault;
            if (aData != null)
                aData.SafeGet(asKey, ref value);
            return value;
        }

        public static bool ReadVector2(JsonData aData, string asKey, ref Vector2 aValue)
        {
            JsonData node = Read(aData, asKey, 2);
            if (node == null)
                return false;
            aValue = new Vector2((float)node[0], (float)node[1]);
            return true;
        }

        public static bool ReadVector3(JsonData aData, string asKey, ref Vector3 aValue)
        {
            JsonData node = Read(aData, asKey, 3);
            if (node == null)
                return false;
            aValue = new Vector3((float)node[0], (float)node[1], (float)node[2]);
            return true;
        }

        public static bool ReadVector4(JsonData aData, string asKey, ref Vector4 aValue)
        {
            JsonData node = Read(aData, asKey, 4);
            if (node == null)
                return false;
            aValue = new Vector4((float)node[0], (float)node[1], (float)node[2], (float)node[3]);
            return true;
        }

        static JsonData Read(JsonData aData, string asKey, int aiCount)
        {
            JsonData node = null;
            if (aData == null || !aData.SafeGet(asKey, ref node) || node == null)
                return null;
            Logger.Assert(node.IsArray && node.Count >= aiCount, asKey + " must be an array of " + aiCount + " numbers");
            return node;
        }
    }
}
