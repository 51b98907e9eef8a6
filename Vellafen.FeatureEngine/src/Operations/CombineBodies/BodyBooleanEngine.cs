using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.CombineBodies;

/// <summary>
/// Performs one body-to-body boolean through SolidWorks' own parametric
/// feature.
///
/// <para>
/// Every operand set reduces to <see cref="IFeatureManager.InsertCombineFeature"/>
/// handed the target plus object operands. Nothing is rebuilt by hand:
/// SolidWorks fuses bodies that overlap in volume and refuses ones that merely
/// touch (a non-manifold solid is rejected), so the contract names that
/// geometric requirement rather than promising more than the modeller will
/// deliver.
/// </para>
///
/// <para>
/// Needs no sketch, axis or plane and never opens a sketch session.
/// </para>
/// </summary>
internal static class BodyBooleanEngine
{
    /// <summary>
    /// Runs <paramref name="operation"/> over the named bodies and reports the
    /// resulting feature, if any. Never throws for a refusal SolidWorks
    /// reports; the outcome says what it did and why.
    /// </summary>
    public static BodyBooleanOutcome Run(
        IModelDoc2 doc,
        CombineOperation operation,
        string? mainName,
        IReadOnlyList<(string Name, IBody2 Body)> tools)
    {
        // Counted before any check so every refusal can report an unchanged count.
        var before = SolidBodies(doc).Count;

        // The plan decides main and tool names from the operation; names are read from the tools,
        // but the body objects passed in are never used.
        var plan = CombineOperandPlan.For(
            operation,
            mainName,
            tools.Select(t => t.Name).ToList());
        // Refused here, before reading the part again or touching the selection.
        if (!plan.HasEnoughBodies)
        {
            return BodyBooleanOutcome.Failed(
                $"combine_bodies({Verb(operation)}): fewer than " +
                "2 distinct bodies were resolved, so there " +
                "is nothing to combine.",
                "Pass at least two distinct body names, or call list_bodies to see what the part has.",
                before);
        }

        // Re-read from the live part because a body object may have been replaced since the caller
        // resolved it; lookups ignore case, and a later body wins when two share a name.
        var byName = BodiesByName(doc);
        // Only the first absent name is reported, even when several are gone.
        var missing = Missing(plan, byName);
        if (missing is not null)
        {
            return BodyBooleanOutcome.Failed(
                $"combine_bodies({Verb(operation)}): the body '{missing}' is no longer in the part.",
                "Call list_bodies and pass a name it reports.",
                before);
        }

        // Add has no main body, so the feature receives null as its target.
        IBody2? mainBody = plan.MainBodyName is not null ? byName[plan.MainBodyName] : null;
        var toolBodies = plan.ToolBodyNames.Select(n => (Body2)byName[n]).ToArray();
        var operandNames = plan.ParticipatingNames.ToList();

        // InsertCombineFeature acts on the body the feature is given as its
        // target, so nothing may be selected when it is called.
        doc.ClearSelection2(true);
        // The catch and the null check below both end in a refusal, and the finally block clears
        // the selection on either path.
        IFeature? feature;
        try
        {
            feature = ((IFeatureManager)doc.FeatureManager).InsertCombineFeature(
                (int)operation,
                (Body2)mainBody,
                toolBodies);
        }
        catch (Exception ex)
        {
            return BodyBooleanOutcome.Failed(
                $"combine_bodies({Verb(operation)}): InsertCombineFeature threw — {ex.Message}",
                "Call list_bodies to confirm the body names, and rebuild_model if the part has errors.",
                before);
        }
        finally
        {
            // A picked sketch or axis left selected would otherwise be absorbed
            // by the NEXT feature this part creates. The tools never select
            // anything, so whatever is here now is debris from the call.
            doc.ClearSelection2(true);
        }

        // A null feature is how SolidWorks reports a refused boolean; no exception reaches here.
        if (feature is null)
        {
            return BodyBooleanOutcome.Failed(DescribeRefusal(operation, operandNames), ResolveRefusal(operation), before);
        }

        // Rebuilt before reading names and bodies back, so the survivors reflect the new feature.
        Base.RebuildDeferral.RebuildForReadBack(doc);

        var createdName = Rename(doc, feature, operation);
        var afterBodies = SolidBodies(doc);
        // Unnamed bodies fall under the empty string, matching how the lookup map keys them.
        var survivors = new HashSet<string>(
            afterBodies.Select(b => b.Name ?? string.Empty),
            StringComparer.OrdinalIgnoreCase);

        // An operand counts as consumed when no surviving body carries its name; a body that kept
        // its name counts as untouched even though the feature changed it.
        var consumed = operandNames.Where(n => !survivors.Contains(n)).ToList();
        var untouched = operandNames.Where(survivors.Contains).ToList();

        return new BodyBooleanOutcome(
            Success: true,
            CreatedFeatures: new[] { createdName },
            ConsumedBodies: consumed,
            UntouchedTools: untouched,
            SolidBodiesBefore: before,
            SolidBodiesAfter: afterBodies.Count);
    }

    /// <summary>
    /// Built from solid bodies only, so a sheet body's name is reported as missing.
    /// </summary>
    private static Dictionary<string, IBody2> BodiesByName(IModelDoc2 doc)
    {
        var map = new Dictionary<string, IBody2>(StringComparer.OrdinalIgnoreCase);
        foreach (var body in SolidBodies(doc))
        {
            map[body.Name ?? string.Empty] = body;
        }
        return map;
    }

    private static string? Missing(CombineOperandPlan plan, IReadOnlyDictionary<string, IBody2> byName)
    {
        return plan.ParticipatingNames.FirstOrDefault(name => !byName.ContainsKey(name));
    }

    /// <summary>
    /// Names the feature after its role. The name is SolidWorks' to give and
    /// may need adjusting around a collision, but it is always verified
    /// against the live tree rather than trusted.
    /// </summary>
    private static string Rename(IModelDoc2 doc, IFeature feature, CombineOperation operation)
    {
        // The new feature is left out of the taken set so its own current name never blocks a
        // candidate.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var existing = doc.FirstFeature() as IFeature; existing is not null; existing = existing.GetNextFeature() as IFeature)
        {
            if (!ReferenceEquals(existing, feature))
            {
                taken.Add(existing.Name);
            }
        }

        var role = operation switch
        {
            CombineOperation.Subtract => "Subtract",
            CombineOperation.Add => "Combine",
            _ => "Common",
        };

        // Tries Combine1, Combine2 and so on up to 999; past that the feature keeps the name
        // SolidWorks gave it.
        for (var n = 1; n < 1000; n++)
        {
            var candidate = role + n.ToString();
            if (taken.Contains(candidate))
            {
                continue;
            }

            // A rejected rename is not retried with the next number; whatever name the feature now
            // has is returned.
            try
            {
                feature.Name = candidate;
                // Read back rather than returning the candidate, since SolidWorks may adjust the
                // name.
                return feature.Name;
            }
            catch (Exception)
            {
                return feature.Name;
            }
        }

        return feature.Name;
    }

    /// <summary>
    /// Every solid body of the part, hidden ones included. Sheet bodies are
    /// excluded. Any other document type, or a failed read, yields no bodies.
    /// </summary>
    private static IReadOnlyList<IBody2> SolidBodies(IModelDoc2 doc)
    {
        // Reading bodies from a document that is not a part, or one mid-failure, yields an empty
        // list instead of an exception.
        try
        {
            if (doc is IPartDoc part && part.GetBodies2((int)swBodyType_e.swSolidBody, false) is object[] bodies)
            {
                return bodies.OfType<IBody2>().ToList();
            }

            return new List<IBody2>();
        }
        catch (Exception)
        {
            return Array.Empty<IBody2>();
        }
    }

    /// <summary>
    /// Short verb shown inside each refusal message, matching the operation values in the tool
    /// schema.
    /// </summary>
    private static string Verb(CombineOperation operation) => operation switch
    {
        CombineOperation.Subtract => "subtract",
        CombineOperation.Add => "add",
        _ => "common",
    };

    /// <summary>
    /// Names what was actually asked for. "A common needs a shared volume"
    /// is useless when the caller chose add, so the operand count and kind
    /// are part of the message.
    /// </summary>
    private static string DescribeRefusal(CombineOperation operation, IReadOnlyList<string> operandNames)
    {
        // With no resolved names, the message falls back to a generic subject so it still reads as
        // a sentence.
        var subject = operandNames.Count > 0
            ? string.Join(", ", operandNames)
            : "the selected bodies";

        return operation switch
        {
            CombineOperation.Common =>
                $"combine_bodies(common): SolidWorks produced no Combine feature from {subject}. " +
                "A common needs a shared volume between every body in the set.",
            CombineOperation.Add =>
                $"combine_bodies(add): SolidWorks produced no Combine feature from {subject}. " +
                "An add fuses bodies that overlap in VOLUME; it refuses the whole operation if any " +
                "one of them does not reach the others, so one stray body blocks the rest.",
            _ =>
                $"combine_bodies(subtract): SolidWorks produced no Combine feature from {subject}. " +
                "A subtract needs the tool bodies to reach into the main body.",
        };
    }

    /// <summary>
    /// Add and common share advice because both need every body to overlap in volume; subtract
    /// advice also checks which body was passed as main.
    /// </summary>
    private static string ResolveRefusal(CombineOperation operation) => operation switch
    {
        CombineOperation.Common or CombineOperation.Add =>
            "get_body_topology reports each body's box — move or extend them until they overlap in volume, not just at a " +
            "face. Combine only the bodies that already touch, then combine the rest separately.",
        _ =>
            "get_body_topology reports each body's box — check that the tool bodies actually " +
            "intrude into the main body, and that you passed the body you want KEPT as mainBodyName.",
    };
}
