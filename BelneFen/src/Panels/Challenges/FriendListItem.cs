using System;
using AresInterop;
using AresInterop.Flow;

namespace BelneFen.Panels.Challenges
{
    /// <summary>
    /// A widget that represents an item in the Friends List of the challenge sharing panel.
    /// </summary>
    public class FriendListItem : ButtonWidget
    {
        /// <summary>
        /// State of the widget. If true, this friend will receive the current challenge when shared.
        /// </summary>
        private bool _bIsChecked = true;
        public bool IsChecked
        {
            get { return _bIsChecked; }
            set
            {
                _bIsChecked = value;

                // FindWidget is cast without a null check, so a layout missing "toggle_friend"
                // throws here, including from the constructor, which sets IsChecked.
                ButtonWidget toggle = (ButtonWidget)FindWidget("toggle_friend");
                // The check mark is shown by making the toggle's "placement_node" visible, so the
                // node's visibility always matches the stored state.
                toggle.SetNodeVisibility( "placement_node", _bIsChecked );               
            }
        }

        public bool BackgroundEnabled
        {
            get { return _BackgroundEnabled; }
            set
            {
                // The backing field is written before the widget, so the getter reports the new
                // value even if the widget lookup throws.
                _BackgroundEnabled = value;
                var elem = (ButtonWidget)FindWidget("background");
                // Disabled is set to the inverse of BackgroundEnabled, so passing true enables
                // the "background" button.
                elem.Disabled = !_BackgroundEnabled;
            }
        }
        private bool _BackgroundEnabled = true;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="aConfig"></param>
        /// <param name="aParent"></param>
        public FriendListItem(string aConfig, MenuPanel aParent)
            : base(aConfig, aParent)
        {
            // This goes through the setter rather than the field so the toggle's node visibility
            // matches the default checked state as soon as the item is built.
            IsChecked = true;
        }

        /// <summary>
        /// Set information about this friend from a FriendInfo object.
        /// </summary>
        /// <param name="info"></param>
        public void SetFriendInfo(FriendInfo info)
        {
            ButtonWidget elem = (ButtonWidget)FindWidget("friend_name");
            elem.SetText(info.FriendName);
        }

        /// <summary>
        /// Delegate for handling Widget Press messages for FriendListItem widgets
        /// </summary>
        /// <param name="name">The name of the subwidget that was pressed</param>
        /// <param name="controllerNumber">The player number that triggered the event</param>
        /// <param name="buttonNum">Which button was pressed (Xbox controller button)</param>
        public void HandleWidgetPress(string name, int controllerNumber, int buttonNum)
        {
            switch (name)
            {
                case "toggle_friend":
                    // Toggling goes through the property, so each press also updates the
                    // "placement_node" visibility.
                    IsChecked = !IsChecked;                   
                    break;
            }
        }

        /// <summary>
        /// UI utility that toggles a bool value and updates the associated widget's visibility.
        /// </summary>
        /// <param name="widgetName">Name of the subwidget to update</param>
        /// <param name="getProp">A function that returns the current state</param>
        /// <param name="setProp">A lambda that can set the new state</param>
        private void ToggleWidget(string widgetName, Func<bool> getProp, Action<bool> setProp)
        {
            // This has the same effect as the IsChecked setter but works on any subwidget through
            // getter and setter callbacks.
            ButtonWidget elem = (ButtonWidget)FindWidget(widgetName);
            bool newVal = !getProp();
            setProp(newVal);
            elem.SetNodeVisibility("placement_node", newVal);
        }
    }
}
