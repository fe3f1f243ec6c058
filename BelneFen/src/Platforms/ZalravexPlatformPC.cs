using System;

using AresInterop;
using AresInterop.Flow;

using LitJson;

using BelneFen.GameComponents;

namespace BelneFen.Platforms
{
    /// <summary>
    /// PC platform: loads options on construction, keeps save data locally, and tracks web login
    /// state from "login_confirmation".
    /// </summary>
    public class ZalravexPlatformPCGeneric : ZalravexPlatform
    {
        //////////////////////////////////////////////////////////////
        //  *IMPORTANT* 
        // =*=*=*=*=*=*=*=*=*=*=*=*=*=
        //
        // Do NOT change the way this file is structured!
        //
        // This contains all of the changes needed to 'rework' the existing 
        // code to look like a platform's will. This file will be the base class
        // for all of the other platforms.
        //
        // All changes/code combinations that check if a platform is supported in the world
        // state need to happen in this file and then (//  *REWORK*) needs to be added
        // above the function
        //
        //////////////////////////////////////////////////////////////

        //////////////////////////////////////////////////////////////
        // Member Variables
        //
        //  *REWORK*
        protected UserState _eUserState;
        protected bool      _bIsLoggedIn = false;


        //////////////////////////////////////////////////////////////
        // Properties
        //
        //  *REWORK*
        public override bool IsLoggedIn
        {
		    // Becomes true only on a successful login_confirmation and false on a failed one.
		    get { return _bIsLoggedIn; }
	    }

        //  *REWORK*
        public ZalravexPlatformPCGeneric()
        {
            // Options are read at construction, before PreparePlayerInfo, so volume and audio
            // settings exist before any save data loads.
            JsonData optionsData = AresPlatform.GetOptionsData();
            if( optionsData != null )
            {
                OptionsData.Instance.ReadOptionsData( optionsData );
            }
        }

        //////////////////////////////////////////////////////////////
        // Virtuals
        //
        //  *REWORK*
        public override UserState CurrentUserState
        {
            get { return _eUserState; }
        }

        //  *REWORK*
        public override void PreparePlayerInfo()
        {
            // If the game was launched without the web service running, challenges will be disabled.
            if( GameConfig.Instance.CHALLENGES_ENABLED )
            {
                // Login is asynchronous; its result arrives later as "login_confirmation" in
                // HandleMessage.
                WebManager.RequestLogin();
            }

            _eUserState = UserState.LoadingSaveData;

            string save = AresPlatform.GetSaveData();
            // No save or an empty one resets the profile to its initial configuration instead of
            // parsing.
            if( save != null && save != string.Empty )
            {
                // Malformed save JSON makes JsonMapper throw here; the profile is then reset to its
                // initial configuration.
                try
                {
                    JsonData saveData = JsonMapper.ToObject( save );
                    PlayerProfile.Instance.ReadSaveData( saveData );

                    // Runs only after save data is read, so the next level is chosen from the loaded
                    // progress.
                    PlayerProfile.Instance.SelectNextLevel();
                }
                catch( JsonException )
                {
                    PlayerProfile.Instance.ResetSaveDataToInitialConfiguration();
                }
            }
            else
            {
                PlayerProfile.Instance.ResetSaveDataToInitialConfiguration();
            }

            _eUserState = UserState.Ready;

            Switchboard.QueueMessage( new Message( "Platform.PlayerStatusChanged" ) );
        }

        //  *REWORK*
        public override void PersistPlayer( JsonData aPlayerData )
        {
            Logger.Trace( "Saving Everything : " + aPlayerData.ToJson( true ) );
            // The full profile is written each time with indented JSON; per-field saves do nothing
            // on PC.
            AresPlatform.SaveData( aPlayerData.ToJson( true ) );
        }

        //  *REWORK*
        public override void PersistPlayerField( PlayerField aFieldType, string aName, JsonData aValue, PersistFailure aOnFailure )
        {
            // NOOP on PC
        }

        //  *REWORK*
        public override void PersistOptions( JsonData aOptions )
        {
            AresPlatform.SaveOptionsData( aOptions.ToJson( true ) );
        }

        //  *REWORK*
        public void FetchUserChallengeList()
        {
            JsonData ReqData = new JsonData();

            GameDataServerProxy.Instance.SendServerMessage( "fetchUserChallenges_request", ReqData,
                    (Message aRequest, Message aResponse) =>
                    {
                        if( !aResponse.IsError )
                        {
                            JsonData ChallengeList = aResponse.Data[ "challenges" ];
                            ChallengeManager.Instance.ReadChallengeList( ChallengeList );

                            Switchboard.QueueMessage( new Message( "Platform.PlayerStatusChanged" ) );
                        }
                    } );
        }

        //  *REWORK*
        public override void HandleMessage( Message msg )
        {
            base.HandleMessage( msg );

            switch( msg.MessageType )
            {
                case "login_confirmation":
                {
                    if( msg.IsError )
                    {
                        FlowManager.AddPanel( "popup_panel" );                        
                    }

                    // A failed login also sets the state to Ready, so the game proceeds offline
                    // with the error popup shown.
                    _bIsLoggedIn = !msg.IsError;

                    _eUserState = UserState.Ready;
                    Switchboard.QueueMessage( new Message( "Platform.PlayerStatusChanged" ) );

                    if( !msg.IsError )
                    {
                        string ChallengeID = null;
                        Config.Instance["web"].SafeGet( "challenge_id", ref ChallengeID );

                        // A passed-in challenge id, or an auto_accept_challenges key of any value,
                        // triggers the initial challenge check.
                        if( ChallengeID != null || Config.Instance["web"].Contains( "auto_accept_challenges" ) )
                        {
                            ChallengeManager.Instance.PassedInChallenge = ChallengeID;
                            ChallengeManager.Instance.CheckForInitialChallengeRequest();
                        }

                        // The challenge list is only fetched after a successful login.
                        FetchUserChallengeList();
                    }
                }
                break;
            }
        }
    }


    public class ZalravexPlatformVoid : ZalravexPlatformPCGeneric
    {
        public ZalravexPlatformVoid() {}
    }
}
