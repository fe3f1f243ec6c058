/*
 * Runs the options screen: audio toggles that write straight into OptionsData, and a resolution
 * picker whose choice takes effect only through the apply_res button. Enter reads the current
 * settings and keeps a starting resolution index and full-screen flag as a baseline. Every change
 * to the pending index or flag calls UpdateApplyButton, which enables Apply only while the pending
 * values differ from that baseline. Applying resets the baseline to the applied values, so Apply
 * disables again. Back or Escape persists the options and returns to the screen that was current
 * when the panel was constructed.
 */
using System;
using Microsoft.Xna.Framework;

using AresInterop;
using AresInterop.Flow;

using BelneFen.Platforms;

namespace BelneFen.Panels
{
    public class OptionsPanel : MenuPanel
    {
        // Remember where we came from.
        private string _CurrentScreen;

        private ResolutionInfo[] _ResolutionList;
        private int _ResolutionIndex;

        private bool _FullScreen;

        // Used to calculate when to enable/disable the Apply button.
        int _StartingResolution;
        bool _StartingFullScreen;

        public OptionsPanel( string aConfig ) : base( aConfig ) 
        {
            // Captured at construction, so ExitOptions returns to the screen active when the panel
            // was built, even if Enter runs later.
            _CurrentScreen = FlowManager.CurScreen;
        }

        public override void Enter()
        {
            base.Enter();

            // Credits are disabled while a game instance exists.
            if( Game.Instance != null )
            {   
                FindAndAssertWidget( "credits" ).Disabled = true;
            }
            
            SetWidgetChecked( "toggle_music", OptionsData.Instance.MusicAudible );
            SetWidgetChecked( "toggle_sfx", OptionsData.Instance.SFXAudible );
            SetWidgetChecked( "voice", OptionsData.Instance.VoiceAudible );

            _ResolutionList = AresPlatform.GetResolutionList();

            // The returned info carries both the active resolution's list index and the
            // full-screen flag.
            ResolutionInfo CurrentResolution = AresPlatform.GetResolutionIndex();
            
            // Resolution index
            _ResolutionIndex = CurrentResolution.Index;

            // Full-screen
            _FullScreen = CurrentResolution.FullScreen;

            // Used to disable the apply button.
            _StartingResolution = _ResolutionIndex;
            _StartingFullScreen = _FullScreen;

            UpdateApplyButton();

            SetWidgetChecked( "fullscreen", _FullScreen );            
            RefreshResolutionWidget();
        }

        /// <summary>
        /// Shows the width and height of the pending entry; with no resolution list the button is
        /// left untouched.
        /// </summary>
        private void RefreshResolutionWidget()
        {
            // Resolution list
            if( _ResolutionList != null )
            {
                // Relies on _ResolutionIndex lying within the list, as set by Enter and the
                // wrapping arrow cases.
                ResolutionInfo Resolution = _ResolutionList[ _ResolutionIndex ];
                ButtonWidget button = FindWidget( "resolution" ) as ButtonWidget;
                if( button != null )
                {
                    button.SetText( String.Format( "{0} x {1}", Resolution.Width, Resolution.Height ) );
                }
            }
        }

        public override void HandleWidgetPress( string name, int controllerNum, int buttonNum )
        {
            switch( name )
            {
                case "back":
                {
                    // back button
                    ExitOptions();
                }
                break;

                case "toggle_music":
                {
                    // checkbox
                    ToggleWidget( name, 
                            () => OptionsData.Instance.MusicAudible,
                            delegate( bool value ) { OptionsData.Instance.MusicAudible = value; } );
                }
                break;

                case "toggle_sfx":
                {
                    // checkbox
                    ToggleWidget( name, 
                            () => OptionsData.Instance.SFXAudible,
                            delegate( bool value ) { OptionsData.Instance.SFXAudible = value; } );
                }
                break;

                case "voice":
                {
                    ToggleWidget( name, 
                            () => OptionsData.Instance.VoiceAudible,
                            delegate( bool value ) { OptionsData.Instance.VoiceAudible = value; } );
                }
                break;

                case "fullscreen":
                {
                    // Fullscreen checkbox
                    ToggleWidget( name, () => { return _FullScreen; }, delegate( bool value ) { _FullScreen = value; } );
                    // Only the pending flag changes here; the display mode switches when Apply is
                    // pressed.
                    UpdateApplyButton();
                }
                break;

                case "credits":
                {
                    OpenCreditsPage();
                }
                break;

                case "scroll_lt":
                {
                    // Left arrow

                    if( _ResolutionList == null )
                        break;

                    // Left arrow wraps from index 0 to the last entry; with 4 resolutions, 0
                    // becomes 3.
                    --_ResolutionIndex;
                    if( _ResolutionIndex < 0 )
                        _ResolutionIndex = _ResolutionList.Length - 1;

                    RefreshResolutionWidget();

                    UpdateApplyButton();
                }
                break;

                case "scroll_rt":
                {
                    // Right arrow
                    if( _ResolutionList == null )
                        break;

                    // Right arrow wraps past the end back to 0; with 4 resolutions, 3 becomes 0.
                    ++_ResolutionIndex;
                    if( _ResolutionIndex >= _ResolutionList.Length )
                        _ResolutionIndex = 0;

                    RefreshResolutionWidget();

                    UpdateApplyButton();
                }
                break;

                case "apply_res":
                {
                    if( _ResolutionList == null )
                        break;

                    // Applies the pending pair together, then treats it as the new baseline.
                    AresPlatform.SetResolutionIndex( _ResolutionIndex, _FullScreen );

                    _StartingResolution = _ResolutionIndex;
                    _StartingFullScreen = _FullScreen;

                    UpdateApplyButton();
                }
                break;

                default:
                {
                    base.HandleWidgetPress( name, controllerNum, buttonNum );
                }
                break;
            }
        }

        /// <summary>
        /// Float-backed toggle: any value at or below 0 counts as off, so it writes 1 when the
        /// setting was off and 0 otherwise, then updates the check mark and plays the matching
        /// sound.
        /// </summary>
        void ToggleWidget( string widgetName, Func< float > getProp, Action< float > setProp )
        {
            ButtonWidget widget = FindWidget( widgetName ) as ButtonWidget;
            Logger.Assert( widget != null, "Couldn't find widget named: " + widgetName );

            bool newValue = getProp() <= 0.0f;            
            setProp( newValue ? 1.0f : 0.0f );

            widget.SetNodeVisibility( "placement_node", newValue );
            Interop.PlaySoundCue( newValue ? "toggle_on" : "toggle_off" );

            return;
        }

        /// <summary>
        /// Flips a boolean setting through the given getter and setter, shows or hides the widget's
        /// placement_node check mark, and plays toggle_on or toggle_off.
        /// </summary>
        void ToggleWidget( string widgetName, Func< bool > getProp, Action< bool > setProp )
        {
            ButtonWidget widget = FindWidget( widgetName ) as ButtonWidget;
            Logger.Assert( widget != null, "Couldn't find widget named: " + widgetName );

            bool newValue = getProp() == false;
            setProp( newValue );

            widget.SetNodeVisibility( "placement_node", newValue );
            Interop.PlaySoundCue( newValue ? "toggle_on" : "toggle_off" );

            return;
        }

        /// <summary>
        /// Only sets the check mark's visibility; unlike ToggleWidget it plays no sound and leaves
        /// the setting alone.
        /// </summary>
        void SetWidgetChecked( string widgetName, bool bChecked )
        {
            ButtonWidget widget = FindWidget( widgetName ) as ButtonWidget;
            Logger.Assert( widget != null, "Couldn't find widget named: " + widgetName );

            widget.SetNodeVisibility( "placement_node", bChecked );

            return;
        }

        public override bool HandleKeyPress( int keyCode, bool ctrl, bool shift )
        {
            switch( keyCode )
            {
                case ( int )KeyCode.KC_ESCAPE:
                {
                    ExitOptions();
                }
                break;
            }

            // Escape exits the options and still reaches the base handler, whose return value is
            // passed back.
            return base.HandleKeyPress( keyCode, ctrl, shift );
        }

        public override void HandleMessage(Message msg)
        {
            base.HandleMessage( msg );

            switch( msg.MessageType )
            {
                case "slider_update":
                {
                    OnSliderUpdated( (string)msg.Data[ "slider_name" ], (float)msg.Data[ "slider_amount" ] );
                }
                break;
            }

            return;
        }

        /// <summary>
        /// Options are persisted before the screen change, so audio toggles made here are saved on
        /// exit; a pending resolution that was never applied is not set by this path.
        /// </summary>
        void ExitOptions()
        {
            OptionsData.Instance.Persist();

            FlowManager.GotoScreen( _CurrentScreen );

            Interop.PlaySoundCue( "screen_transition_back" );
        }

        /// <summary>
        /// Slider values are kept only in this panel's MusicVolume and SfxVolume properties.
        /// </summary>
        void OnSliderUpdated( string widgetName, float fPercent )
        {
            switch( widgetName )
            {
                case "music_slider":
                    {
                        MusicVolume = fPercent;
                    } 
                    break;

                case "sfx_slider":
                    {
                        SfxVolume = fPercent;
                    }
                    break;
            }
        }

        void OpenCreditsPage()
        {
            Interop.PlaySoundCue( "screen_transition" );
            FlowManager.GotoScreen( "credits_screen" );
        }

        float MusicVolume
        {
            get { return _MusicVolume; }
            set { _MusicVolume = value;      }
        }

        float SfxVolume
        {
            get { return _SfxVolume; }
            set { _SfxVolume = value;      }
        }

        private float _MusicVolume = 1.0f;
        private float _SfxVolume = 1.0f;


        /// <summary>
        /// Apply is live when the pending full-screen flag or index differs from the baseline.
        /// Example: from a baseline of index 2, the right arrow to 3 enables it and the left arrow
        /// back to 2 disables it again. The disabled look swaps the material set and greys the
        /// color to half intensity.
        /// </summary>
        void UpdateApplyButton()
        {
            bool enable = _StartingFullScreen != _FullScreen || _StartingResolution != _ResolutionIndex;
            ButtonWidget apply = FindAndAssertWidget( "apply_res" );

            // Disabling the hit box stops presses from reaching apply_res while nothing has
            // changed.
            apply.SetHitBoxEnabled( enable );
            if( enable )
            {
                FindAndAssertWidget( "apply_res" ).SetMaterial( "Shell_Buttons", "Buy_Cards" );
                apply.SetModColor( new Vector4( 1, 1, 1, 1 ) );
            }
            else
            {
                FindAndAssertWidget( "apply_res" ).SetMaterial( "Shell_Buttons_Options", "Buy_Cards" );
                apply.SetModColor( new Vector4( 0.5f, 0.5f, 0.5f, 1.0f ) );
            }
        }
    }
}
