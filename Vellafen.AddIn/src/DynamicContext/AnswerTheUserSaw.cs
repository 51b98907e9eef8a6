/*
 * Pairs a parsed agent response with a count of messages.
 */
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

internal sealed record AnswerTheUserSaw(AgentResponseParseResult Parsed, int MessagesThroughIt);
