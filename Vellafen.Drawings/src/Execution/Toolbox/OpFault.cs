/*
 * A record holding one fault's code and message, compared by value.
 */
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Execution.Toolbox;

internal sealed record OpFault(string Code, string Message);
