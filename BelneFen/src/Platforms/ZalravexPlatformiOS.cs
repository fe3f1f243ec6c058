/*
 * Handles iOS player persistence, keeping the whole profile in one JSON save through AresPlatform.
 * PreparePlayerInfo sets the user state to LoadingSaveData, then loads the save into PlayerProfile
 * or resets the profile to its initial configuration. It then sets Ready and queues
 * Platform.PlayerStatusChanged, so listeners see the final state. PersistPlayer writes the whole
 * profile, and PersistOptions saves options separately.
 */
using System;
using AresInterop;
using LitJson;

namespace BelneFen.Platforms
{
    public class ZalravexPlatformiOS : ZalravexPlatform
    {
		protected bool _bIsLoggedIn = false;
		public override bool IsLoggedIn
        {
            get { return true; }
        }
        
        /// <summary>
        /// The state reads as LoggedIn until PreparePlayerInfo runs.
        /// </summary>
        protected ZalravexPlatform.UserState _eUserState = ZalravexPlatform.UserState.LoggedIn;

		public ZalravexPlatformiOS() 
		{
		}

        public override UserState CurrentUserState 
        {
            get 
            {
                return _eUserState;
            }
        }
    
        public override void PreparePlayerInfo()
        {
            _eUserState = ZalravexPlatform.UserState.LoadingSaveData;
            
            string aSaveData = AresPlatform.GetSaveData();
            // A null or empty save counts as no save, so a new player starts from the initial
            // configuration.
            if (aSaveData != null && aSaveData != String.Empty)
            {
                // Malformed save JSON makes JsonMapper throw; the profile is then reset to its
                // initial configuration.
                try
                {
                    JsonData aPlayerData = JsonMapper.ToObject(aSaveData);
                    PlayerProfile.Instance.ReadSaveData(aPlayerData);
                    // The next level is selected only after a save has been read without error.
                    PlayerProfile.Instance.SelectNextLevel();
                }
                catch (JsonException)
                {
                    PlayerProfile.Instance.ResetSaveDataToInitialConfiguration();
                }
            }
            else
            {
                PlayerProfile.Instance.ResetSaveDataToInitialConfiguration();
            }

            // Ready is set on every path, including after a reset.
            _eUserState = ZalravexPlatform.UserState.Ready;
            Switchboard.QueueMessage(new Message("Platform.PlayerStatusChanged"));
        }
        
		public override void PersistPlayer(JsonData aPlayerData)
		{
            Logger.Trace("Saving Everything : " + aPlayerData.ToJson(true));
			AresPlatform.SaveData(aPlayerData.ToJson(true));
		}

		public override void PersistPlayerField( PlayerField aFieldType, string aName, JsonData aValue, PersistFailure aOnFailure )
		{
			// This shouldn't be called on this platform since all player info is persisted in a single save
		}

        public override void PersistOptions(JsonData aOptions)
        {
            AresPlatform.SaveOptionsData(aOptions.ToJson(true));
        }

		public override void HandleMessage(Message msg)
		{
		}
	}
}
