/*
 * Builds one user turn holding a decoded document attachment and an instruction, sends it to the
 * chat client under the standards-distillation hop, and returns the reply's text parts joined into
 * one trimmed string.
 */
using System;
using System.Windows.Forms;
using Vellafen.AddIn.Utils;
using System.Linq;
using Vellafen.Shared;
using Vellafen.AddIn.Core.DynamicContext;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Auth;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Qa;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;

namespace Vellafen.AddIn.Core.Bridge
{
    public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
    {
        private async Task<string> StandardsDistillAsync(string format, FileAttachment document, string instruction)
        {
            // The output token cap comes from the distillation hop policy, or 8,192 when the
            // policy sets none.
            var request = new ModelTurnRequest
            {
                ModelId = ModelForASideHop(),
                Inference = new ModelInference
                {
                    MaxTokens = HopPolicy.For(ModelHop.StandardsDistillation).OutputTokensOr(8_192),
                },
                Messages = new()
                {
                    new ModelMessage
                    {
                        Role = ModelRole.User,
                        Parts = new()
                        {
                            ModelPart.OfFile(ModelFile.OfDocument(format,
                                "standard",
                                Base64Utils.FromSafeBase64(document.Data))),
                            new ModelPart { Text = instruction },
                        },
                    },
                },
            };

            // Usage recorded during the call is tagged with this hop until the scope is disposed
            // at method exit.
            using var answerHopScope = Usage.UsageRequestContext.EnterModelHop(ModelHop.StandardsDistillation);
            var response = await _bedrockChatClient.CompleteTurnAsync(request).ConfigureAwait(false);
            // A null response, message or part list gives an empty string. Null or whitespace
            // parts are dropped and the rest are joined with no separator, so "A", " ", "B" gives
            // "AB".
            return string.Concat(response?.Message?.Parts?.Select(block => block?.Text)
                .Where(t => !string.IsNullOrWhiteSpace(t)) ?? Enumerable.Empty<string>())
                .Trim();
        }
    }
}
