/*
 * Matches asynchronous server responses to the requests that caused them. SendServerMessage
 * numbers each request, stores it with its callback in a table keyed by base type (the type
 * without "_request") and then by id, and sends it over the web or, in no-net mode, queues a faked
 * response. Listening to all messages, HandleMessage strips "_response" and hands the message to
 * ProcessResponseMessage. That method looks up the stored request by "msg_id", removes it and
 * invokes the callback. Query methods read the same table to report pending work and to estimate
 * coin changes. HandleMessage also reacts to login confirmation and challenge messages, and
 * Initialize creates the single instance.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using LitJson;
using AresInterop;

namespace BelneFen
{
    public class GameDataServerProxy : MessageListener
    {
        /// <summary>
        /// Assigned only by Initialize, and stays null until that runs.
        /// </summary>
        public static GameDataServerProxy s_Instance;

        public string PassedInUserName
        {
            get { return _PassedInUserName; }            
        }

        /// <summary>
        /// The login response types are excluded from the generic routing and match no other
        /// branch, so HandleMessage does nothing with them.
        /// </summary>
        private bool IsLoginMessage(Message msg)
        {
            return (msg.MessageType == "login_response" || msg.MessageType == "steamlogin_response");
        }

        public override void HandleMessage(Message msg)
        {
            Logger.Trace("GameDataServerProxy got: " + msg.MessageType);

            // Replace strips every "_response", so "gainCoins_response" becomes the table key
            // "gainCoins".
            if (msg.MessageType.EndsWith("_response") && !IsLoginMessage(msg))
            {
                var resultType = msg.MessageType.Replace("_response", "");
                ProcessResponseMessage(resultType, msg);
            }
            else
            {
                if (msg.MessageType == "login_confirmation")
                {
                    // IsError is tested first, so on error responses "logged_in" is never read or
                    // cast.
                    if (msg.IsError || !(bool)msg.Data["logged_in"])
                    {
                        OnLoginFailure();
                    }
                    else
                    {
                        // The user name is stored before OnLoginSuccess queues "login_success", so
                        // handlers of that message can read PassedInUserName.
                        msg.Data.SafeGet("user_name", ref _PassedInUserName);
                        OnLoginSuccess();
                    }
                }
                else if (msg.MessageType == "challenge_accepted")
                {
                    string result = null;
                    msg.Data.SafeGet("challenge_id", ref result);
                    ChallengeManager.Instance.PassedInChallenge = result;
                    ChallengeManager.Instance.CheckForInitialChallengeRequest();
                }
                else if (msg.MessageType == "updateField_progress_success")
                {
                    ChallengeManager.Instance.CheckForInitialChallengeRequest();
                }
            }
        }

        /// <summary>
        /// Method for handling responses from the server
        /// </summary>
        /// <param name="asServerMsgType">The message type, without the response suffix ("login")</param>
        /// <param name="responseMsg">The complete response message</param>
        private void ProcessResponseMessage(string asServerMsgType, Message responseMsg)
        {
            // These asserts check what the lookups below rely on: a table for this type and an
            // entry for the response's msg_id.
            Logger.Assert(_OutstandingMessageRequests.ContainsKey(asServerMsgType) && _OutstandingMessageRequests[asServerMsgType] != null && _OutstandingMessageRequests[asServerMsgType].Count > 0, "Could not find a request message to go with response message of type: " + asServerMsgType);
            Logger.Assert(responseMsg.Data.Contains("msg_id") && _OutstandingMessageRequests[asServerMsgType].ContainsKey((int)responseMsg.Data["msg_id"]), "Could not find request message for this response! " + responseMsg.ToString());

            // The id is the one SendServerMessage wrote into the request, which the response
            // carries back.
            int iMsgID = (int)responseMsg.Data["msg_id"];
            var outstandingCallInfo = _OutstandingMessageRequests[asServerMsgType][iMsgID];
            // The entry is removed before the callback runs, so inside the callback
            // HasPendingResponse no longer counts this request.
            _OutstandingMessageRequests[asServerMsgType].Remove(iMsgID);

            // A null callback is allowed; the request is still cleared from the table.
            if (outstandingCallInfo.Response != null)
            {
                outstandingCallInfo.Response(outstandingCallInfo.Message, responseMsg);
            }
        }

        public bool HasPendingResponse(string asMessageType)
        {
            // An existing table that has been emptied by earlier responses also yields false.
            if (_OutstandingMessageRequests.ContainsKey(asMessageType) &&
                _OutstandingMessageRequests[asMessageType].Count > 0)
            {
                return true;
            }

            return false;
        }

        public bool HasPendingUpdateFieldResponse(string asFieldName)
        {
            if (_OutstandingMessageRequests.ContainsKey("updateField"))
            {
                // Matches the "fieldName" of each pending "updateField" request against the given
                // name.
                foreach (var nextServerRequest in _OutstandingMessageRequests["updateField"].Values)
                {
                    if (asFieldName == (string)nextServerRequest.Message.Data["fieldName"])
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a new list of the stored request messages, or an empty list when this type has
        /// never been sent.
        /// </summary>
        public ICollection<Message> GetAllPendingMessagesOfType(string asMsgType)
        {
            if (_OutstandingMessageRequests.ContainsKey(asMsgType))
            {
                List<Message> result = new List<Message>();

                foreach (var callInfo in _OutstandingMessageRequests[asMsgType].Values)
                {
                    result.Add(callInfo.Message);
                }

                return result;
            }

            return new List<Message>();
        }

        /// <summary>
        /// Adds each pending gainCoins "amount" and subtracts each pending purchase's cost. For
        /// example, a pending gain of 50 and a purchase of 2 cards costing 30 each give 50 - 60 =
        /// -10.
        /// </summary>
        public int EstimatePendingCoinChange()
        {
            int iChange = 0;

            if (_OutstandingMessageRequests.ContainsKey("gainCoins"))
            {
                foreach (var nextServerRequest in _OutstandingMessageRequests["gainCoins"].Values)
                {
                    iChange += (int)nextServerRequest.Message.Data["amount"];
                }
            }

            if (_OutstandingMessageRequests.ContainsKey("purchaseItem"))
            {
                foreach (var nextServerRequest in _OutstandingMessageRequests["purchaseItem"].Values)
                {
                    var name = (string)nextServerRequest.Message.Data["itemName"];
                    var changeAmt = 1;
                    // "changeAmount" is optional here and defaults to 1.
                    nextServerRequest.Message.Data.SafeGet("changeAmount", ref changeAmt);
                    var coinChange = CardManager.Instance.GetCardByID(name).CoinCost;
                    iChange -= changeAmt * coinChange;
                }
            }

            return iChange;
        }

        /// <summary>
        /// Adds a request's "changeAmount" to its item's running total; for example, +2 and then -1
        /// for the same item leave 1. Here "changeAmount" is read directly, with no default.
        /// </summary>
        private void PendingCardChangeHelper(ref Dictionary<string, int> PendingCardCountChanges, Message request)
        {
            var name = (string)request.Data["itemName"];
            var changeAmt = (int)request.Data["changeAmount"];

            if (!PendingCardCountChanges.ContainsKey(name))
            {
                PendingCardCountChanges[name] = changeAmt;
            }
            else
            {
                PendingCardCountChanges[name] = (PendingCardCountChanges[name] + changeAmt);
            }
        }

        /// <summary>
        /// What to do when login has succeeded
        /// </summary>
        public void OnLoginSuccess()
        {
            Logger.Log("Login Succeeded!");
            // Records a telemetry data point for the login.
            WebManager.LogDataPoint("login", "", 0, 0, 0);

            // The result is announced as a queued message for other listeners rather than by a
            // direct call.
            Switchboard.QueueMessage(new Message("login_success", null));
        }

        public void OnLoginFailure()
        {
            Logger.Log("Login Failed!");
            Switchboard.QueueMessage(new Message("login_failed", null));
        }

        /// <summary>
        /// Structure for holding on to every server request that we're waiting on a response for
        /// </summary>
        public struct OutstandingCallInfo
        {
            public Message Message;
            /// <summary>
            /// May be null; ProcessResponseMessage then only removes the entry.
            /// </summary>
            public ServerResponse Response;

            public OutstandingCallInfo(Message msg, ServerResponse response)
            {
                this.Message = msg;
                this.Response = response;
            }
        }

        /// <summary>
        /// Method for receiving responses to server requests
        /// </summary>
        /// <param name="aRequest">The original request message</param>
        /// <param name="aResponse">The response message</param>
        public delegate void ServerResponse(Message aRequest, Message aResponse);
        /// <summary>
        /// Post-incremented, so ids start at 0 and are unique across all request types until the
        /// int wraps past int.MaxValue to negative values.
        /// </summary>
        private int _iCurrentMessageID;
        
        public int SendServerMessage(string asMsgType, JsonData aData, ServerResponse aCall)
        {
            return SendServerMessage(new Message(asMsgType, aData), aCall);
        }
        
        // List of all outstanding requests that we are waiting for a response for
        private Dictionary<string, Dictionary<int, OutstandingCallInfo>> _OutstandingMessageRequests = new Dictionary<string, Dictionary<int, OutstandingCallInfo>>();
        private string _PassedInUserName = string.Empty;

        /// <summary>
        /// Sends a server request and registers a method that handles the response
        /// </summary>
        /// <param name="msg">The request message that will be sent</param>
        /// <param name="aCall">The method that will handle the response from the server</param>
        public int SendServerMessage(Message msg, ServerResponse aCall)
        {
            int iMsgID = _iCurrentMessageID++;
            // Writes the id into the caller's data, so that data must be a JSON object.
            msg.Data["msg_id"] = iMsgID;

            Logger.Assert(msg.MessageType.EndsWith("_request"), "Expecting server request message, got " + msg.MessageType);
            // For example, "gainCoins_request" becomes "gainCoins", the same key that
            // HandleMessage derives from "gainCoins_response".
            var resultType = msg.MessageType.Replace("_request", "");

            if (!_OutstandingMessageRequests.ContainsKey(resultType))
            {
                _OutstandingMessageRequests[resultType] = new Dictionary<int, OutstandingCallInfo>();
            }

            // The request is registered before sending, so its response, even a faked one, always
            // finds the entry.
            _OutstandingMessageRequests[resultType][iMsgID] = new OutstandingCallInfo(msg, aCall);

            if (GameConfig.Instance.NO_NET_MODE)
            {                
                // The fake response is queued through Switchboard and reaches HandleMessage later,
                // like a real one.
                CreateFakeResponseMessage(resultType, msg);                
            }
            else
            {
                WebManager.SendWebRequest(msg);
            }

            // Callers can keep this id to tell apart several requests of the same type.
            return iMsgID;
        }

        /// <summary>
        /// Builds an offline response of "&lt;type&gt;_response" that echoes the request's msg_id.
        /// Most known types return only "Success", and a few add fields. Any other type becomes an
        /// error response.
        /// </summary>
        public void CreateFakeResponseMessage(string msgType, Message requestMsg)
        {
            var responseMessageType = msgType + "_response";

            // indicate if this is an error response
            var isError = false;

            // no actual message parsed, but populate with response
            JsonData retVal = new JsonData(JsonType.Object);
            retVal["response"] = "Success";
            retVal["msg_id"] = requestMsg.Data["msg_id"];

            switch (msgType)
            {
                case "updateField":
                case "resetCharacter":
                case "gainCoins":
                case "storeChallenge":
                case "processMail":
                case "fetchDLC":
                case "redeemCode":
                case "fetchChallenge":
                {
                    break;
                }
                case "fetchSavedData":
                {
                    // A "fake_save_data" config entry replaces retVal entirely, so "response" and
                    // "msg_id" are set again afterwards.
                    Config.Instance.SafeGet("fake_save_data", ref retVal);
                    retVal["response"] = "Success";
                    retVal["msg_id"] = requestMsg.Data["msg_id"];

                    if (retVal.Contains("progress") && retVal["progress"].IsObject)
                    {
                        // Object values are turned into JSON text; values that are already strings
                        // are left as they are.
                        retVal["progress"] = retVal["progress"].ToJson(true);
                    }

                    if (retVal.Contains("challenges") && retVal["challenges"].IsObject)
                    {
                        retVal["challenges"] = retVal["challenges"].ToJson(true);
                    }

                    if (retVal.Contains("options") && retVal["options"].IsObject)
                    {
                        retVal["options"] = retVal["options"].ToJson(true);
                    }

                    break;
                }
                case "updateInventory":
                case "purchaseItem":
                {
                    // get info, create stuff
                    var name = (string)requestMsg.Data["itemName"];
                    var changeAmt = 1;
                    requestMsg.Data.SafeGet("changeAmount", ref changeAmt);
                    // Assigned only for purchaseItem, so updateInventory returns just "Success".
                    int currency;

                    if (msgType == "purchaseItem")
                    {
                        var coinChange = CardManager.Instance.GetCardByID(name).CoinCost;
                        // For example, 500 coins minus 2 cards at a cost of 30 each sends back
                        // 440.
                        currency = PlayerProfile.Instance.FossilCoins - changeAmt * coinChange;
                        retVal["coins"] = currency;
                    }

                    retVal["response"] = "Success";
                    break;
                }
                case "currentCoins":
                {
                    // @note function is idempotent, so just return the current value
                    retVal["response"] = PlayerProfile.Instance.FossilCoins;
                    break;
                }
                case "completeChallenge":
                {
                    retVal["response"] = 10;
                    break;
                }
                case "fetchMail":
                {
                    retVal["messages"] = new JsonData(JsonType.Array);
                    break;
                }
                case "fetchChallengeList":
                {
                    retVal["challenges"] = new JsonData(JsonType.Array);
                    break;
                }
                default:
                {
                    // Unknown types become error responses, which HandleErrorMessage will log.
                    isError = true;
                    break;
                }
            }

            var responseMessage = new Message(responseMessageType, retVal);

            if (isError)
            {
                responseMessage.IsError = true;
                // Replaces the "Success" set above.
                responseMessage.Data["response"] = "100 Not available offline!";
            }

            Switchboard.QueueMessage(responseMessage);
        }

        /// <summary>
        /// Returns true when the caller should treat the message as failed, after logging the
        /// reason. "(Unknown error)" is used when no "response" is present, and "1 Feature Not
        /// Implemented" is allowed through when abAllowNotImplemented is set.
        /// </summary>
        public bool HandleErrorMessage(Message aMsg, bool abAllowNotImplemented=false)
        {
            if (aMsg.IsError)
            {
                var errorReason = "(Unknown error)";
                aMsg.Data.SafeGet("response", ref errorReason);

                if (abAllowNotImplemented && errorReason == "1 Feature Not Implemented")
                {
                    return false;
                }

                Logger.Error("Got error message for " + aMsg.MessageType + ": " + errorReason);

                return true;
            }

            // No error
            return false;
        }

        /// <summary>
        /// Create the singleton instance and register it as a listener to all messages.
        /// Does nothing but warn if the instance already exists.
        /// </summary>
        public static void Initialize()
        {
            // A repeated call only warns and keeps the existing instance.
            if (s_Instance != null)
            {
                Logger.Warn("ERROR - Trying to create a second instance of GameDataServerProxy!");
                return;
            }

            s_Instance = MessageListener.CreateListener<GameDataServerProxy>();
            Logger.Assert(s_Instance != null, "Could not init GameDataServerProxy");
            // Listening to every message is what lets responses of any type reach HandleMessage.
            s_Instance.SetAsListenerToAll();
        }

        public static GameDataServerProxy Instance
        {
            get
            {
                // Null until Initialize has run.
                return s_Instance;
            }
        }
    }
}
