/*
 * Static helpers for the game scripts: vector rotation and quaternion text, visibility toggling
 * across an entity's renderable components, and attaching meshes or child entities to a node from
 * config arrays. They also list the assets those attachments need, draw shared random numbers and
 * send a browser-open request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

using AresInterop;

using BelneFen.Panels;

namespace BelneFen
{
    public class Utils
    {
        public static Vector3 RotateByQuat(Vector3 aStartVector, Quaternion aRotation)
        {
            return Vector3.Transform(aStartVector, Matrix.CreateFromQuaternion(aRotation));
        }

        public static string QuatToString(Quaternion aQuat)
        {
            // Prints W first, then X, Y and Z.
            return string.Format("({0},{1},{2},{3})", aQuat.W, aQuat.X, aQuat.Y, aQuat.Z);
        }

        public static void ToggleEntityVisibility(Entity aEntity, bool abIsVisible)
        {
            var OgreComponents = aEntity.AsAll<NativeComponents.OgreEntityComponent>();
            if (OgreComponents != null)
            {
                foreach (var Comp in OgreComponents)
                {
                    Comp.SetVisible(abIsVisible);
                }
            }
        }

        /// <summary>
        /// config is [entity type, node name, optional third element]. A type containing .mesh
        /// becomes a child mesh of attachComponent: an array third element is read as a vector, a
        /// number n becomes (n,n,n), and any other third element creates nothing. Any other type
        /// becomes a new entity attached to attachEntity at the node and appended to entityList;
        /// mesh children are not listed.
        /// </summary>
        public static void AttachmentsHelper(LitJson.JsonData config,
            ref List<Entity> entityList,
            NativeComponents.OgreEntityComponent attachComponent,
            Entity attachEntity)
        {
            Logger.Assert(config.Count > 1 && config[0].IsString && config[1].IsString, "Improper format for attachment! " + LitJson.JsonData.WriteJson(config, false));

            var entityTypeName = (string)config[0];
            var nodeName = (string)config[1];

            // Check if we're creating a mesh
            if (entityTypeName.Contains(".mesh"))
            {
                if (config.Count <= 2)
                {
                    attachComponent.CreateChildMesh(entityTypeName, nodeName);
                }
                else if (config[2].IsArray)
                {
                    attachComponent.CreateChildMesh2(entityTypeName, nodeName, 
                        Config.ReadVector(config[2]));
                }
                else if (config[2].IsNumeric)
                {
                    attachComponent.CreateChildMesh2(entityTypeName, nodeName, 
                        ((float)config[2]) * Vector3.One);
                }
            }
            // Otherwise, we're attaching an existing asset
            else
            {
                Entity childEnt = Game.Instance.CreateEntityFromType(entityTypeName);
                var OgreChild = childEnt.As<NativeComponents.OgreEntityComponent>();
                Logger.Assert(OgreChild != null, "Couldn't find an OgreEntityComponent for " + entityTypeName);
                OgreChild.SetAttachPoint(attachEntity, nodeName);

                // Add this child to the entity list
                entityList.Add(childEnt);
            }
        }

        /// <summary>
        /// Each entry needs at least [entity type, attach point]. Mesh names are added as they are,
        /// while other types expand to their component assets.
        /// </summary>
        public static void LoadAttachedObjects(LitJson.JsonData aAttachedObjectsData, ref List<string> loadAssets)
        {
            Logger.Assert(aAttachedObjectsData != null && aAttachedObjectsData.IsArray, "Expected a list of attached entities! " + aAttachedObjectsData.ToJson());

            for (int i = 0; i < aAttachedObjectsData.Count; ++i)
            {
                Logger.Assert(aAttachedObjectsData[i].Count >= 2 && aAttachedObjectsData[i][0].IsString, "Incorrect format for attached entity! Expected [<entity_type>, <attach_point_name>] but got " + aAttachedObjectsData[i].ToJson());

                string sEntityType = (string)aAttachedObjectsData[i][0];
                if (sEntityType.EndsWith(".mesh"))
                {
                    loadAssets.Add(sEntityType);
                }
                else
                {
                    loadAssets.AddRange(EntityManager.LoadComponentsFromType(sEntityType));
                }
            }
        }

        /// <summary>
        /// Explicitly use a Random object, so that we can ensure determinism.
        /// </summary>

        private static Random _UtilsRandom = new Random();

        /// <summary>
        /// NextDouble lies in [0,1), so the result runs from fMin up to but not including fMax; for
        /// example, 0.5 between 2 and 4 gives 3.
        /// </summary>
        public static float RandomFloat(float fMin, float fMax, Random aRandomObj)
        {

            return MathHelper.Lerp(fMin, fMax, (float)aRandomObj.NextDouble());
        }

        /// <summary>
        /// Draws from the shared class-wide generator.
        /// </summary>
        public static float RandomFloat(float fMin, float fMax)
        {
            return RandomFloat(fMin, fMax, _UtilsRandom);
        }

        /// <summary>
        /// nMax is exclusive, as in Random.Next, so RandomInt(0, 3) returns 0, 1 or 2.
        /// </summary>
        public static int RandomInt(int nMin, int nMax, Random aRandomObj)
        {
            return aRandomObj.Next(nMin, nMax);
        }

        public static int RandomInt(int nMin, int nMax)
        {
            return RandomInt(nMin, nMax, _UtilsRandom);
        }


        /// <summary>
        /// Wraps the address in an open_new_page message for WebManager.
        /// </summary>
        public static void OpenWebPage(string address)
        {
            LitJson.JsonData jsonData = new LitJson.JsonData();
            jsonData["address"] = address;
            WebManager.SendBrowserRequest(new Message("open_new_page", jsonData));
        }

    }
}
