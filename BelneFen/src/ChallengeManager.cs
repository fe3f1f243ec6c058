/*
 * Keeps the player's challenge state as two JSON trees: a list object whose "to_play",
 * "completed", "attempted" and "dev_challenges" arrays hold challenge IDs, and an info object that
 * maps each ID to its details. An ID handed in from outside is set through PassedInChallenge.
 * CheckForInitialChallengeRequest then starts ProcessNewChallenge, which either finishes at once
 * from info already held or sends "acceptChallenge_request" and finishes in ValidateChallenge.
 * Either way, FinishInitialChallengeRequest queues "processInitialChallenge_success" and clears
 * the ID. Server replies are merged into the info object by LoadChallengeInfo, ReadChallengeList
 * replaces both trees, and AttemptedChallenge moves an ID between the arrays after a play and
 * reports the result. Server callbacks act on the lazily created Instance, not on the object that
 * sent the request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using AresInterop;

namespace BelneFen
{
    public class ChallengeManager
    {
        public const int CHALLENGE_VERSION_NUMBER = 1;
        /// <summary>
        /// Challenge ID handed in from outside; while it is non-null an initial challenge request
        /// is pending, and ProcessNewChallenge or FinishInitialChallengeRequest set it back to
        /// null.
        /// </summary>
        private string _PassedInChallenge = null;
        /// <summary>
        /// Object of ID arrays under "to_play", "completed", "attempted" and "dev_challenges";
        /// CreateMissingChallengeListData adds any absent key, so the list properties below can
        /// index them.
        /// </summary>
        private JsonData _ChallengeListInfo;
        /// <summary>
        /// Maps a challenge ID to the detail object built by LoadChallengeInfo.
        /// </summary>
        private JsonData _ChallengeInfo;

        private static ChallengeManager s_Instance;

        #region Initial Challenge Properties

        public bool WaitingForChallengeData
        {
            get { return _bWaitForInitialChallengeData; }
        }

        public string PassedInChallenge 
        {     
            get { return _PassedInChallenge; }
            set { _PassedInChallenge = value; }
        }

        public bool ProcessingInitialChallengeRequest
        {
            // True until the passed-in ID has been handled, because handling it ends by setting
            // the ID back to null.
            get { return (PassedInChallenge != null); }
        }

        #endregion

        public JsonData ChallengeInfo
        {
            get
            {
                return _ChallengeInfo;
            }
        }

        public IList UnattemptedChallengeList
        {
            // These return the stored arrays themselves, so Insert and Remove on them change the
            // list object directly.
            get { return _ChallengeListInfo["to_play"]; }
        }

        public IList CompletedChallengeList
        {
            get { return _ChallengeListInfo["completed"]; }
        }

        public IList AttemptedChallengeList
        {
            get { return _ChallengeListInfo["attempted"]; }
        }
        
        public JsonData CurrentChallengeInfo
        {
            get
            {
                // Null outside a challenge; inside one, GameState's current challenge ID is the
                // key into the info object.
                if (GameState.Instance.IsChallenge)
                {
                    return _ChallengeInfo[GameState.Instance.CurrentChallenge];
                }
                return null;
            }
        }

        /// <summary>
        /// Starts true so callers wait before CheckForInitialChallengeRequest has run. It is
        /// cleared when no ID was passed in, when challenges are disabled or the ID is already
        /// completed, or by FinishInitialChallengeRequest.
        /// </summary>
        private bool _bWaitForInitialChallengeData = true;
        #region Intilization

        public ChallengeManager()
        {
            // Starts with an empty info object and a list object holding four empty arrays.
            ResetChallengeInfo();
        }


        /// <summary>
        /// Grants each developer challenge whose world and level show progress above zero and that
        /// is not yet given. The ID goes onto "to_play" at once, then
        /// "cheatAcceptChallenge_request" asks the server for its info, and the reply is stored
        /// through LoadChallengeInfo.
        /// </summary>
        public void UpdateDeveloperChallengeStatus()
        {
            // Iterate through all the dev challenges and see if the user should get them.
            foreach (JsonData challenge in _ChallengeListInfo["dev_challenges"])
            {
                string sPropertyWorld = (string)challenge["world"];
                string sPropertyLevel = (string)challenge["level"];

                // Check to see if the user has reached the appropriate level to get the challenge...
                if (PlayerProfile.Instance.GetLevelProgress(sPropertyWorld, sPropertyLevel) > 0)
                {
                    // Check to see if the user has already been given the challenge...
                    string sChallengeID = (string)challenge["id"];

                    if (!HasBeenGivenChallenge(sChallengeID))
                    {
                        // Give them the challenge.
                        AddNewChallenge(sChallengeID);
                        JsonData msgData = new JsonData(JsonType.Object);
                        msgData["challengeID"] = sChallengeID;
                        GameDataServerProxy.Instance.SendServerMessage("cheatAcceptChallenge_request", msgData, new GameDataServerProxy.ServerResponse(delegate(Message aRequest, Message aResponse)
                            {
                                Instance.LoadChallengeInfo(aResponse);
                            }));
                    }
                }
            }
        }

        public void ResetChallengeInfo()
        {
            _ChallengeInfo = new JsonData(JsonType.Object);
            _ChallengeListInfo = null;
            CreateMissingChallengeListData();
        }
        #endregion

        /// <summary>
        /// Run once the passed-in ID is known: with an ID it starts ProcessNewChallenge, and with
        /// none it only clears the wait flag. When cheats are on and the web config holds
        /// "auto_accept_challenges" as a two-number range, e.g. [5, 7], IDs "5", "6" and "7" are
        /// granted and fetched.
        /// </summary>
        public void CheckForInitialChallengeRequest()
        {
            _bWaitForInitialChallengeData = (_PassedInChallenge != null);

            if (_bWaitForInitialChallengeData)
            {
                ProcessNewChallenge();
            }

            #region Automatic Challenge Creation

            // Only create auto-challenges if cheats are enabled.
            if (GameConfig.Instance.CHEATS_ENABLED && Config.Instance["web"].Contains("auto_accept_challenges"))
            {
                JsonData autoAccept = Config.Instance["web"]["auto_accept_challenges"];
                if (autoAccept != null)
                {
                    Logger.Assert(autoAccept.IsArray && autoAccept.Count == 2, "Expecting a range of two numbers for auto_accept_challenges!");
                    int iStartRange = (int)autoAccept[0];
                    int iEndRange = (int)autoAccept[1];

                    AutoAcceptChallenges(iStartRange, iEndRange);
                    // Delete it so we don't keep sending them out!
                    Config.Instance["web"]["auto_accept_challenges"] = null;
                }
            }
            #endregion
        }
        #region Initial Challenge Request

        /// <summary>
        /// Handles the passed-in ID in one of three ways. With challenges disabled or the ID
        /// already completed, it drops the ID and the wait and queues no success message. With its
        /// info already held, it adds the ID to "to_play" and finishes at once. Otherwise it keeps
        /// waiting and asks the server.
        /// </summary>
        public void ProcessNewChallenge()
        {
            // The challenges may be disabled remotely, so we still need ensure that we can get the info for assignments!
            if (!GameConfig.Instance.CHALLENGES_ENABLED)
            {
                _PassedInChallenge = null;
                _bWaitForInitialChallengeData = false;
                return;
            }

            Logger.Assert(Instance.UnattemptedChallengeList != null, "ChallengeList is null");
            Logger.Assert(Instance.ChallengeInfo != null, "ChallengeInfo is null");

            // "just in case" it looks like it is being hacked...
            if (HasCompletedChallenge(_PassedInChallenge))
            {
                _PassedInChallenge = null;
                _bWaitForInitialChallengeData = false;
                return;
            }

            // If the info is already held, nothing is sent. The initial request is finished here
            // the same way ValidateChallenge finishes it.
            if (((IDictionary)Instance.ChallengeInfo).Contains(_PassedInChallenge))
            {
                Logger.Log("Already have challenge!");
                AddNewChallenge(_PassedInChallenge);
                FinishInitialChallengeRequest();
                return;
            }
            
            _bWaitForInitialChallengeData = true;

            JsonData msgData = new JsonData(JsonType.Object);
            // The ID goes out under "cryptChallengeID", while ValidateChallenge checks the reply's
            // "challengeID" field against it.
            msgData["cryptChallengeID"] = _PassedInChallenge;

            GameDataServerProxy.Instance.SendServerMessage("acceptChallenge_request", msgData, new GameDataServerProxy.ServerResponse(delegate(Message aRequest, Message aResponse)
                {
                    // While the initial request still waits, the reply completes it through
                    // ValidateChallenge; once the wait has been cleared, the reply only stores the
                    // info.
                    if (Instance.WaitingForChallengeData)
                    {
                        Instance.ValidateChallenge(aResponse);
                    }
                    else
                    {
                        Instance.LoadChallengeInfo(aResponse);
                    }
                }));
        }

        /// <summary>
        /// Stores the reply's info and, if that succeeds, puts the passed-in ID on "to_play". If
        /// the reply is an error or is the player's own non-developer challenge, the ID is dropped,
        /// so the success message carries a null challenge_id.
        /// </summary>
        public void ValidateChallenge(Message msg)
        {
            if (!msg.IsError)
            {
                Logger.Assert(_PassedInChallenge == (string)msg.Data["challengeID"], "Got challenge info for a different challenge than requested! (" + (string)msg.Data["challengeID"] + ")");
            }

            if (LoadChallengeInfo(msg))
            {
                AddNewChallenge(_PassedInChallenge);
            }
            else
            {
                _PassedInChallenge = null;
            }

            FinishInitialChallengeRequest();
        }

        /// <summary>
        /// Clears the wait and queues "processInitialChallenge_success" with the passed-in ID.
        /// </summary>
        private void FinishInitialChallengeRequest()
        {
            _bWaitForInitialChallengeData = false;

            JsonData data = new JsonData();
            data["challenge_id"] = _PassedInChallenge;
            Switchboard.QueueMessage(new Message("processInitialChallenge_success", data));
            // The ID must stay set until the message above has copied it.
            _PassedInChallenge = null;
        }
        #endregion

        #region Challenge List Methods
        /// <summary>
        /// Builds a detail object from one server challenge entry and stores it under the entry's
        /// challengeID. A "data" value sent as a JSON string is parsed first. Returns false without
        /// storing anything when "sameUser" is true and "developer_challenge" is 0 or absent.
        /// </summary>
        private bool LoadChallengeInfo(JsonData aData)
        {
            // If the challenge is from the same user and is not a developer challenge, DON'T add it!. We don't want users to cheat!
            bool bSameUser = false;
            int iDeveloper = 0;
            aData.SafeGet("sameUser", ref bSameUser);
            aData.SafeGet("developer_challenge", ref iDeveloper);
            if (bSameUser && iDeveloper == 0)
            {
                return false;
            }

            JsonData challengeData = aData["data"];
            if (challengeData.IsString)
            {
                challengeData = JsonMapper.ToObject((string)challengeData);
            }
            
            Logger.Assert(challengeData.IsObject, "Challenge info wasn't supplied as an object!");
            // Fields are renamed on copy: "name" becomes "challengeName" and "developer_challenge"
            // becomes "developerChallenge", which AttemptedChallenge reads back.
            challengeData["issuerName"] = aData["issuerName"];
            challengeData["challengeName"] = aData["name"];
            challengeData["developerChallenge"] = aData["developer_challenge"];

            if (aData.Contains("awardment_property"))
            {
                challengeData["awardmentProperty"] = aData["awardment_property"];
            }

            // Grab the challengeID
            string sChallengeID = null;
            aData.SafeGet("challengeID", ref sChallengeID);
            Logger.Assert(sChallengeID != null, "Couldn't find a challengeID when fetching challenge info!");

            // Check challenge version.
            int iVersion = 0;
            aData.SafeGet("version", ref iVersion);

            // An entry with an ID already present replaces the stored details.
            ChallengeInfo[sChallengeID] = challengeData;
            return true;
        }

        /// <summary>
        /// HandleErrorMessage returning true means the reply was an error, and the info is then
        /// left untouched.
        /// </summary>
        public bool LoadChallengeInfo(Message fetchChallenge_responseMsg)
        {
            if (GameDataServerProxy.Instance.HandleErrorMessage(fetchChallenge_responseMsg, false))
            {
                return false;
            }

            return LoadChallengeInfo(fetchChallenge_responseMsg.Data);
        }

        /// <summary>
        /// Each entry under "challenges" is loaded on its own; entries refused by the same-user
        /// rule are skipped, and the method still returns true.
        /// </summary>
        public bool LoadChallengeList(Message fetchChallengeList_responseMsg)
        {
            if (GameDataServerProxy.Instance.HandleErrorMessage(fetchChallengeList_responseMsg, false))
            {
                return false;
            }

            JsonData data = fetchChallengeList_responseMsg.Data["challenges"];

            foreach (JsonData challenge in data)
            {
                LoadChallengeInfo(challenge);
            }

            return true;
        }

        /// <summary>
        /// Empties the info object and takes challengesData as the list only if it is a JSON
        /// object. It then adds missing arrays and grants developer challenges from the new list.
        /// The object is kept by reference, so later list changes also show in challengesData.
        /// </summary>
        public void ReadChallengeList(JsonData challengesData)
        {
            _ChallengeInfo = new JsonData(JsonType.Object);
            _ChallengeListInfo = null;

            if (challengesData != null && challengesData.IsObject)
            {
                _ChallengeListInfo = challengesData;
            }

            CreateMissingChallengeListData();

            UpdateDeveloperChallengeStatus();
        }

        /// <summary>
        /// Adds an empty array for each of the four keys that is absent and keeps existing values;
        /// the asserts then check that three of them are arrays.
        /// </summary>
        private void CreateMissingChallengeListData()
        {
            if (_ChallengeListInfo == null)
            {
                _ChallengeListInfo = new JsonData(JsonType.Object);
            }

            if (!_ChallengeListInfo.Contains("to_play"))
            {
                _ChallengeListInfo["to_play"] = new JsonData(JsonType.Array);
            }

            if (!_ChallengeListInfo.Contains("completed"))
            {
                _ChallengeListInfo["completed"] = new JsonData(JsonType.Array);
            }

            if (!_ChallengeListInfo.Contains("attempted"))
            {
                _ChallengeListInfo["attempted"] = new JsonData(JsonType.Array);
            }

            if (!_ChallengeListInfo.Contains("dev_challenges"))
            {
                _ChallengeListInfo["dev_challenges"] = new JsonData(JsonType.Array);
            }

            Logger.Assert(_ChallengeListInfo["to_play"].IsArray, "Challenges list should be passed as an array of challenge ids!");
            Logger.Assert(_ChallengeListInfo["completed"].IsArray, "Completed challenges list should be passed as an array of challenge ids!");
            Logger.Assert(_ChallengeListInfo["attempted"].IsArray, "Attempted challenges list should be passed as an array of challenge ids!");
        }
        #endregion

        #region Automatic Challenge Creation
        /// <summary>
        /// Grants IDs startNum through endNum inclusive as strings. It then sends
        /// "cheatAcceptChallenge_request" for every ID in the range, including ones already held,
        /// and stores each reply's info. With startNum greater than endNum, nothing happens.
        /// </summary>
        public void AutoAcceptChallenges(int startNum, int endNum)
        {
            for (int i = startNum; i <= endNum; ++i)
            {
                // The number becomes a string JsonData because AddNewChallenge refuses IDs that
                // are not strings.
                JsonData challengeID = (JsonData)i.ToString();
                if (!HasBeenGivenChallenge(challengeID))
                {
                    AddNewChallenge(challengeID);
                }
            }

            // Request challenge info for any new challenges...
            for (int i = startNum; i <= endNum; ++i)
            {
                JsonData msgData = new JsonData(JsonType.Object);
                msgData["challengeID"] = i.ToString();
                GameDataServerProxy.Instance.SendServerMessage("cheatAcceptChallenge_request", msgData, new GameDataServerProxy.ServerResponse(delegate(Message aRequest, Message aResponse)
                    {
                        Instance.LoadChallengeInfo(aResponse);
                    }));
            }
        }

        #endregion

        #region Completing Challenges
        /// <summary>
        /// Takes challengeId off "to_play" and updates the other arrays from the play's outcome.
        /// For example, a first-time loss goes to the front of "attempted", and a win on a
        /// challenge attempted before leaves "attempted" and goes to the front of "completed". The
        /// earlier-play and earlier-win flags come from GameState's current challenge.
        /// </summary>
        public void AttemptedChallenge(string challengeId, bool won)
        {
            // If it's in the pending list, remove it!
            JsonData jChallengeId = new JsonData(challengeId);

            if (UnattemptedChallengeList.Contains(jChallengeId))
            {
                UnattemptedChallengeList.Remove(jChallengeId);
            }

            bool bPreviousPlay = HasAttemptedChallenge(GameState.Instance.CurrentChallenge);
            bool bCompletedAlready = HasCompletedChallenge(GameState.Instance.CurrentChallenge);

            if (!bCompletedAlready && !bPreviousPlay && !won)
            {
                // Add it to the "attempted" category?
                AttemptedChallengeList.Insert(0, jChallengeId);
            }
            else if (bPreviousPlay && !bCompletedAlready)
            {
                if (won)
                {
                    AttemptedChallengeList.Remove(jChallengeId);
                }
            }

            if (won && !bCompletedAlready)
            {
                CompletedChallengeList.Insert(0, jChallengeId);
            }

            JsonData msgData = new JsonData(JsonType.Object);
            msgData["challengeID"] = GameState.Instance.CurrentChallenge;
            msgData["won"] = won ? 1 : 0;
            msgData["previousWin"] = bCompletedAlready ? 1 : 0;
            msgData["previousPlay"] = bPreviousPlay ? 1 : 0;
            msgData["userName"] = PlayerProfile.Instance.UserName;
            
            // A challenge's results save nothing: the reward and the level's coins are saved with the answer.
            GameDataServerProxy.Instance.SendServerMessage("completeChallenge_request", msgData, new GameDataServerProxy.ServerResponse(delegate(Message aRequest, Message aResponse)
                {
                    PlayerProfile.Instance.CollectChallengeCompletionReward(aResponse);
                    PlayerProfile.Instance.Persist();
                }));

            Logger.Trace("Sent out completeChallenge_request");

            // This lookup needs info for challengeId to be loaded already. A won developer
            // challenge then sets the profile property named by its "awardmentProperty", if that
            // is present and not empty.
            JsonData info = _ChallengeInfo[challengeId];

            if (won && (int)info["developerChallenge"] != 0)
            {
                string sPropertyName = null;
                info.SafeGet("awardmentProperty", ref sPropertyName);

                if (sPropertyName != null && sPropertyName != String.Empty)
                {
                    PlayerProfile.Instance.SetProperty(sPropertyName);
                }
            }
        }

        #endregion

        #region ChallengeList Information Access Methods

        /// <summary>
        /// Given means present in any of the three play arrays; "dev_challenges" is not searched.
        /// </summary>
        public bool HasBeenGivenChallenge(string challengeID)
        {
            JsonData jChallengeId = new JsonData(challengeID);
            
            return HasBeenGivenChallenge(jChallengeId);
        }

        public bool HasBeenGivenChallenge(JsonData challengeID)
        {
            return UnattemptedChallengeList.Contains(challengeID) || CompletedChallengeList.Contains(challengeID) || AttemptedChallengeList.Contains(challengeID);
        }

        public bool HasAttemptedChallenge(string challengeID)
        {
            JsonData jChallengeId = new JsonData(challengeID);
            return HasAttemptedChallenge(jChallengeId);
        }

        /// <summary>
        /// A completed challenge also counts as attempted.
        /// </summary>
        public bool HasAttemptedChallenge(JsonData challengeID)
        {
            return AttemptedChallengeList.Contains(challengeID) || CompletedChallengeList.Contains(challengeID);
        }

        public bool HasCompletedChallenge(string challengeID)
        {
            return CompletedChallengeList.Contains(new JsonData(challengeID));
        }

        public bool HasCompletedChallenge(JsonData challengeID)
        {
            return CompletedChallengeList.Contains(challengeID);
        }

        /// <summary>
        /// Adds a new challenge to the user's "to_play" list if the user
        /// doesn't already have it.
        /// </summary>
        /// <param name="challengeID"></param>
        /// <returns></returns>
        public bool AddNewChallenge(string challengeID)
        {
            return AddNewChallenge(new JsonData(challengeID));
        }

        /// <summary>
        /// Returns false for a null, non-string or already-given ID. Otherwise it puts the ID at
        /// the front of "to_play" and queues "Platform.PlayerStatusChanged".
        /// </summary>
        public bool AddNewChallenge(JsonData challengeID)
        {
            if (challengeID == null || !challengeID.IsString)
            {
                Logger.Assert(false, "Challenge ID must be a string!");
                return false;
            }
            
            if (HasBeenGivenChallenge(challengeID))
            {
                return false;
            }
            UnattemptedChallengeList.Insert(0, challengeID);

            Switchboard.QueueMessage(new Message("Platform.PlayerStatusChanged"));

            return true;
        }
        #endregion

        /// <summary>
        /// Returns the current ChallengeManager Singleton
        /// </summary>
        public static ChallengeManager Instance
        {
            get
            {
                #region Lazy Constructor
                if (s_Instance == null)
                {
                    s_Instance = new ChallengeManager();
                }
                return s_Instance;
                #endregion
            }
        }
    }
}
