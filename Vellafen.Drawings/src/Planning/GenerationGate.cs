using System;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Session;
using C = Vellafen.Drawings.Contracts.Standard.RuleScopes;

namespace Vellafen.Drawings.Planning;

/// <summary>
///   The one ask and one style a run waits on — resolved through the chat scope when one was supplied,
///   otherwise against the active standard.
/// </summary>
public static class GenerationGate
{
   /// <summary>
   ///   Resolves the one blocking ask and <see cref="AssemblyStyle"/> for a model against one fixed standard,
   ///   going to the chat when one is supplied.
   /// </summary>
   public static GenerationChoice Choose(ModelToDraw model, ActiveStandardReferences standard, DrawingChatScope chat, DrawingRequest request,
      DrawingStandardAsking asking)
   {
      // Chat may be null and selects the other branch, so only the model and standard are
      // required.
      ArgumentNullException.ThrowIfNull(model);
      ArgumentNullException.ThrowIfNull(standard);

      // The style is resolved first because its part type, not the raw guess, is what the standard
      // choice is asked about.
      AssemblyStyle style = StyleOf(model, standard, chat, request);
      string partType = style.PartType;

      // With a chat the choice comes from the chat's own standard; otherwise from the active
      // standard, with references checked against what it learned.
      DrawingStandardChoice choice = chat is not null
         ? PlanningStandard.ChooseInChat(chat, partType, model.FileName, model.Evidence, asking, model.Hint)
         : DrawingStandardAskPolicy.Choose(standard.StandardId, partType, model.FileName, model.Evidence, standard.ByPartType, standard.Family,
              asking, model.Hint, c => Learned(standard, c));
      // Both the choice and the style share the one part type, so a run never asks about one type
      // and draws another.
      return new GenerationChoice(choice, style);
   }

   /// <summary>
   ///   The style a model is drawn in, with the assembly roles taken from the chat's standard when a chat is
   ///   supplied and otherwise from the active standard.
   /// </summary>
   private static AssemblyStyle StyleOf(ModelToDraw model, ActiveStandardReferences standard, DrawingChatScope chat, DrawingRequest request)
      => AssemblyDrawingStyle.StyleToDraw(
            C.ForPartType(model.PartTypeGuess) ?? DrawingPartTypes.Normalize(model.PartTypeGuess), request, model.StoredReferences, model.FileName,
            () => chat is null
               ? StandardAssemblyRoles.Of(standard.ByPartType, candidate => Learned(standard, candidate))
               : StandardAssemblyRoles.Of(chat.Standard));

   /// <summary>
   ///   Whether the learned standard holds a reference candidate.
   /// </summary>
   private static bool Learned(ActiveStandardReferences standard, ReferenceCandidate candidate) => LearnedReferences.Holds(standard.Learned, candidate);
}
