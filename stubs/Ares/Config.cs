// Stand-in for the Ares engine's config: one JSON tree loaded from the data folder, where the
// file data/a/b.json becomes the node "a/b" and the file's top-level keys sit under it; the keys
// of data/config.json sit at the root.
using System;
using System.IO;
using LitJson;
using Microsoft.Xna.Framework;

namespace AresInterop
{
    public class Config
    {
        public static JsonData Instance { get; private set; }
        public static string DataFolder { get; private set; }

        /// <summary>Loads every .json file under asFolder into one tree.</summary>
        public static void Load(string asFolder)
        {
            JsonData root = new JsonData(JsonType.Object);
            foreach (string file in Directory.GetFiles(asFolder, "*.json", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(asFolder, file).Replace('\\', '/');
                string[] parts = relative.Substring(0, relative.Length - ".json".Length).Split('/');
                JsonData content = JsonMapper.ToObject(File.ReadAllText(file));
                if (relative == "config.json")
                {
                    root = JsonData.Merge(root, content, true);
                    continue;
                }
                JsonData node = root;
                for (int i = 0; i < parts.Length - 1; ++i)
                {
                    if (!node.Contains(parts[i]))
                        node[parts[i]] = new JsonData(JsonType.Object);
                    node = node[parts[i]];
                }
                string last = parts[parts.Length - 1];
                node[last] = node.Contains(last) ? JsonData.Merge(node[last], content, true) : content;
            }
            Instance = root;
            DataFolder = asFolder;
        }

        /// <summary>Follows "a/b/c" from aRoot (the whole config by default); null when a step is missing.</summary>
        public static JsonData GetObjectFromPath(string asPath, JsonData aRoot = null)
        {
            JsonData node = aRoot ?? Instance;
            foreach (string part in asPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (node == null || !node.IsObject || !node.Contains(part))
                    return null;
                node = node[part];
            }
            return node;
        }

        public static float ReadFloat(JsonData aData, string asKey, float afDefault)
        {
            return Json.ReadFloat(aData, asKey, afDefault);
        }

        public static int ReadInt(JsonData aData, string asKey, int aiDefault)
        {
            return Json.ReadInt(aData, asKey, aiDefault);
        }

        /// <summary>Reads "defaults/TypeName/key", 0 when absent.</summary>
        public static float ReadDefaultFloat<T>(string asKey)
        {
            return Json.ReadFloat(GetObjectFromPath("defaults/" + typeof(T).Name), asKey, 0.0f);
        }

        /// <summary>[x, y, z] as a vector.</summary>
        public static Vector3 ReadVector(JsonData aData)
        {
            return new Vector3((float)aData[0], (float)aData[1], (float)aData[2]);
        }

        public static Vector2 ReadVector2(JsonData aData)
        {
            return new Vector2((float)aData[0], (float)aData[1]);
        }

        /// <summary>[x, y] as a grid point.</summary>
        public static Point ReadPoint(JsonData aData)
        {
            return new Point((int)aData[0], (int)aData[1]);
        }
    }
}
