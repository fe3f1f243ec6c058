/*
 * Puts the player's account and save-data backend behind one shared object that listens to every
 * message. Initialize chooses a subclass from the offline_mode setting and the current platform
 * flags, testing Nacl, Steam, iOS, then Windows, and falls back to ZalravexPlatformVoid. The Nacl
 * subclass requests a login. When a login_confirmation succeeds, it loads save data from config or
 * from the game data server, takes up any challenge ID and redeem code, and queues
 * Platform.PlayerStatusChanged. It derives its user state on each read from the login flag and the
 * server proxy's pending responses.
 */
using AresInterop;
using LitJson;
using System;
using BelneFen.GameComponents;
using BelneFen.Panels;

namespace BelneFen.Platforms
{
	public abstract class ZalravexPlatform : MessageListener
	{
		private static ZalravexPlatform s_Instance;

		public abstract bool IsLoggedIn { get; }

		public abstract UserState CurrentUserState { get; }

		public abstract void PreparePlayerInfo();

		public abstract void PersistPlayerField( PlayerField aFieldType, string aName, JsonData aValue, ZalravexPlatform.PersistFailure aOnFailure );

		public abstract void PersistPlayer( JsonData aPlayerData );
		public abstract void PersistOptions( JsonData aOptions );

		public bool IsReady { get { return CurrentUserState == UserState.Ready; } }

		public ZalravexPlatform()
		{
			// Registers for all messages so subclass HandleMessage overrides see every message
			// type.
			SetAsListenerToAll();
		}

		public void AwardAwardment( int id )
		{
			AresPlatform.AwardAwardment( id );
		}

		/// <summary>
		/// Relies on enum order: true for ResettingUser, LoadingChallenge and Ready, and false for
		/// the three earlier states.
		/// </summary>
		public bool HasLoadedSaveData { get { return CurrentUserState > UserState.LoadingSaveData; } }

		public static ZalravexPlatform Instance { get { return s_Instance; } }

		/// <summary>
		/// Offline mode, or a platform matching none of these, falls back to ZalravexPlatformVoid
		/// so Instance is never null afterward.
		/// </summary>
		public static void Initialize()
		{
			bool offlineMode = false;
			Config.Instance.SafeGet( "offline_mode", ref offlineMode );
			if ( !offlineMode )
			{
				// Flags are tested in this order, so a value carrying several flags takes the
				// first match, such as Nacl before Windows.
				if ( ( AresPlatform.GetCurrentPlatform() & PlatformType.Nacl ) != 0 )
				{
					s_Instance = MessageListener.CreateListener<ZalravexPlatformNacl>();
				}
				else if ( ( AresPlatform.GetCurrentPlatform() & PlatformType.Steam ) != 0 )
				{
					s_Instance = MessageListener.CreateListener<ZalravexPlatformSteam>();
				}
				else if ( ( AresPlatform.GetCurrentPlatform() & PlatformType.iOS ) != 0 )
				{
					s_Instance = MessageListener.CreateListener<ZalravexPlatformiOS>();
				}
				else if ( ( AresPlatform.GetCurrentPlatform() & PlatformType.Windows ) != 0 )
				{
					// fake_nacl lets a Windows build run the Nacl implementation.
					bool fakeNacl = false;
					Config.Instance.SafeGet( "fake_nacl", ref fakeNacl );
					if ( fakeNacl )
					{
						s_Instance = MessageListener.CreateListener<ZalravexPlatformNacl>();
					}
					else
					{
						s_Instance = MessageListener.CreateListener<ZalravexPlatformPCGeneric>();
					}
				}
			}

			if ( s_Instance == null )
			{
				s_Instance = MessageListener.CreateListener<ZalravexPlatformVoid>();
			}
		}

		public delegate void PersistFailure( Message aRequest, Message aResponse );

		/// <summary>
		/// Values are ordered, and HasLoadedSaveData compares them numerically, so inserting a
		/// state changes its result.
		/// </summary>
		public enum UserState
		{
			NotLoggedIn = 0,
			LoggedIn = 1,
			LoadingSaveData = 2,
			ResettingUser = 3,
			LoadingChallenge = 4,
			Ready = 5,
		}
	}

	public class ZalravexPlatformNacl : ZalravexPlatform
	{
		private bool _bIsLoggedIn = false;

        public override bool IsLoggedIn { get { return _bIsLoggedIn; } }

		public ZalravexPlatformNacl()
		{
		}
		
		public override UserState CurrentUserState { get { return CheckUserState(); } }

		public override void PreparePlayerInfo()
		{
			WebManager.RequestLogin();
		}

		public override void PersistPlayerField( PlayerField aFieldType, string aName, JsonData aValue, ZalravexPlatform.PersistFailure aOnFailure )
		{
			Logger.Trace("Saving Field: "+aFieldType+" Value: "+aValue.ToJson(true));

			// The failure callback runs only when the proxy reports the response as an error.
			Action<Message, Message> checkPersistResponse = (aRequest, aResponse) =>
			{ if (GameDataServerProxy.Instance.HandleErrorMessage(aResponse)) aOnFailure( aRequest, aResponse ); };

			switch(aFieldType)
			{
			case PlayerField.Coins:
				// Coins go out as a gainCoins_request; the other fields go through
				// updateField_request. Field types not listed send nothing.
				GameDataServerProxy.Instance.SendServerMessage( "gainCoins_request", aValue, new GameDataServerProxy.ServerResponse( checkPersistResponse ) );
				break;
			case PlayerField.StorePurchases:
				UpdateFieldNacl("storePurchases", aValue, checkPersistResponse);
				break;
			case PlayerField.Options:
				UpdateFieldNacl("options", aValue, checkPersistResponse );
				break;
			case PlayerField.Progress:
				UpdateFieldNacl("progress", aValue, checkPersistResponse);
				break;
			}
		}

		public override void PersistOptions( JsonData options )
		{
			UpdateFieldNacl( "options", options, null );
		}

		public void UpdateFieldNacl( string asFieldName, JsonData aData, Action<Message,Message> checkPersistResponse)
		{
			JsonData messageData = new JsonData(JsonType.Object);
			messageData["fieldName"] = asFieldName;
			// The new value travels as a JSON string inside the message rather than as a nested
			// object.
			messageData["newValue"] = aData.ToJson(true);
			GameDataServerProxy.ServerResponse onResponse;
			if ( checkPersistResponse != null )
			{
				onResponse = new GameDataServerProxy.ServerResponse(checkPersistResponse);
			}
			else
			{
				// When no callback is given, as from PersistOptions, responses are received
				// without any error check.
				onResponse = ( aRequest, aResponse ) => { };
			}
			GameDataServerProxy.Instance.SendServerMessage("updateField_request", messageData, onResponse); 
		}

		public override void PersistPlayer( JsonData aPlayerData )
		{
		}

		public void LoginSuccess(Message msg)
		{
			_bIsLoggedIn = true;

			bool useLocalSave = false;
			// use_local_save_data loads the config's save_data right away. Otherwise loading
			// finishes later in HandleSaveDataLoaded.
			Config.Instance.SafeGet( "use_local_save_data", ref useLocalSave );
			if ( useLocalSave )
			{
				LitJson.JsonData saveData = null;
				Config.Instance.SafeGet( "save_data", ref saveData );
				LoadSaveData( saveData );
			}
			else
			{
				GameDataServerProxy.Instance.SendServerMessage( "fetchSavedData_request", null, new GameDataServerProxy.ServerResponse( HandleSaveDataLoaded ) );
			}

			string challengeIDStr = null;
			if ( msg.Data[ "login_data" ].Contains( "challenge_id" ) )
			{
				msg.Data[ "login_data" ].SafeGet( "challenge_id", ref challengeIDStr );
			}
			// Read after the login data, so a challenge_id in the web config replaces the login
			// value when present.
			Config.Instance[ "web" ].SafeGet( "challenge_id", ref challengeIDStr );
			if ( challengeIDStr != null )
			{
				ChallengeManager.Instance.PassedInChallenge = challengeIDStr;
				ChallengeManager.Instance.CheckForInitialChallengeRequest();
			}

			if ( msg.Data[ "login_data" ].Contains( "code" ) )
			{
				WebManager.SendBrowserRequest( new Message( "redeemCode_request", msg.Data[ "login_data" ][ "code" ] ) );
			}

			//Send status updated message
			Switchboard.QueueMessage( new Message( "Platform.PlayerStatusChanged" ) );
		}

		public override void HandleMessage( Message msg )
		{
			switch ( msg.MessageType )
			{
			case "login_confirmation":
				// A failed or negative confirmation requests login again, so requests repeat until
				// one succeeds.
				if ( !msg.IsError && (bool)msg.Data[ "logged_in" ] )
				{
					LoginSuccess( msg );
				}
				else
				{
					WebManager.RequestLogin();
				}
				break;
			case "fetchChallenge_response":
				//Send status updated message
				Switchboard.QueueMessage( new Message( "Platform.PlayerStatusChanged" ) );
				break;
			}
		}

		private delegate void PlayerInfoPersistResponse( Message msg );

		private void LoadSaveData( JsonData aSaveData )
		{
			//If the player is just starting, or the nacl server wasn't able to fetch their data for some other reason, reset save data
			if ( !PlayerProfile.Instance.ReadSaveData( aSaveData ) && !GameDataServerProxy.Instance.HasPendingResponse( "resetCharacter" ) )
			{
				// Skipped while a resetCharacter response is still pending.
				PlayerProfile.Instance.ResetSaveDataToInitialConfiguration();
			}
			// Runs whether the read succeeded or fell back to the initial configuration.
			PlayerProfile.Instance.SelectNextLevel();

			ChallengeManager.Instance.CheckForInitialChallengeRequest();

			//Send status updated message
			Switchboard.QueueMessage( new Message( "Platform.PlayerStatusChanged" ) );
		}

		private void HandleSaveDataLoaded( Message aRequest, Message aResponse )
		{
			LoadSaveData( aResponse.Data );
			string optionsData = null;
			aResponse.Data.SafeGet("options", ref optionsData);
			// Options arrive as a JSON string and are parsed first. When they are absent or empty,
			// the current options are left unchanged.
			if( optionsData != null && optionsData != string.Empty )
			{
				JsonData readOptionsData = JsonMapper.ToObject(optionsData);
				OptionsData.Instance.ReadOptionsData(readOptionsData);
			}
		}

		/// <summary>
		/// Checks run in this order, so with several requests pending the first one listed decides
		/// the state. For example, a pending save-data fetch reports LoadingSaveData even while a
		/// challenge fetch is also pending. LoggedIn is never returned.
		/// </summary>
		private UserState CheckUserState()
		{
			if ( !_bIsLoggedIn )
			{
				return UserState.NotLoggedIn;
			}

			if ( GameDataServerProxy.Instance.HasPendingResponse( "fetchSavedData" ) )
			{
				return UserState.LoadingSaveData;
			}

			if ( GameDataServerProxy.Instance.HasPendingResponse( "resetCharacter" ) )
			{
				return UserState.ResettingUser;
			}

			if ( GameDataServerProxy.Instance.HasPendingResponse( "fetchChallenge" ) )
			{
				return UserState.LoadingChallenge;
			}

			return UserState.Ready;
		}
	}
}
