using System.Runtime.CompilerServices;
using LitJson;
using Microsoft.Xna.Framework;

namespace AresInterop.Flow
{
    /// <summary>
    /// Static access to the native screen manager.
    /// </summary>
    public class FlowManager
    {
        /// <summary>
        /// Go to screen
        /// </summary>
        /// <param name="asName">Name of the panel/screen to go to</param>
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        public extern static void GotoScreen(string asName);

        /// <summary>
        /// Finds a certain panel
        /// </summary>
        /// <param name="asName">Name of the panel to find</param>
        /// <returns>Panel sought</returns>
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        public extern static Panel FindPanel(string asName);
        /// <summary>
        /// Read on every use of CurScreen, so the value follows screen changes.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        private extern static string CurrentScreen();

        /// <summary>
        /// Go back to the base of a particular screen
        /// </summary>
        
        public static void ReturnToBaseScreen()
        {
            Logger.Trace("Returning to base screen from " + CurScreen);
            // The base screen is the part of the name before the first '+'. For example,
            // "options+audio" gives "options". A name without '+' goes to itself.
            GotoScreen(CurScreen.Split('+')[0]);
        }

        /// <summary>
        /// Adds a panel from the Panels section of config.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        public extern static void AddPanel(string asName);

        /// <summary>
        /// Get JSON config data for the currently loaded screen
        /// </summary>
        public static JsonData CurScreenData
        {
            // Looked up by the current screen name under "screens" in the loaded config.
            get { return Config.Instance["screens"][CurScreen]; }
        }

        /// <summary>
        /// The current screen name (no path)---use procedurally, best if we don't change the string.
        /// </summary>
        public static string CurScreen { get { return CurrentScreen(); } }

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        public extern static void ForceResourceUnload(string asName);

        /// <summary>
        /// if afProjectBack != 0, it will project it back along the camera direction to a specified distance (in the from panel's coordinate space)
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        public extern static Vector3 ConvertCoords(Vector3 aPos, Panel aFromPanel, Panel aToPanel, float afProjectBack = 0.0f);
    }
}
