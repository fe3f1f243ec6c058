// Stand-in for the Ares engine's host program: loads the data folder into Config, sets the
// platform, calls BelneFen.Startup.Init(), goes to the first screen and runs frames at a fixed
// dt, turning typed commands into the input a player's clicks and keys would give.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AresInterop;
using AresInterop.Flow;
using LitJson;

namespace AresHost
{
    public class Host
    {
        public const float FrameTime = 1.0f / 30.0f;

        readonly TextWriter _Out;
        float _Time;

        public Host(TextWriter aOut)
        {
            _Out = aOut;
            Logger.Output = aOut.WriteLine;
        }

        public static AresPlatform.PlatformEnum ParsePlatform(string asName)
        {
            switch (asName)
            {
                case "void": return AresPlatform.PlatformEnum.kNone;
                case "pc": return AresPlatform.PlatformEnum.kWindows;
                case "steam": return AresPlatform.PlatformEnum.kWindows | AresPlatform.PlatformEnum.kSteam;
                case "ios": return AresPlatform.PlatformEnum.kiOS;
                case "nacl": return AresPlatform.PlatformEnum.kNacl;
            }
            throw new ArgumentException("Unknown platform " + asName + " (void, pc, steam, ios or nacl)");
        }

        /// <summary>
        /// Boots the game as the engine did: config (with each "path=value" setting laid over
        /// it), platform, Init, saved state, first screen.
        /// </summary>
        public void Start(string asDataFolder, string asSaveFolder, AresPlatform.PlatformEnum aPlatform, IEnumerable<string> asSettings = null)
        {
            Config.Load(asDataFolder);
            foreach (string setting in asSettings ?? Enumerable.Empty<string>())
                Set(setting);
            AresPlatform.Setup(aPlatform, asSaveFolder);
            BelneFen.Startup.Init();
            Interop.DeserializeGameState();
            FlowManager.GotoScreen((string)Config.Instance["first_screen"]);
            FlowManagerNative.FinishScreenChanges();
            Tick(1);
        }

        /// <summary>"a/b=value": sets config key b under a; the value is JSON, else a plain string.</summary>
        static void Set(string asSetting)
        {
            int equals = asSetting.IndexOf('=');
            string[] path = asSetting.Substring(0, equals).Split('/');
            string text = asSetting.Substring(equals + 1);
            JsonData value;
            try
            {
                value = JsonMapper.ToObject(text);
            }
            catch (Exception)
            {
                value = text;
            }
            JsonData node = Config.Instance;
            for (int i = 0; i < path.Length - 1; ++i)
            {
                if (!node.Contains(path[i]))
                    node[path[i]] = new JsonData(JsonType.Object);
                node = node[path[i]];
            }
            node[path[path.Length - 1]] = value;
        }

        /// <summary>One frame: messages, panel updates, entities, sounds, then screen changes and pending exits.</summary>
        public void Frame()
        {
            _Time += FrameTime;
            Switchboard.DeliverQueued();
            foreach (NativePanel panel in FlowManagerNative.Panels.ToList())
            {
                if (panel.Entered && !panel.Paused)
                    panel.Managed.Update(_Time, FrameTime);
            }
            EntityManager.Update(_Time, FrameTime);
            Interop.UpdateSounds(FrameTime);
            FlowManagerNative.FinishScreenChanges();
        }

        public void Tick(int aiFrames)
        {
            for (int i = 0; i < aiFrames; ++i)
                Frame();
        }

        /// <summary>Runs one typed command; false when it is "quit".</summary>
        public bool Command(string asLine)
        {
            string[] words = asLine.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
                return true;
            string screen = FlowManager.CurScreen;
            switch (words[0])
            {
                case "quit":
                    return false;
                case "screen":
                    PrintScreen();
                    return true;
                case "tick":
                    Tick(words.Length > 1 ? int.Parse(words[1]) : 1);
                    break;
                case "wait":
                    Tick((int)Math.Ceiling(float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture) / FrameTime));
                    break;
                case "press":
                    Press(words[1]);
                    FlowManagerNative.FinishScreenChanges();
                    Tick(1);
                    break;
                case "key":
                    Key(words[1]);
                    FlowManagerNative.FinishScreenChanges();
                    Tick(1);
                    break;
                case "click":
                    Click(int.Parse(words[1]), int.Parse(words[2]));
                    FlowManagerNative.FinishScreenChanges();
                    Tick(1);
                    break;
                case "swipe":
                    Swipe(words[1] == "left" ? GestureDirection.SWIPE_LEFT : GestureDirection.SWIPE_RIGHT);
                    FlowManagerNative.FinishScreenChanges();
                    Tick(1);
                    break;
                case "save":
                    Interop.SerializeGameState();
                    break;
                default:
                    _Out.WriteLine("Unknown command " + words[0] + " (screen, press, key, click, swipe, tick, wait, save, quit)");
                    return true;
            }
            if (FlowManager.CurScreen != screen)
                _Out.WriteLine("> screen: " + FlowManager.CurScreen);
            // The game asked the platform to quit: the engine stops.
            if (AresPlatform.ExitRequested)
            {
                _Out.WriteLine("> exit");
                return false;
            }
            return true;
        }

        /// <summary>The entered panels, bottom first, topmost last.</summary>
        static List<NativePanel> Panels()
        {
            return FlowManagerNative.Panels.Where(p => p.Entered && !p.Hidden).ToList();
        }

        /// <summary>The panels that get input, topmost first: down to the first that does not share focus.</summary>
        static List<NativePanel> InputPanels()
        {
            List<NativePanel> panels = new List<NativePanel>();
            foreach (NativePanel panel in Enumerable.Reverse(Panels()))
            {
                panels.Add(panel);
                if (!panel.FocusSharing)
                    break;
            }
            return panels;
        }

        public void PrintScreen()
        {
            _Out.WriteLine("screen " + FlowManager.CurScreen);
            foreach (NativePanel panel in Panels())
            {
                _Out.WriteLine("  panel " + panel.Name + (panel.Paused ? " (paused)" : ""));
                foreach (Widget widget in panel.AllWidgets().Where(w => w.IsVisible))
                    _Out.WriteLine("    " + widget);
            }
            _Out.WriteLine("  sounds " + string.Join(", ", Interop.PlayingCues()));
            // The scene: each entity's type and, where it has a Transform, its world position.
            foreach (uint id in EntityManager.AllIds())
            {
                AresInterop.NativeComponents.Transform transform = EntityManager.GetComponent<AresInterop.NativeComponents.Transform>(id);
                _Out.WriteLine("  entity " + id + " " + EntityManager.TypeOf(id) + (transform != null ? " at " + Format(transform.Pos) : ""));
            }
        }

        static string Format(Microsoft.Xna.Framework.Vector3 aPos)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", aPos.X, aPos.Y, aPos.Z);
        }

        /// <summary>Presses the visible widget of that name (or "parent:child" path) on the topmost panel that has it.</summary>
        public void Press(string asWidget)
        {
            foreach (NativePanel panel in InputPanels())
            {
                Widget widget = panel.FindWidget(asWidget);
                if (widget == null || !widget.IsVisible || !widget.HitBoxEnabled)
                    continue;
                Microsoft.Xna.Framework.Vector3 pos = widget.ScreenPosition;
                Input.SetMousePosition((int)pos.X, (int)pos.Y);
                widget.OnLeftMouseClick((int)pos.X, (int)pos.Y);
                PanelNative.PressWidget(panel.Managed, widget);
                return;
            }
            _Out.WriteLine("No pressable widget " + asWidget);
        }

        /// <summary>A KC_ name of Keyboard.KeyCode or an SC_ name of Scancodes, pressed and released.</summary>
        public void Key(string asName)
        {
            int code;
            AresInterop.Inputs.Keyboard.KeyCode keyCode;
            Scancodes scanCode;
            if (Enum.TryParse(asName, out keyCode))
                code = (int)keyCode;
            else if (Enum.TryParse(asName.Replace("KC_", "SC_"), out scanCode))
                code = (int)scanCode;
            else
            {
                _Out.WriteLine("Unknown key " + asName);
                return;
            }
            foreach (NativePanel panel in InputPanels())
            {
                if (panel.Managed.HandleKeyPress(code, false, false))
                    break;
            }
            foreach (NativePanel panel in InputPanels())
            {
                if (panel.Managed.HandleKeyRelease(code, false, false))
                    break;
            }
        }

        /// <summary>
        /// A mouse click (a touch on iOS): each step goes to the topmost panel that takes it.
        /// </summary>
        public void Click(int x, int y)
        {
            Microsoft.Xna.Framework.Vector2 last = Input.GetMousePosition();
            Input.SetMousePosition(x, y);
            if ((AresPlatform.GetCurrentPlatform() & AresPlatform.PlatformEnum.kiOS) != 0)
            {
                ToTopmost(p => p.OnTouchBegan(0, x, y));
                ToTopmost(p => p.OnTouchEnded(0, x, y));
                return;
            }
            foreach (NativePanel panel in InputPanels())
                panel.Managed.OnMouseMove(x - (int)last.X, y - (int)last.Y, x, y);
            ToTopmost(p => p.OnLeftMouseDown(x, y));
            ToTopmost(p => p.OnLeftMouseUp(x, y));
            ToTopmost(p => p.OnLeftMouseClick(x, y));
        }

        static void ToTopmost(Func<Panel, bool> aHandler)
        {
            foreach (NativePanel panel in InputPanels())
            {
                if (aHandler(panel.Managed))
                    return;
            }
        }

        public void Swipe(GestureDirection aDirection)
        {
            foreach (NativePanel panel in InputPanels())
                panel.Managed.OnGesture(0, GestureType.TWO_FINGER_SWIPE, aDirection);
        }
    }
}
