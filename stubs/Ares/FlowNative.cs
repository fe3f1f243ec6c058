// Stand-in for the Ares engine's native screen manager: the bodies behind the internal calls of
// FlowManager, Panel and MenuPanel (bound by stubs/AresBinder). Screens and panels come from
// config ("screens" and "panels"; a panel's "share_focus": false keeps input from the panels
// under it); panels keep their widgets, node visibility and playing anims here, and nothing is
// drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using LitJson;
using Microsoft.Xna.Framework;

namespace AresInterop.Flow
{
    /// <summary>What the native engine holds for one panel.</summary>
    public class NativePanel
    {
        public string Name;
        public Panel Managed;
        public bool Entered, Hidden, Paused, Exiting, FocusSharing = true;
        public List<Widget> Widgets = new List<Widget>();
        public Dictionary<string, bool> NodeVisibility = new Dictionary<string, bool>();
        public Dictionary<string, Vector3> NodePositions = new Dictionary<string, Vector3>();
        /// <summary>Playing anims, keyed "entity|anim" ("|anim" for scene anims), with time left.</summary>
        public Dictionary<string, float> PlayingAnims = new Dictionary<string, float>();
        public HashSet<string> LoopingAnims = new HashSet<string>();
        public string Scene, Camera;
        /// <summary>Entities made through this panel; they go when it exits.</summary>
        public List<uint> Entities = new List<uint>();

        public IEnumerable<Widget> AllWidgets()
        {
            foreach (Widget widget in Widgets.ToList())
            {
                yield return widget;
                foreach (Widget child in widget.Descendants())
                    yield return child;
            }
        }

        public Widget FindWidget(string asName)
        {
            // "a:b:c" is a path of widgets, each under the one before, unless a widget has that
            // very name (a child's full name, or e.g. a credits link named after its address).
            Widget found = AllWidgets().FirstOrDefault(w => w.Name == asName);
            if (found != null)
                return found;
            string[] path = asName.Split(':');
            found = AllWidgets().FirstOrDefault(w => w._ShortName == path[0]);
            for (int i = 1; i < path.Length && found != null; ++i)
                found = found.FindWidget(path[i]);
            return found;
        }

        public float AnimLength(string asAnim)
        {
            float length = Json.ReadFloat(Config.Instance, "default_anim_length", 0.5f);
            JsonData lengths = null;
            if (Managed.PanelData.SafeGet("anim_lengths", ref lengths))
                lengths.SafeGet(asAnim, ref length);
            return length;
        }
    }

    /// <summary>The screen state of the engine: current screen and its panels, bottom first.</summary>
    public static class FlowManagerNative
    {
        /// <summary>World units to screen pixels of the top-down view.</summary>
        public const float PixelsPerUnit = 10.0f;
        /// <summary>Height of the top-down camera above the ground.</summary>
        public const float CameraHeight = 100.0f;

        static string s_CurScreen = "";
        static string s_PendingScreen;
        static readonly List<NativePanel> s_Panels = new List<NativePanel>();
        static readonly List<NativePanel> s_Exiting = new List<NativePanel>();
        static readonly ConditionalWeakTable<Panel, NativePanel> s_Natives = new ConditionalWeakTable<Panel, NativePanel>();

        public static IList<NativePanel> Panels { get { return s_Panels; } }

        public static NativePanel Native(Panel aPanel)
        {
            NativePanel native;
            if (!s_Natives.TryGetValue(aPanel, out native))
            {
                native = new NativePanel { Name = aPanel.GetType().Name, Managed = aPanel };
                s_Natives.Add(aPanel, native);
            }
            return native;
        }

        /// <summary>
        /// Asks for a screen; as in the engine, the change is made once the frame or input event
        /// being handled is over (FinishScreenChanges), so the code after the call still runs on
        /// the old screen.
        /// </summary>
        public static void GotoScreen(string asName)
        {
            s_PendingScreen = asName;
        }

        /// <summary>The screen asked for (and one its panels ask for on entering) comes up, then exits finish.</summary>
        public static void FinishScreenChanges()
        {
            while (s_PendingScreen != null)
            {
                string name = s_PendingScreen;
                s_PendingScreen = null;
                ChangeScreen(name);
            }
            FinishExits();
        }

        /// <summary>
        /// Panels of the old screen that the new one lacks get StartExit, then Exit once CanExit
        /// allows; panels of the new screen that are not up yet are created and entered.
        /// </summary>
        static void ChangeScreen(string asName)
        {
            JsonData screen = Config.GetObjectFromPath("screens/" + asName);
            if (screen == null)
            {
                Logger.Error("GotoScreen: no screen \"" + asName + "\" in config");
                return;
            }
            Logger.Log("GotoScreen " + asName);
            List<string> names = new List<string>();
            JsonData panels = screen["panels"];
            for (int i = 0; i < panels.Count; ++i)
                names.Add((string)panels[i]);

            foreach (NativePanel panel in s_Panels.Where(p => !names.Contains(p.Name)).ToList())
            {
                s_Panels.Remove(panel);
                panel.Exiting = true;
                s_Exiting.Add(panel);
                panel.Managed.StartExit();
            }
            FinishExits();
            s_CurScreen = asName;
            foreach (string name in names)
            {
                // A panel whose Enter asks for another screen (a loading screen) ends this one.
                if (s_PendingScreen != null)
                    break;
                if (!s_Panels.Any(p => p.Name == name))
                    EnterPanel(name);
            }
        }

        /// <summary>A panel that starts its own exit leaves the screen; it exits once CanExit allows.</summary>
        public static void StartExit(NativePanel aPanel)
        {
            if (!s_Panels.Remove(aPanel))
                return;
            aPanel.Exiting = true;
            s_Exiting.Add(aPanel);
        }

        /// <summary>Exits each exiting panel whose CanExit allows it.</summary>
        public static void FinishExits()
        {
            foreach (NativePanel panel in s_Exiting.ToList())
            {
                if (panel.Managed.CanExit())
                {
                    s_Exiting.Remove(panel);
                    panel.Exiting = false;
                    panel.Managed.Exit();
                }
            }
        }

        /// <summary>The panel is built while CurScreen still names the screen it is added to.</summary>
        public static void AddPanel(string asName)
        {
            if (s_Panels.Any(p => p.Name == asName))
                return;
            Panel panel = CreatePanel(asName);
            if (panel == null)
                return;
            s_CurScreen = s_CurScreen + "+" + asName;
            s_Panels.Add(Native(panel));
            panel.Enter();
        }

        static void EnterPanel(string asName)
        {
            Panel panel = CreatePanel(asName);
            if (panel == null)
                return;
            s_Panels.Add(Native(panel));
            panel.Enter();
        }

        /// <summary>
        /// Builds the managed panel named in config "panels": the native side (name, widgets)
        /// exists before the managed constructor runs, as in the engine.
        /// </summary>
        static Panel CreatePanel(string asName)
        {
            JsonData config = Config.GetObjectFromPath("panels/" + asName);
            if (config == null)
            {
                Logger.Error("No panel \"" + asName + "\" in config");
                return null;
            }
            string className = Json.ReadString(config, "class", "AresInterop.Flow.MenuPanel");
            Type type = TypeFinder.Find(className);
            Logger.Assert(type != null, "Unknown panel class " + className);
            Panel panel = (Panel)RuntimeHelpers.GetUninitializedObject(type);
            NativePanel native = Native(panel);
            native.Name = asName;
            // "share_focus": false keeps input from the panels under it (a popup over a menu).
            config.SafeGet("share_focus", ref native.FocusSharing);
            MenuPanel menu = panel as MenuPanel;
            JsonData widgets = null;
            if (config.SafeGet("widgets", ref widgets) && widgets.IsArray)
            {
                for (int i = 0; i < widgets.Count; ++i)
                    native.Widgets.Add(WidgetFactory.Create(widgets[i], menu));
            }
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
            try
            {
                ctor.Invoke(panel, new object[] { config.ToJson() });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            return panel;
        }

        public static Panel FindPanel(string asName)
        {
            NativePanel found = s_Panels.FirstOrDefault(p => p.Name == asName);
            return found != null ? found.Managed : null;
        }

        public static string CurrentScreen() { return s_CurScreen; }

        public static void ForceResourceUnload(string asName)
        {
            Logger.Trace("Unload resources of " + asName);
        }

        /// <summary>
        /// Menu panels lay out in screen pixels, other panels (the game) in world units of the
        /// top-down view. A screen point goes to the ground under it, or, with afProjectBack, to
        /// that distance below the camera.
        /// </summary>
        public static Vector3 ConvertCoords(Vector3 aPos, Panel aFromPanel, Panel aToPanel, float afProjectBack)
        {
            bool fromScreen = aFromPanel is MenuPanel;
            if (fromScreen == aToPanel is MenuPanel)
                return aPos;
            if (!fromScreen)
                return WorldToScreen(aPos);
            Vector3 world = ScreenToWorld(aPos.X, aPos.Y);
            if (afProjectBack != 0)
                world.Y = CameraHeight - afProjectBack;
            return world;
        }

        public static Vector3 ScreenToWorld(float x, float y) { return new Vector3(x / PixelsPerUnit, 0, y / PixelsPerUnit); }
        public static Vector3 WorldToScreen(Vector3 aPos) { return new Vector3(aPos.X * PixelsPerUnit, aPos.Z * PixelsPerUnit, 0.5f); }
    }

    public static class PanelNative
    {
        static NativePanel N(Panel p) { return FlowManagerNative.Native(p); }

        public static void BaseEnter(Panel p)
        {
            NativePanel n = N(p);
            n.Entered = true;
            n.Hidden = false;
            foreach (Widget widget in n.Widgets.ToList())
                widget.Enter();
        }

        public static void BaseStartExit(Panel p) { FlowManagerNative.StartExit(N(p)); }

        public static void BaseExit(Panel p)
        {
            NativePanel n = N(p);
            foreach (Widget widget in n.Widgets.ToList())
                widget.Exit();
            n.Entered = false;
            n.PlayingAnims.Clear();
            // The panel's scene goes with it, newest entity first, so the level entity that made
            // the others is removed last.
            foreach (uint id in n.Entities.OrderByDescending(i => i).ToList())
                EntityManager.DestroyEntity(id);
            n.Entities.Clear();
        }

        /// <summary>Widgets update, then anims advance; each that ends sends AnimationEnded to the panel.</summary>
        public static void BaseUpdate(Panel p, float t, float dt)
        {
            NativePanel n = N(p);
            foreach (Widget widget in n.Widgets.ToList())
                widget.Update(t, dt);
            foreach (string key in n.PlayingAnims.Keys.ToList())
            {
                if (!n.PlayingAnims.ContainsKey(key))
                    continue;
                float left = n.PlayingAnims[key] - dt;
                if (left > 0 || n.LoopingAnims.Contains(key))
                {
                    n.PlayingAnims[key] = left > 0 ? left : n.AnimLength(key.Substring(key.IndexOf('|') + 1));
                    continue;
                }
                n.PlayingAnims.Remove(key);
                string entity = key.Substring(0, key.IndexOf('|'));
                JsonData data = new JsonData(JsonType.Object);
                data["anim_name"] = key.Substring(key.IndexOf('|') + 1);
                if (entity.Length > 0)
                    data["entity_name"] = entity;
                MenuPanel menu = p as MenuPanel;
                if (menu != null)
                    menu.HandleMessage(new Message("AnimationEnded", data));
            }
        }

        public static bool BaseHandleButtonPress(Panel p, int controllerNumber, int playerNumber, int buttonNumber) { return false; }
        public static bool BaseHandleButtonRelease(Panel p, int controllerNumber, int playerNumber, int buttonNumber) { return false; }
        public static bool BaseHandleKeyPress(Panel p, int keyCode, bool ctrl, bool shift) { return false; }
        public static bool BaseHandleKeyRelease(Panel p, int keyCode, bool ctrl, bool shift) { return false; }

        /// <summary>
        /// The topmost visible widget under the point gets the click; a button press goes to the
        /// panel's HandleWidgetPress.
        /// </summary>
        public static bool BaseOnLeftMouseDown(Panel p, int x, int y) { return WidgetUnder(p, x, y) != null; }
        public static bool BaseOnLeftMouseUp(Panel p, int x, int y) { return WidgetUnder(p, x, y) != null; }

        public static bool BaseOnLeftMouseClick(Panel p, int x, int y)
        {
            Widget widget = WidgetUnder(p, x, y);
            if (widget == null)
                return false;
            widget.OnLeftMouseClick(x, y);
            PressWidget(p, widget);
            return true;
        }

        /// <summary>
        /// A button press: the panel's HandleWidgetPress gets the widget's path ("parent:child"),
        /// and "ButtonWidget.path.Pressed" goes out as a message.
        /// </summary>
        public static void PressWidget(Panel p, Widget aWidget)
        {
            MenuPanel menu = p as MenuPanel;
            if (menu == null || !(aWidget is ButtonWidget))
                return;
            menu.HandleWidgetPress(aWidget.FullName, 0, 0);
            Switchboard.QueueMessage(new Message("ButtonWidget." + aWidget.FullName + ".Pressed"));
        }

        public static Widget WidgetUnder(Panel p, int x, int y)
        {
            return N(p).AllWidgets().Reverse().FirstOrDefault(w => w.IsVisible && w.IsMouseOver(x, y));
        }

        public static bool BaseOnRightMouseClick(Panel p, int x, int y) { return false; }
        public static void BaseOnMouseWheel(Panel p, int amt) { }
        public static void BaseOnMouseMove(Panel p, int deltaX, int deltaY, int absX, int absY) { }

        public static bool BaseOnTouchBegan(Panel p, int touchIndex, int x, int y)
        {
            Widget widget = WidgetUnder(p, x, y);
            if (widget == null)
                return false;
            widget.OnTouchBegan(touchIndex, x, y);
            MenuPanel menu = p as MenuPanel;
            if (menu != null)
                menu.HandleWidgetTouch(touchIndex, widget.Name);
            return true;
        }

        public static bool BaseOnTouchEnded(Panel p, int touchIndex, int x, int y)
        {
            Widget widget = WidgetUnder(p, x, y);
            if (widget == null)
                return false;
            widget.OnTouchEnded(touchIndex, x, y);
            PressWidget(p, widget);
            return true;
        }

        public static bool BaseOnTouchMoved(Panel p, int touchIndex, int deltaX, int deltaY, int absX, int absY) { return false; }
        public static void BaseOnPanelFocusChange(Panel p, bool abGainedFocus) { }

        public static void Show(Panel p) { N(p).Hidden = false; }
        public static void Hide(Panel p) { N(p).Hidden = true; }
        public static string GetName(Panel p) { return N(p).Name; }
        public static void PausePanelUpdates(Panel p, bool abPaused) { N(p).Paused = abPaused; }
        public static bool IsPanelPaused(Panel p) { return N(p).Paused; }
        public static bool IsEntered(Panel p) { return N(p).Entered; }
        public static bool IsHidden(Panel p) { return N(p).Hidden; }

        /// <summary>In focus when no panel above it refuses to share focus.</summary>
        public static bool IsInFocus(Panel p)
        {
            IList<NativePanel> panels = FlowManagerNative.Panels;
            int index = panels.IndexOf(N(p));
            for (int i = index + 1; i < panels.Count; ++i)
            {
                if (!panels[i].FocusSharing && !panels[i].Hidden)
                    return false;
            }
            return index >= 0;
        }

        public static bool CanShareFocus(Panel p) { return N(p).FocusSharing; }
        public static void SetFocusSharing(Panel p, bool abCanShareFocus) { N(p).FocusSharing = abCanShareFocus; }

        public static void AddAsStaticGeometry(Panel p, uint aEnity, Vector3 pos, Quaternion rot, Vector3 scale) { }
        public static void AddSceneAsStaticGeometry(Panel p) { }
        public static void BuildStaticGeometry(Panel p) { }

        public static void GotoNextScreen(Panel p) { GotoLinked("next"); }
        public static void GotoPrevScreen(Panel p) { GotoLinked("prev"); }

        static void GotoLinked(string asKey)
        {
            JsonData screen = Config.GetObjectFromPath("screens/" + FlowManagerNative.CurrentScreen().Split('+')[0]);
            string target = Json.ReadString(screen, asKey, null);
            if (target != null)
                FlowManagerNative.GotoScreen(target);
            else
                Logger.Warn("Screen " + FlowManagerNative.CurrentScreen() + " has no " + asKey + " screen");
        }

        public static void SetScene(Panel p, string asScene) { N(p).Scene = asScene; }
        public static void SetCamera(Panel p, string asCameraName) { N(p).Camera = asCameraName; }
        public static Vector3 GetCameraPosition(Panel p) { return new Vector3(0, FlowManagerNative.CameraHeight, 0); }
        public static Vector3 GetCameraDirection(Panel p) { return -Vector3.UnitY; }

        public static void Load(Panel p, string asToLoad) { Logger.Trace(N(p).Name + " loads " + asToLoad); }
        public static void LoadEntityFromType(Panel p, string asType) { }
        public static void LoadEntityFromConfigPath(Panel p, string asPath) { }
        public static void LoadEntitiesFromList(Panel p, string asPath) { }

        public static uint CreateEntityIdFromType(Panel p, string asType)
        {
            return Own(p, EntityManager.CreateEntity(Config.GetObjectFromPath("entities/" + asType), asType));
        }

        public static uint CreateEntityIdFromConfigPath(Panel p, string asPath)
        {
            return Own(p, EntityManager.CreateEntity(Config.GetObjectFromPath(asPath), asPath));
        }

        public static uint CreateAndDeserializeEntity(Panel p, string asData)
        {
            return Own(p, EntityManager.DeserializeEntity(asData));
        }

        static uint Own(Panel p, uint aId)
        {
            if (aId != 0)
                N(p).Entities.Add(aId);
            return aId;
        }

        /// <summary>
        /// Each entry of the config list at asPath is an entity type under "entities/" (else a
        /// config path), or an entity's config written in place.
        /// </summary>
        public static void CreateEntitiesFromList(Panel p, string asPath)
        {
            JsonData list = Config.GetObjectFromPath(asPath);
            for (int i = 0; list != null && i < list.Count; ++i)
            {
                string type = list[i].IsObject ? asPath + "/" + i : (string)list[i];
                uint id;
                if (list[i].IsObject)
                    id = Own(p, EntityManager.CreateEntity(list[i], type));
                else if (Config.GetObjectFromPath("entities/" + type) != null)
                    id = CreateEntityIdFromType(p, type);
                else
                    id = CreateEntityIdFromConfigPath(p, type);
                Logger.Trace(N(p).Name + " created entity " + id + " " + type);
            }
        }

        public static void DestroyEntity(Panel p, uint e) { EntityManager.DestroyEntity(e); }

        public static Vector3 ConvertFromScreenPosition(Panel p, float x, float y, float z) { return FlowManagerNative.ScreenToWorld(x, y); }
        public static Vector3 ConvertToScreenPosition(Panel p, float x, float y, float z) { return FlowManagerNative.WorldToScreen(new Vector3(x, y, z)); }

        /// <summary>Straight down from the screen point onto the plane n.p + d = 0.</summary>
        public static Vector3 CastAtPlane(Panel p, float x, float y, float nx, float ny, float nz, float d)
        {
            Vector3 ground = FlowManagerNative.ScreenToWorld(x, y);
            if (ny != 0)
                ground.Y = -(d + nx * ground.X + nz * ground.Z) / ny;
            return ground;
        }

        /// <summary>The point under the screen point at camDist from the camera, in the panel's own space.</summary>
        public static Vector3 GetWorldPosition(Panel p, float screenX, float screenY, float camDist)
        {
            if (p is MenuPanel)
                return new Vector3(screenX, screenY, camDist);
            Vector3 world = FlowManagerNative.ScreenToWorld(screenX, screenY);
            world.Y = FlowManagerNative.CameraHeight - camDist;
            return world;
        }
        public static void RetainLoadedItems(Panel p, string aPanelName) { }
        public static Widget FindWidget(Panel p, string aWidgetName) { return N(p).FindWidget(aWidgetName); }
        public static string AddSceneNode(Panel p, string asAttachNodeName) { return asAttachNodeName; }

        /// <summary>A node placed by SetNodePosition, else the scene's node from config ("scenes/<scene>/nodes"), else the origin.</summary>
        public static Vector3 GetNodeWorldPosition(Panel p, string aNodeName)
        {
            NativePanel n = N(p);
            Vector3 pos;
            if (!n.NodePositions.TryGetValue(aNodeName ?? "", out pos) && n.Scene != null && aNodeName != null)
                Json.ReadVector3(Config.GetObjectFromPath("scenes/" + n.Scene + "/nodes"), aNodeName, ref pos);
            return pos;
        }

        public static Vector3 GetNodeLocalPosition(Panel p, string aNodeName) { return GetNodeWorldPosition(p, aNodeName); }
        public static Quaternion GetNodeWorldOrientation(Panel p, string aNodeName) { return Quaternion.Identity; }
        public static Quaternion GetNodeLocalOrientation(Panel p, string aNodeName) { return Quaternion.Identity; }

        public static bool SetNodePosition(Panel p, string asNodeName, Vector3 pos)
        {
            N(p).NodePositions[asNodeName ?? ""] = pos;
            return true;
        }

        static string Key(string asEntity, string asAnim) { return (asEntity ?? "") + "|" + asAnim; }

        static void Play(Panel p, string asEntity, string asAnim, bool abStopAnims)
        {
            NativePanel n = N(p);
            if (asAnim == null)
                return;
            if (abStopAnims)
            {
                foreach (string key in n.PlayingAnims.Keys.Where(k => k.StartsWith((asEntity ?? "") + "|")).ToList())
                    n.PlayingAnims.Remove(key);
            }
            n.PlayingAnims[Key(asEntity, asAnim)] = n.AnimLength(asAnim);
        }

        public static void PlayOgreSceneAnim(Panel p, string aAnimName, bool bStopAnims) { Play(p, null, aAnimName, bStopAnims); }
        public static void PlayOgreEntityAnim(Panel p, string aEntityName, string aAnimName, bool bStopAnims) { Play(p, aEntityName, aAnimName, bStopAnims); }
        public static void ResetOgreSceneAnim(Panel p, string aAnimName, bool bStopAnim) { N(p).PlayingAnims.Remove(Key(null, aAnimName)); }
        public static void ResetOgreEntityAnim(Panel p, string aEntityName, string aAnimName, bool bStopAnim) { N(p).PlayingAnims.Remove(Key(aEntityName, aAnimName)); }
        public static void DisableOgreSceneAnim(Panel p, string aAnimName) { N(p).PlayingAnims.Remove(Key(null, aAnimName)); }
        public static void DisableOgreEntityAnim(Panel p, string aEntityName, string aAnimName) { N(p).PlayingAnims.Remove(Key(aEntityName, aAnimName)); }

        public static void StopAllSceneAnimations(Panel p)
        {
            NativePanel n = N(p);
            foreach (string key in n.PlayingAnims.Keys.Where(k => k.StartsWith("|")).ToList())
                n.PlayingAnims.Remove(key);
        }

        static void SetLooping(Panel p, string asKey, bool abShouldLoop)
        {
            if (abShouldLoop)
                N(p).LoopingAnims.Add(asKey);
            else
                N(p).LoopingAnims.Remove(asKey);
        }

        public static void SetEntityAnimLooping(Panel p, string aEntityName, string aAnimName, bool abShouldLoop) { SetLooping(p, Key(aEntityName, aAnimName), abShouldLoop); }
        public static void SetSceneAnimLooping(Panel p, string aAnimName, bool abShouldLoop) { SetLooping(p, Key(null, aAnimName), abShouldLoop); }
        public static bool GetEntityAnimLooping(Panel p, string aEntityName, string aAnimName) { return N(p).LoopingAnims.Contains(Key(aEntityName, aAnimName)); }
        public static bool GetSceneAnimLooping(Panel p, string aAnimName) { return N(p).LoopingAnims.Contains(Key(null, aAnimName)); }
        public static bool IsAnimPlaying(Panel p, string aAnimName) { return N(p).PlayingAnims.Keys.Any(k => k.EndsWith("|" + aAnimName)); }
        public static bool IsEntityAnimPlaying(Panel p, string aEntityName, string aAnimName) { return N(p).PlayingAnims.ContainsKey(Key(aEntityName, aAnimName)); }
        public static bool IsAnimating(Panel p) { return N(p).PlayingAnims.Count > 0; }
        public static bool IsMouseInHitbox(Panel p, int x, int y) { return WidgetUnder(p, x, y) != null; }
        public static bool DisplayAnimationNames(Panel p) { return false; }

        public static bool SetNodeVisibility(Panel p, string nodeName, bool bVisible)
        {
            N(p).NodeVisibility[nodeName ?? ""] = bVisible;
            return true;
        }

        public static bool SetPanelVisible(Panel p, bool bVisible)
        {
            N(p).Hidden = !bVisible;
            return true;
        }

        public static Ray GetRayFromScreenPos(Panel p, int mouseX, int mouseY)
        {
            Vector3 ground = FlowManagerNative.ScreenToWorld(mouseX, mouseY);
            return new Ray(ground + new Vector3(0, 100, 0), -Vector3.UnitY);
        }
    }

    /// <summary>MenuPanel's natives: the Panel ones plus widget creation and native message handling.</summary>
    public static class MenuPanelNative
    {
        public static void BaseEnter(MenuPanel p) { PanelNative.BaseEnter(p); }
        public static void BaseStartExit(MenuPanel p) { PanelNative.BaseStartExit(p); }
        public static void BaseExit(MenuPanel p) { PanelNative.BaseExit(p); }
        public static void BaseUpdate(MenuPanel p, float t, float dt) { PanelNative.BaseUpdate(p, t, dt); }
        public static bool BaseHandleButtonPress(MenuPanel p, int controllerNumber, int playerNumber, int buttonNumber) { return false; }
        public static bool BaseHandleButtonRelease(MenuPanel p, int controllerNumber, int playerNumber, int buttonNumber) { return false; }
        public static bool BaseHandleKeyPress(MenuPanel p, int keyCode, bool ctrl, bool shift) { return false; }
        public static bool BaseHandleKeyRelease(MenuPanel p, int keyCode, bool ctrl, bool shift) { return false; }
        public static bool BaseOnLeftMouseDown(MenuPanel p, int x, int y) { return PanelNative.BaseOnLeftMouseDown(p, x, y); }
        public static bool BaseOnLeftMouseUp(MenuPanel p, int x, int y) { return PanelNative.BaseOnLeftMouseUp(p, x, y); }
        public static bool BaseOnLeftMouseClick(MenuPanel p, int x, int y) { return PanelNative.BaseOnLeftMouseClick(p, x, y); }
        public static bool BaseOnRightMouseClick(MenuPanel p, int x, int y) { return false; }
        public static void BaseOnMouseWheel(MenuPanel p, int amt) { }
        public static void BaseOnMouseMove(MenuPanel p, int deltaX, int deltaY, int absX, int absY) { }
        public static bool BaseOnTouchBegan(MenuPanel p, int touchIndex, int x, int y) { return PanelNative.BaseOnTouchBegan(p, touchIndex, x, y); }
        public static bool BaseOnTouchEnded(MenuPanel p, int touchIndex, int x, int y) { return PanelNative.BaseOnTouchEnded(p, touchIndex, x, y); }
        public static bool BaseOnTouchMoved(MenuPanel p, int touchIndex, int deltaX, int deltaY, int absX, int absY) { return false; }
        public static void BaseOnPanelFocusChange(MenuPanel p, bool abGainedFocus) { }

        /// <summary>Creates the widget at config path asConfigPath under the name asName.</summary>
        public static ButtonWidget CreateWidgetFromConfig(MenuPanel p, string asConfigPath, string asName)
        {
            JsonData data = Config.GetObjectFromPath(asConfigPath).Clone(true);
            data["name"] = asName;
            return (ButtonWidget)AddWidget(p, data);
        }

        public static void RemoveWidget(MenuPanel p, ButtonWidget aWidget)
        {
            if (aWidget == null)
                return;
            aWidget.Exit();
            if (aWidget._Owner != null)
                aWidget._Owner._Children.Remove(aWidget);
            FlowManagerNative.Native(p).Widgets.Remove(aWidget);
        }

        public static void LoadWidget(MenuPanel p, string asWidgetConfigAddress, int aiLoadPriority) { }

        /// <summary>"create_widget" builds a widget from the message data, under "parent_widget" when given.</summary>
        public static void BaseHandleMessage(MenuPanel p, string asMessageType, string asData)
        {
            if (asMessageType == "create_widget")
                AddWidget(p, JsonMapper.ToObject(asData));
        }

        static Widget AddWidget(MenuPanel p, JsonData aData)
        {
            NativePanel n = FlowManagerNative.Native(p);
            Widget widget = WidgetFactory.Create(aData, p);
            string parentName = Json.ReadString(aData, "parent_widget", null);
            Widget owner = parentName != null ? n.FindWidget(parentName) : null;
            if (owner != null)
                owner.AddChild(widget);
            else
                n.Widgets.Add(widget);
            if (n.Entered)
                widget.Enter();
            return widget;
        }
    }
}
