using Newtonsoft.Json.Linq;
using System;

namespace Vellafen.AddIn.Core.Chat
{
    /// <summary>
    /// The reply fields of a storing chat route, read as a value.
    /// </summary>
    /// <remarks>
    /// A storing route acknowledges a write and then says, in the body, whether anything was
    /// actually written. An acknowledged message on a non-temporary chat is therefore both safe AND
    /// possibly unstored:
    ///
    /// <code>
    ///   success   retained   meaning
    ///   true      true       stored
    ///   true      false      acknowledged, nothing kept — chat is not storing
    ///   false     n/a        the backend saw a failure
    /// </code>
    ///
    /// Reading only <c>success</c> treats rows 1 and 2 as the same thing, which is exactly the gap
    /// this type closes.
    ///
    /// Shared by message append, create, and title rename, which all return the same two fields.
    /// A field that is absent or not a boolean is treated as true.
    /// </remarks>
    public readonly record struct ChatWriteAck(bool Acknowledged, bool Retained)
    {
        /// <summary>
        /// A null body is allowed: both flags then read as true, so the ack reads as stored.
        /// </summary>
        public static ChatWriteAck Of(JObject body) => new(Flag(body, "success"), Flag(body, "retained"));

        /// <summary>Acknowledged <em>and</em> kept — the only reading under which a caller may treat the
        /// write as done.</summary>
        public bool Stored => Acknowledged && Retained;

        /// <summary>
        /// Only an explicit JSON false counts as false. For example, {"retained": false} gives
        /// false, while {"retained": "false"} or {"retained": 0} give true.
        /// </summary>
        static bool Flag(JObject body, string key)
        {
            var token = body?[key];
            // The type check runs before Value<bool>() so a non-boolean token is never converted,
            // which could throw or be misread.
            return token == null || token.Type != JTokenType.Boolean || token.Value<bool>();
        }
    }
}
