/*
 * Lets the player pick friends from a scrolling list and send them a challenge through the game
 * data server. The list is built once, after _WaitForLoad has counted down in Update. To build it,
 * the panel fetches friends, sorts them by name, asks the base panel to create one friend_item
 * widget per friend, and sizes the scroll range. Sending posts the checked friend IDs and opens a
 * status popup. Success shows only after both the server reply and a minimum wait, coordinated
 * through _ChallengeSent and _WaitingForMinSend, which Update and the reply callback share.
 * Closing the popup returns to the previous screen.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

using AresInterop;
using AresInterop.Flow;

using LitJson;

namespace BelneFen.Panels.Challenges
{
    public class ChallengeFriendsPanel : MenuPanel
    {
        /// <summary>
        /// Scene node holding the list rows; it is moved vertically to scroll and can be overridden
        /// by scroll_node on Enter.
        /// </summary>
        string                  _WidgetListNodeName = "ListNode";
        SliderWidget            _ScrollBar;
        /// <summary>
        /// Total scroll distance, zero when every row fits in the scroll area.
        /// </summary>
        float                   _MaxSliderRange;

        /// <summary>
        /// Tracks the select-all toggle so each press flips it; starts true.
        /// </summary>
        bool                    _bAllSelected = true;

        FriendInfo[]            _Friends = null;

        string  _ChallengeID = null;
        public string  ChallengeID
        {
            get { return _ChallengeID; }
            set { _ChallengeID = value; }
        }

        string _CryptChallengeID = null;
        public string CryptChallengeID
        {
            get { return _CryptChallengeID; }
            // Also refreshes the challenge_code button when that widget exists, so setting this
            // after Enter still updates the display.
            set
            {
                _CryptChallengeID = value;

                ButtonWidget buttonCode = FindWidget( "challenge_code" ) as ButtonWidget;
                if( buttonCode != null )
                {
                    buttonCode.SetText( _CryptChallengeID );
                }
            }
        }


        bool                _ChallengeSent      = false;
        bool                _WaitingForMinSend  = false;

        // Since the panel gets populated when we receive our friends list
        // (as opposed to once we enter the panel), now we need to wait a few more
        // frames to produce our very first list.
        float _WaitForLoad = 3.0f;
        /// <summary>
        /// Minimum time the sending popup stays up before success is shown; it counts down only
        /// once a challenge is sent and can be set by min_send_wait.
        /// </summary>
        float _MinSendWait = 1.5f;

        public ChallengeFriendsPanel( string aConfig ) : base( aConfig ) 
        {
            _PanelData.SafeGet( "min_send_wait", ref _MinSendWait );
        }

        public override void Enter()
        {
            base.Enter();

            _ScrollBar = FindAndAssertWidget( "scroller" ) as SliderWidget;
            _ScrollBar.SetSliderPercent( 0.0f );
            _ScrollBar.Disabled = true;

            _PanelData.SafeGet( "scroll_node", ref _WidgetListNodeName );

            SetFocusSharing( false );

            // Shows the encrypted ID when it is set and falls back to the plain challenge ID.
            if( _ChallengeID != null )
            {
                ButtonWidget buttonCode = FindWidget( "challenge_code" ) as ButtonWidget;
                buttonCode.SetText( _CryptChallengeID ?? _ChallengeID );
            }
        }

        public override void Update( float t, float dt )
        {
            base.Update( t, dt );

            // The countdown runs once; after it crosses zero the list is not rebuilt again.
            if( _WaitForLoad > 0.0f )
            {
                _WaitForLoad -= dt;

                // If we waited a couple frames, try to reinitialize the list of players.
                if( _WaitForLoad <= 0.0f )
                {
                    InitializeFriendsList();
                }
            }

            if( _ChallengeSent )
            {
                _MinSendWait -= dt;

                // Clamped at zero so the reply callback, which tests for <= 0, sees that the
                // minimum wait is over.
                if( _MinSendWait <= 0.0f )
                {
                    _MinSendWait = 0.0f;

                    // Shows success here only if the server already replied during the wait.
                    if( _WaitingForMinSend )
                    {
                        ShowChallengeSent();
                    }
                }
            }
        }

        public void SetChallengeError( string asError )
        {
        }

        /// <summary>
        /// The base panel creates the rows from the create_widget_list message with number set to
        /// the friend count. The rows are then found by the names friend_item0, friend_item1 and so
        /// on, so widget order matches the sorted _Friends array.
        /// </summary>
        void InitializeFriendsList()
        {
            _Friends = AresPlatform.GetFriends();

            if( _Friends != null )
            {
                // Sort by name.
                Array.Sort( _Friends, delegate( FriendInfo left, FriendInfo right ) { return left.FriendName.CompareTo( right.FriendName ); } );

                int NumLeaderBoardWidgets = _Friends.Length;

                Logger.Log( "Populating Friend List with " + NumLeaderBoardWidgets + " entries!" );

                // Create our player list box.
                JsonData WidgetListData = null;
                _PanelData.SafeGet( "friend_widget_list", ref WidgetListData );

                Logger.Assert( WidgetListData != null, "Couldn't find data for creating widget list!" );

                WidgetListData[ "number" ] = NumLeaderBoardWidgets;

                Message NumMessage = new Message( "create_widget_list", WidgetListData );
                HandleMessage( NumMessage );

                // Set the scroll bar the correct distance.
                float fScrollAreaHeightSize = 0.0f;
                float fWidgetBoxHeightSize = 0.0f;

                _PanelData.SafeGet( "scroll_area_height", ref fScrollAreaHeightSize );
                WidgetListData.SafeGet( "widget_box_height", ref fWidgetBoxHeightSize );

                // Example: 12 rows of height 50 in a 400-high area give 600 - 400 = 200 units of
                // scroll; 6 rows give 0 and disable the bar.
                _MaxSliderRange = Math.Max( 0, NumLeaderBoardWidgets * fWidgetBoxHeightSize - fScrollAreaHeightSize );
                _ScrollBar.Disabled = ( _MaxSliderRange <= 0 );

                // Initialize the widgets.
                bool bBackgroundChecked = true;

                for( int i = 0; i < _Friends.Length; ++i )
                {
                    FriendListItem widget = FindAndAssertWidget( "friend_item" + i ) as FriendListItem;

                    widget.SetFriendInfo( _Friends[ i ] );

                    // Alternates row backgrounds, starting with the first row enabled.
                    widget.BackgroundEnabled = bBackgroundChecked;
                    bBackgroundChecked = !bBackgroundChecked;
                }

                // Hide the loading indicator and show the list
                ButtonWidget listStatusIndicator = FindAndAssertWidget( "list_status" );
                listStatusIndicator.Disabled = true;

                // Send is enabled here only when friends were found.
                ButtonWidget sendChallengeButton = FindAndAssertWidget( "send" );
                sendChallengeButton.Disabled = false;
            }
            else
            {
                // The user has no friends!
                ButtonWidget listStatusIndicator = FindAndAssertWidget( "list_status" );
                listStatusIndicator.SetText( "No Friends!" );
            }
        }

        void UpdateScrollPosition( float sliderPercent )
        {
            Vector3 position = GetNodeLocalPosition( _WidgetListNodeName );
            // Example: with 200 units of range, a slider at 0.25 places the list node at Y = 50.
            position.Y = sliderPercent * _MaxSliderRange;
            SetNodePosition( _WidgetListNodeName, position );
        }

        /// <summary>
        /// Sets every row's checked state, mirrors it on the select_all button's placement_node,
        /// and records it so the next press inverts it.
        /// </summary>
        void SelectAll( bool aSelectAll )
        {
            if( _Friends != null )
            {
                for( int i = 0; i < _Friends.Length; i++ )
                {
                    FriendListItem widget = FindAndAssertWidget( "friend_item" + i ) as FriendListItem;
                    widget.IsChecked = aSelectAll;
                }
            }

            ButtonWidget selectAllWidget = FindAndAssertWidget( "select_all" );
            selectAllWidget.SetNodeVisibility( "placement_node", aSelectAll );

            _bAllSelected = aSelectAll;
        }

        /// <summary>
        /// Collects checked friends by index, pairing each friend_item widget with the sorted
        /// _Friends entry. When nothing is checked it returns to the previous screen without
        /// contacting the server.
        /// </summary>
        void SendChallenge()
        {
            JsonData reqData = new JsonData( JsonType.Object );
            reqData[ "challengeId" ] = ChallengeID;

            reqData[ "idsToChallenge" ] = new JsonData( JsonType.Array );

            for( int i = 0; i < _Friends.Length; ++i )
            {
                FriendListItem pFriendWidget = FindAndAssertWidget( "friend_item" + i ) as FriendListItem;

                if( pFriendWidget.IsChecked )
                {
                    reqData[ "idsToChallenge" ].Add( _Friends[ i ].FriendID );
                }
            }

            if( reqData[ "idsToChallenge" ].Count == 0 )
            {
                GotoPrevScreen();
                return;
            }

            // Bring up a popup that explains the note is sending...
            FlowManager.AddPanel( "challenge_status_popup_panel" );

            // Set before the request, so Update starts counting down the minimum wait while the
            // reply is pending.
            _ChallengeSent  = true;

            GameDataServerProxy.Instance.SendServerMessage( "steamChallengeFriends_request", reqData,
                ( Message aRequest, Message aResponse ) =>
                {
                    if( !aResponse.IsError )
                    {                                                            
                        // If the wait is still running, success is deferred to Update through
                        // _WaitingForMinSend.
                        if( _MinSendWait <= 0.0f )
                        {
                            ShowChallengeSent();
                        }
                        else
                        {
                            _WaitingForMinSend = true;
                        }
                    }
                    else
                    {
                        ShowChallengeError( "Could not send challenge." );
                    }
                } );
        }

        /// <summary>
        /// Success and error both swap the popup's spinner and sending text for the ok button and a
        /// message; the error path reuses the success_text widget with new text.
        /// </summary>
        void ShowChallengeSent()
        {
            PopupPanel challengeSendingPopup = FlowManager.FindPanel("challenge_status_popup_panel") as PopupPanel;

            challengeSendingPopup.FindAndAssertWidget( "loading_spinner" ).Disabled = true;
            challengeSendingPopup.FindAndAssertWidget( "sending_text" ).Disabled = true;
            challengeSendingPopup.FindAndAssertWidget( "ok" ).Disabled = false;

            challengeSendingPopup.FindAndAssertWidget( "success_text" ).Disabled = false;

            _WaitingForMinSend = false;
        }

        void ShowChallengeError( string asError )
        {
            PopupPanel challengeSendingPopup = FlowManager.FindPanel("challenge_status_popup_panel") as PopupPanel;

            challengeSendingPopup.FindAndAssertWidget( "loading_spinner" ).Disabled = true;
            challengeSendingPopup.FindAndAssertWidget( "sending_text" ).Disabled = true;
            challengeSendingPopup.FindAndAssertWidget( "ok" ).Disabled = false;

            ButtonWidget errorWidget = challengeSendingPopup.FindAndAssertWidget( "success_text" );
            errorWidget.Disabled = false;
            errorWidget.SetText( asError );

            _WaitingForMinSend = false;
        }

        public override void HandleMessage( Message msg )
        {
            base.HandleMessage( msg );

            switch( msg.MessageType )
            {
                case "slider_update":
                {
                    float percent = (float)msg.Data[ "slider_amount" ];
                    UpdateScrollPosition( percent );
                }
                break;

                // Closing the status popup leaves this panel for the previous screen.
                case "PopupPanel.Closed":
                {
                    GotoPrevScreen();
                }
                break;
            }
        }
        
        public override void HandleWidgetPress( string name, int controllerNum, int buttonNum )
        {
            // Row sub-buttons arrive with names of the form friend_item3:action; the part before
            // the first colon selects the row and the rest is forwarded to it.
            if( name.StartsWith( "friend_item" ) )
            {
                // Parse name:action to fwd action to the right widget.
                string[] result = name.Split( new char[] { ':' }, 2 );

                FriendListItem pItem = FindAndAssertWidget( result [ 0 ] ) as FriendListItem;
                pItem.HandleWidgetPress( result[ 1 ], controllerNum, buttonNum );

                return;
            }

            switch( name )
            {
                case "back_button":
                {
                    Interop.PlaySoundCue( "screen_transition_back" );
                    GotoPrevScreen();
                }
                break;

                case "select_all":
                {
                    SelectAll( !_bAllSelected );
                }
                break;

                case "send":
                {
                    SendChallenge();
                }
                break;

                default:
                {
                    base.HandleWidgetPress( name, controllerNum, buttonNum );
                }
                break;

            }
            return;
        }

        public override void OnMouseWheel( int amt )
        {
            base.OnMouseWheel( amt );

            if( _ScrollBar != null )
            {
                // Each wheel unit moves the slider by 0.001 of its range, and a positive amount
                // lowers the percent. Example: an amount of -120 adds 0.12.
                _ScrollBar.Percent += 0.001f * ( -amt );
            }
        }
    }
}
