/*
 * Pairs a message type string with a LitJson payload and caller-set flags for network broadcast,
 * entity broadcast and error; an empty JSON object stands in when no payload is given.
 */
using System;

using LitJson;

namespace AresInterop
{
  public class Message
  {
    #region Members
    private string _MessageType;
    private JsonData _Data;

    /// <summary>
    /// All three flags start false and change only through their property setters.
    /// </summary>
    private bool _bNetworkBroadcast = false;
    private bool _bEntityBroadcast = false;

    private bool _bIsError = false;
    #endregion

    #region Properties
    public string MessageType { get { return _MessageType; } }
    public JsonData Data { get { return _Data; } }

    public bool IsForNetworkBroadcast
    {
      get { return _bNetworkBroadcast; }
      set { _bNetworkBroadcast = value; }
    }

    public bool IsForEntityBroadcast
    {
      get { return _bEntityBroadcast; }
      set { _bEntityBroadcast = value; }
    }

    public bool IsError
    {
      get { return _bIsError; }
      set { _bIsError = value; }
    }
    #endregion

    #region Construction
    // Payload-free Message
    public Message(string aMessage)
    {
      _MessageType = aMessage;
      _Data = new JsonData( JsonType.Object );
    }

    // Message with JSON payload
    public Message(string aMessage, JsonData aData)
    {
      _MessageType = aMessage;
      _Data = aData;
      if(_Data == null)
        _Data = new JsonData( JsonType.Object );
      // This runs after the null substitution, so only a supplied non-map payload, such as an
      // array, trips it.
      Logger.Assert(_Data.IsObject, "Message data must be passed in as an JSON map object! Given:" + _Data.ToJson());
    }

    // Message where JSON payload is a string.
    private Message(string aMessage, string aData)
    {
      _MessageType = aMessage;
      if(aData != null)
        _Data = JsonMapper.ToObject(aData);
      else
        _Data = new JsonData( JsonType.Object );
    }
    #endregion

    #region Output
    public override string ToString()
    {
      // A payload-free message of type Ping prints as "Message: Ping, {}".
      return String.Format("Message: {0}, {1}", _MessageType, _Data.ToJson());
    }
    #endregion
  }
}
