// Stand-in for the Ares engine's LitJson: what JsonMapper throws for malformed JSON text.
using System;

namespace LitJson
{
    public class JsonException : Exception
    {
        public JsonException(string aMessage, Exception aInner) : base(aMessage, aInner)
        {
        }
    }
}
