using System.Text.Json;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.AddMate;

/// <summary>
/// Normalises and validates the <c>add_mate</c> tool input.
///
/// Wire schema:
/// <code>
/// { "mateType": "concentric", "entity1Pid": "...", "entity2Pid": "...",
///   "alignment": "aligned" }
/// { "mateType": "angle", "entity1Pid": "...", "entity2Pid": "...", "angleDeg": 30,
///   "maxAngleDeg": 60, "minAngleDeg": 0, "flip": false, "forPositioningOnly": false }
/// { "mateType": "distance", "entity1Pid": "...", "entity2Pid": "...", "distanceMm": 25,
///   "maxDistanceMm": 40, "minDistanceMm": 10, "alignment": "aligned" }
/// { "mateType": "lockedRotation", "component1": "Base", "component2": "Hub" }
/// { "mateType": "coupler", "component1": "Pinion", "component2": "Rack",
///   "rackTravelPerRevolutionMm": 31.42 }
/// { "mateType": "universalJoint", "component1": "Input", "component2": "Output" }
/// </code>
///
/// Every field is optional in the parse. The <see cref="AddMateRequirements"/> check runs once the
/// spec is built and decides whether the mate is encodable as given.
/// </summary>
public static class AddMateInputNormalizer
{
    /// <summary>
    /// Resolves name aliases to one convenience value. Aliases share this vocabulary; direct
    /// SolidWorks integers in the input stay distinct.
    /// </summary>
    private static IReadOnlyDictionary<string, T> Lookup<T>(
        IReadOnlyDictionary<T, string> names,
        params (string Alias, T Value)[] aliases) where T : notnull
    {
        // OrdinalIgnoreCase: aliases written in a different case still resolve.
        Dictionary<string, T> byName = new(StringComparer.OrdinalIgnoreCase);
        // Canonical names are entered first. If two values ever shared a name, the later
        // enumerated entry would win.
        foreach (KeyValuePair<T, string> entry in names)
        {
            byName[entry.Value] = entry.Key;
        }

        // Aliases are written after the canonical names, so an alias spelled like a canonical name
        // replaces that name's mapping.
        foreach ((string alias, T value) in aliases)
        {
            byName[alias] = value;
        }

        // The returned table matches names case-insensitively, but still needs exact spelling
        // after trimming.
        return byName;
    }

    /// <summary>
    /// Canonical spellings of the width modes. These names are exactly the words
    /// <see cref="WidthConstraints"/> accepts, kept in this vocabulary too so a rejected value can
    /// be answered with what would have worked.
    /// </summary>
    public static IReadOnlyCollection<string> WidthConstraintVocabulary =>
        WidthConstraintNames.Values.ToArray();

    /// <summary>
    /// Values missing from the name table fall back to the enum member name, so this never returns
    /// null.
    /// </summary>
    internal static string WidthConstraintName(swMateWidthOptions_e option) =>
        WidthConstraintNames.TryGetValue(option, out string? name) ? name : option.ToString();

    /// <summary>
    /// This has the same fallback as the width names: any enum value not in the table is shown by
    /// its member name.
    /// </summary>
    internal static string SlotConstraintName(swSlotMateConstraintOptions_e option) =>
        SlotConstraintNames.TryGetValue(option, out string? name) ? name : option.ToString();

    /// <summary>
    /// Canonical spellings of the slot modes. These must stay exact: the resolver rejects anything
    /// else, and this list is what a rejected value is answered with.
    /// </summary>
    public static IReadOnlyCollection<string> SlotConstraintVocabulary =>
        SlotConstraintNames.Values.ToArray();

    /// <summary>
    /// Takes the raw wire input and <b>translates it</b>: every accepted spelling of every input is
    /// resolved here, at the boundary, onto an exact lookup table
    /// (<see cref="WidthConstraints"/> / <see cref="SlotConstraints"/>) or a parsed value.
    ///
    /// What still rejects stays rejecting. An unrecognised width or slot mode, or an unrecognised
    /// alignment, is a <c>ValidationFailed</c> naming the accepted set. A missing or unknown mate
    /// type is a <c>PreconditionFailed</c> listing the supported types.
    ///
    /// A zero percent outside the percent modes is treated as unset and left out of the result.
    /// </summary>
    public static (AddMateSpec? Spec, OperationResult? Failure) Parse(string? inputJson)
    {
        // Whitespace-only input is rejected here, before any JSON parse, so the caller gets the
        // list of supported mate types instead of a parser error.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "add_mate received empty input. Required: mateType " +
                $"({MateTypeVocabulary.SupportedList})."));
        }

        // Malformed JSON comes back as the failure built by the shared reader, and no field is
        // read.
        if (!ToolInputDocument.TryParse(inputJson, "add_mate", out JsonDocument? doc, out OperationResult? bad))
        {
            return (null, bad);
        }

        // Every value kept from the document is a string or a number, so nothing read below
        // depends on the document once it is disposed.
        using (doc)
        {
            JsonElement root = doc.RootElement;
            MateTypeDefinition? mateType = null;
            string? unknownMateType = null;
            string? entity1Pid = null;
            string? entity2Pid = null;
            List<string>? entityPids = null;
            string? component1 = null;
            string? component2 = null;
            string? faceRole1 = null;
            string? faceRole2 = null;
            double distanceMm = 0.0;
            double? distanceMmMax = null;
            double? distanceMmMaxMagnitude = null;
            double? distanceMmMin = null;
            double? distanceMmMinMagnitude = null;
            double angleDeg = 0.0;
            double? angleDegMax = null;
            double? angleDegMaxMagnitude = null;
            double? angleDegMin = null;
            double? angleDegMinMagnitude = null;
            // Closest is the default when no alignment key is given, or when a flip key carries a
            // value that gives no direction.
            MateAlignment alignment = MateAlignment.Closest;
            bool forPositioningOnly = false;
            bool lockRotation = false;
            bool flipDimension = false;
            bool reverse = false;
            double? percent = null;
            swMateWidthOptions_e? widthConstraint = null;
            swSlotMateConstraintOptions_e? slotConstraint = null;
            string? unknownWidthConstraint = null;
            string? unknownSlotConstraint = null;

            double? ratioNumerator = null;
            double? ratioDenominator = null;
            double? pinionPitchDiameterMm = null;
            double? rackTravelPerRevolutionMm = null;
            // Hidden synonyms accepted because a model that has never seen this tool reaches
            // for whichever unit word it was trained on first. They are not advertised.
            double? revolutionsPerMm = null;
            double? distancePerRevolutionMm = null;

            // Keys no alias set recognises fall through every branch and are ignored, so an extra
            // field never causes a rejection.
            foreach (JsonProperty prop in root.EnumerateObject())
            {
                string name = prop.Name;

                // The first mate-type key wins, whether it resolved or not. A later key with a
                // mate-type name, such as "type" after "mateType", fails this test, matches no
                // other alias set and is ignored.
                if (mateType is null && unknownMateType is null && MateTypeKeys.Contains(name))
                {
                    // A value that is not an identifier, or is blank, leaves both fields null. A
                    // later mate-type key can then still supply the type.
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out string? mt) &&
                        !string.IsNullOrWhiteSpace(mt))
                    {
                        // A vocabulary miss is recorded for the check below, which names the
                        // supported set, rather than rejected here.
                        if (MateTypeVocabulary.TryResolve(mt, out MateTypeDefinition resolved))
                        {
                            mateType = resolved;
                        }
                        else
                        {
                            // The trimmed word is kept so the failure message can quote back what
                            // was sent.
                            unknownMateType = mt.Trim();
                        }
                    }

                    continue;
                }
                // The entity, component and face-role fields keep the first non-blank value, and
                // repeats are ignored. The numeric, boolean and option fields further down keep
                // the last value instead.
                if (entity1Pid is null && Entity1PidKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out string? e1) &&
                        !string.IsNullOrWhiteSpace(e1))
                    {
                        entity1Pid = e1.Trim();
                    }

                    continue;
                }
                if (entity2Pid is null && Entity2PidKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out string? e2) &&
                        !string.IsNullOrWhiteSpace(e2))
                    {
                        entity2Pid = e2.Trim();
                    }

                    continue;
                }
                if (entityPids is null && EntityPidsKeys.Contains(name))
                {
                    // An empty or unreadable list comes back as null, so a later entity-list key
                    // can still fill it.
                    entityPids = ReadPidList(prop.Value);
                    continue;
                }
                if (component1 is null && Component1Keys.Contains(name))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out string? c1) &&
                        !string.IsNullOrWhiteSpace(c1))
                    {
                        component1 = c1.Trim();
                    }

                    continue;
                }
                if (component2 is null && Component2Keys.Contains(name))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out string? c2) &&
                        !string.IsNullOrWhiteSpace(c2))
                    {
                        component2 = c2.Trim();
                    }

                    continue;
                }
                if (faceRole1 is null && FaceRole1Keys.Contains(name))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out string? r1) &&
                        !string.IsNullOrWhiteSpace(r1))
                    {
                        faceRole1 = r1.Trim();
                    }

                    continue;
                }
                if (faceRole2 is null && FaceRole2Keys.Contains(name))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out string? r2) &&
                        !string.IsNullOrWhiteSpace(r2))
                    {
                        faceRole2 = r2.Trim();
                    }

                    continue;
                }
                // The signed value and the supplied magnitude are read separately. Only the
                // magnitude decides below whether a range is carried at all; the signed value is
                // what goes into the spec.
                if (MaxDistanceKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out double signedMax))
                    {
                        distanceMmMax = signedMax;
                    }

                    // If the signed read succeeds but no magnitude is supplied, the bound is
                    // dropped later, even though it parsed.
                    if (JsonScalarReader.TryReadSuppliedMagnitude(prop.Value, out double magMax))
                    {
                        distanceMmMaxMagnitude = magMax;
                    }

                    continue;
                }
                if (MinDistanceKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out double signedMin))
                    {
                        distanceMmMin = signedMin;
                    }

                    if (JsonScalarReader.TryReadSuppliedMagnitude(prop.Value, out double magMin))
                    {
                        distanceMmMinMagnitude = magMin;
                    }

                    continue;
                }
                if (MaxAngleKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out double signedMax))
                    {
                        angleDegMax = signedMax;
                    }

                    if (JsonScalarReader.TryReadSuppliedMagnitude(prop.Value, out double magMax))
                    {
                        angleDegMaxMagnitude = magMax;
                    }

                    continue;
                }
                if (MinAngleKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out double signedMin))
                    {
                        angleDegMin = signedMin;
                    }

                    if (JsonScalarReader.TryReadSuppliedMagnitude(prop.Value, out double magMin))
                    {
                        angleDegMinMagnitude = magMin;
                    }

                    continue;
                }
                // A repeated distance key overwrites the earlier one, and an unreadable value
                // leaves 0.0 in place.
                if (DistanceKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out double d))
                    {
                        distanceMm = d;
                    }

                    continue;
                }
                if (AngleKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out double a))
                    {
                        angleDeg = a;
                    }

                    continue;
                }
                if (PercentKeys.Contains(name))
                {
                    // A zero here is ambiguous: it is kept only in the percent width or slot modes
                    // and dropped otherwise (see below).
                    if (JsonScalarReader.TryReadDouble(prop.Value, out double pct))
                    {
                        // Both width and slot read the same percent wire key.
                        percent = pct;
                    }

                    continue;
                }
                if (WidthConstraintKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out string? wc) &&
                        !string.IsNullOrWhiteSpace(wc))
                    {
                        // The lookup is case-insensitive and accepts the canonical names plus
                        // "centred" and "distance". For example, "Distance" resolves to the
                        // dimension mode.
                        if (WidthConstraints.TryGetValue(wc.Trim(), out swMateWidthOptions_e resolved))
                        {
                            widthConstraint = resolved;
                        }
                        else
                        {
                            // Recorded for the contract check below, which names the accepted vocabulary.
                            unknownWidthConstraint = wc.Trim();
                        }
                    }

                    continue;
                }
                if (SlotConstraintKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out string? sc) &&
                        !string.IsNullOrWhiteSpace(sc))
                    {
                        // An unknown word is a contract rejection, not a generic constraint conflict.
                        // Recording it lets the check below name the closed slot vocabulary.
                        if (SlotConstraints.TryGetValue(sc.Trim(), out swSlotMateConstraintOptions_e resolved))
                        {
                            slotConstraint = resolved;
                        }
                        else
                        {
                            unknownSlotConstraint = sc.Trim();
                        }
                    }

                    continue;
                }
                if (RatioNumeratorKeys.Contains(name))
                {
                    // The coupler and gear fields keep only the supplied magnitude. A value that
                    // reader declines leaves the field null rather than 0.
                    if (JsonScalarReader.TryReadSuppliedMagnitude(prop.Value, out double rn))
                    {
                        ratioNumerator = rn;
                    }

                    continue;
                }
                if (RatioDenominatorKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadSuppliedMagnitude(prop.Value, out double rd))
                    {
                        ratioDenominator = rd;
                    }

                    continue;
                }
                if (PinionPitchDiameterKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadSuppliedMagnitude(prop.Value, out double pd))
                    {
                        pinionPitchDiameterMm = pd;
                    }

                    continue;
                }
                if (RackTravelKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadSuppliedMagnitude(prop.Value, out double rt))
                    {
                        rackTravelPerRevolutionMm = rt;
                    }

                    continue;
                }
                // These stay in their own fields with no conversion here. For example, 0.1
                // revolutions per mm and 10 mm per revolution arrive as two different fields.
                if (RevolutionsPerMmKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadSuppliedMagnitude(prop.Value, out double rpm))
                    {
                        revolutionsPerMm = rpm;
                    }

                    continue;
                }
                if (DistancePerRevolutionKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadSuppliedMagnitude(prop.Value, out double dpr))
                    {
                        distancePerRevolutionMm = dpr;
                    }

                    continue;
                }

                if (MateAlignmentReader.Keys.Contains(name))
                {
                    // An unrecognised alignment returns at once, before the width, slot and
                    // mate-type checks. So it is reported even when the mate type is also missing.
                    switch (MateAlignmentReader.Read(prop.Value, out MateAlignment parsed, out string? literal))
                    {
                        case MateAlignmentReader.Reading.Supplied:
                        {
                            alignment = parsed;
                            break;
                        }
                        case MateAlignmentReader.Reading.Unrecognised:
                        {
                            return (null, OperationResult.ValidationFailed(
                                $"add_mate '{name}'=\"{literal}\" is not a recognised alignment. " +
                                "Accepted: \"closest\" (the default — SolidWorks picks the feasible side), " +
                                "\"aligned\", or \"antiAligned\"."));
                        }
                    }

                    // A missing or null alignment value leaves the current alignment unchanged.
                    continue;
                }
                if (MateAlignmentReader.FlipKeys.Contains(name))
                {
                    // A boolean 'Flip'.
                    alignment = MateAlignmentReader.FromFlip(prop.Value) ?? alignment;
                    continue;
                }

                if (FlipDimensionKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadBool(prop.Value, out bool fd))
                    {
                        flipDimension = fd;
                    }

                    continue;
                }

                if (LockRotationKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadBool(prop.Value, out bool lr))
                    {
                        lockRotation = lr;
                    }

                    continue;
                }

                if (ReverseKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadBool(prop.Value, out bool rev))
                    {
                        reverse = rev;
                    }

                    continue;
                }

                // This is the last branch, so it needs no continue. A non-boolean value is ignored
                // and leaves positioning-only false.
                if (PositioningOnlyKeys.Contains(name) &&
                    JsonScalarReader.TryReadBool(prop.Value, out bool p))
                {
                    forPositioningOnly = p;
                }
            }

            // Failures are reported in a fixed order: width mode, then slot mode, then mate type.
            // Only the first one applies is returned.
            if (unknownWidthConstraint is not null)
            {
                return (null, OperationResult.ValidationFailed(
                    $"add_mate widthConstraint=\"{unknownWidthConstraint}\" is not recognised. " +
                    $"Use one of: {string.Join(", ", WidthConstraintVocabulary)}."));
            }

            if (unknownSlotConstraint is not null)
            {
                return (null, OperationResult.ValidationFailed(
                    $"add_mate slotConstraint=\"{unknownSlotConstraint}\" is not recognised. " +
                    $"Use one of: {string.Join(", ", SlotConstraintVocabulary)}."));
            }

            // No mateType at all is not the same mistake as a mateType this tool does not implement, and
            // answering the two with one restated menu was hiding it from anyone weighing whether to retry.
            if (mateType is null)
            {
                return (null, unknownMateType is null
                    ? OperationResult.PreconditionFailed(
                        "add_mate requires 'mateType' — none was provided, and guessing a mate type " +
                        $"creates wrong constraints. Supported: {MateTypeVocabulary.SupportedList}.",
                        "State the mate intent explicitly, e.g. add_mate(mateType='concentric', ...) for a shaft in a hole, " +
                        "or mateType='coincident' for two flush faces.")
                    : OperationResult.PreconditionFailed(
                        $"add_mate: unknown mateType '{unknownMateType}'. " +
                        $"Supported types: {MateTypeVocabulary.SupportedList}.",
                        $"Use one of the supported mate types. Aliases: {MateTypeVocabulary.AliasList}."));
            }

            // A zero percent outside the percent width and slot modes is the unset default, so it is
            // dropped rather than handed on.
            bool percentIsDefault = percent is 0.0 &&
                widthConstraint != swMateWidthOptions_e.swMateWidthPercent &&
                slotConstraint != swSlotMateConstraintOptions_e.swSlotMateConstraintPercent;
            // A null percent stays null.
            double? percentRange = percentIsDefault ? null : percent;

            // A range is carried only when a magnitude was supplied for either of its ends; the spec
            // then receives the signed values of both ends.
            bool distanceFit = distanceMmMinMagnitude is not null || distanceMmMaxMagnitude is not null;
            double? maxDistance = distanceFit ? distanceMmMax : null;
            double? minDistance = distanceFit ? distanceMmMin : null;
            // Angles follow the same rule as distances: either end supplying a magnitude carries
            // both signed ends.
            bool angleFit = angleDegMinMagnitude is not null || angleDegMaxMagnitude is not null;
            double? maxAngle = angleFit ? angleDegMax : null;
            double? minAngle = angleFit ? angleDegMin : null;

            AddMateSpec spec = new()
            {
                MateType = mateType.WireName,
                Entity1Pid = entity1Pid,
                Entity2Pid = entity2Pid,
                EntityPids = entityPids,
                Component1 = component1,
                Component2 = component2,
                FaceRole1 = faceRole1,
                FaceRole2 = faceRole2,
                DistanceMm = distanceMm,
                MaxDistanceMm = maxDistance,
                MinDistanceMm = minDistance,
                AngleDeg = angleDeg,
                MaxAngleDeg = maxAngle,
                MinAngleDeg = minAngle,
                Alignment = alignment,
                ForPositioningOnly = forPositioningOnly,
                LockRotation = lockRotation,
                FlipDimension = flipDimension,
                Reverse = reverse,
                Percent = percentRange,
                WidthConstraint = widthConstraint,
                SlotConstraint = slotConstraint,
                RatioNumerator = ratioNumerator,
                RatioDenominator = ratioDenominator,
                PinionPitchDiameterMm = pinionPitchDiameterMm,
                RackTravelPerRevolutionMm = rackTravelPerRevolutionMm,
                RevolutionsPerMm = revolutionsPerMm,
                DistancePerRevolutionMm = distancePerRevolutionMm,
            };

            // Post-parse semantic checks. Returns the precondition failure, or null when the mate is
            // encodable as given.
            OperationResult? requirementFailure = AddMateRequirements.Check(spec, mateType);
            if (requirementFailure is not null)
            {
                return (null, requirementFailure);
            }

            return (spec, null);
        }
    }

    /// <summary>
    /// Reads entity references as a JSON array (split into elements) or a delimited string.
    /// </summary>
    private static List<string>? ReadPidList(JsonElement value)
    {
        // Items and parts are appended in input order. Duplicates are kept.
        List<string> pids = new();
        JsonScalarReader.UnwrapJsonContainer<bool>(value, default(JsonDocumentOptions), element =>
        {
            // Array items that read as null or empty are skipped, and the rest are trimmed.
            if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in element.EnumerateArray())
                {
                    string? text = JsonScalarReader.ReadString(item);
                    if (!string.IsNullOrEmpty(text))
                    {
                        pids.Add(text.Trim());
                    }
                }

                return true;
            }

            // Accept a JSON string array OR a single delimited string.
            string? raw = JsonScalarReader.ReadString(element);
            if (!string.IsNullOrEmpty(raw))
            {
                foreach (string part in JsonScalarReader.SplitSeparatedNames(raw))
                {
                    pids.Add(part);
                }
            }

            return true;
        });

        // An empty result becomes null, so the spec never holds an empty entity list.
        return pids.Count == 0 ? null : pids;
    }

    /// <summary>
    /// All the key sets below compare ignoring case. For example, "MateType" and "MATETYPE" both
    /// match "matetype".
    /// </summary>
    private static readonly HashSet<string> MateTypeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "matetype", "mate_type", "type", "mate", "constraint", "constrainttype", "constraint_type",
    };

    private static readonly HashSet<string> Entity1PidKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "entity1", "entity1pid", "entity1_pid", "face1", "face1pid", "face1_pid", "entity1id", "entity1_id",
    };
    private static readonly HashSet<string> Entity2PidKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "entity2", "entity2pid", "entity2_pid", "face2", "face2pid", "face2_pid", "entity2id", "entity2_id",
    };
    private static readonly HashSet<string> EntityPidsKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "entitypids", "entity_pids", "entities", "entitypidlist", "pids", "facepids",
    };
    private static readonly HashSet<string> Component1Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        "component1", "component1name", "component1path", "comp1", "part1", "componentpath1",
    };
    private static readonly HashSet<string> Component2Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        "component2", "component2name", "component2path", "comp2", "part2", "componentpath2",
    };
    private static readonly HashSet<string> FaceRole1Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        "facerole1", "role1", "face1role", "faceroleone",
    };
    private static readonly HashSet<string> FaceRole2Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        "facerole2", "role2", "face2role", "faceroletwo",
    };

    private static readonly IReadOnlySet<string> DistanceKeys = InputAliases.DistanceMm;

    // Alias spellings for the upper bound of an acceptable range, with camelCase / snake_case
    // variants.
    private static readonly HashSet<string> MaxDistanceKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "maxdistancemm", "max_distance_mm", "maxdistance", "max_distance",
        "upperlimitmm", "upper_limit_mm", "upperlimit",
    };

    private static readonly HashSet<string> MinDistanceKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "mindistancemm", "min_distance_mm", "mindistance", "min_distance",
        "lowerlimitmm", "lower_limit_mm", "lowerlimit",
    };

    private static readonly IReadOnlySet<string> AngleKeys = InputAliases.AngleDeg;

    private static readonly HashSet<string> MaxAngleKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "maxangledeg", "max_angle_deg", "maxangle", "max_angle",
    };

    private static readonly HashSet<string> MinAngleKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "minangledeg", "min_angle_deg", "minangle", "min_angle",
    };

    /// <summary>
    /// "temporary" maps onto the same boolean as the explicit names, so any of these keys set the
    /// positioning-only flag.
    /// </summary>
    private static readonly HashSet<string> PositioningOnlyKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "forpositioningonly", "for_positioning_only", "positioningonly", "positioning_only",
        // A model whose training data names this "temporary" still states its intent: bind now,
        // undo later. Accepting the word keeps it from degrading to the persistent default.
        "temporary",
    };

    private static readonly HashSet<string> LockRotationKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "lockrotation", "lock_rotation",
    };

    private static readonly HashSet<string> ReverseKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "reversedirection", "reverse_direction", "reversecoupling", "reverse_coupling",
    };

    // The aliases are accepted
    // because a model that has never read this tool's description reaches for the direction it was
    // trained on first, and refusing that guess costs a turn to ask a question with an obvious answer.
    private static readonly HashSet<string> FlipDimensionKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "flipdimension", "flip_dimension", "flipdirection", "flip_direction",
    };

    private static readonly HashSet<string> PercentKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "percent", "percentage", "percentdistance", "percentfromend",
    };

    private static readonly HashSet<string> WidthConstraintKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "widthconstraint", "width_constraint", "widthoption",
    };

    private static readonly HashSet<string> SlotConstraintKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "slotconstraint", "slot_constraint", "slotoption",
    };

    private static readonly HashSet<string> RatioNumeratorKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "rationumerator", "ratio_numerator", "gearrationumerator", "gear_ratio_numerator",
        "couplerrationumerator", "coupler_ratio_numerator",
    };

    private static readonly HashSet<string> RatioDenominatorKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "ratiodenominator", "ratio_denominator", "gearratiodenominator", "gear_ratio_denominator",
        "couplerratiodenominator", "coupler_ratio_denominator",
    };

    private static readonly HashSet<string> PinionPitchDiameterKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "pinionpitchdiametermm", "pinion_pitch_diameter_mm", "pinionpitchdiameter", "pitchdiametermm",
    };

    private static readonly HashSet<string> RackTravelKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "racktravelperrevolutionmm", "rack_travel_per_revolution_mm", "racktravelperrevolution",
    };

    // Hidden synonyms for the coupling rate in other units, kept apart from
    // RackTravelPerRevolutionMm.
    private static readonly HashSet<string> RevolutionsPerMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "revolutionspermm", "revolutions_per_mm", "revolutionsperunitlength",
    };

    private static readonly HashSet<string> DistancePerRevolutionKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        // A screw is specified by its pitch and its lead, so a model reaches for those words
        // before it knows this tool wants a distance per turn.
        "distanceperrevolutionmm", "distance_per_revolution_mm", "distanceperrevolution", "leadmm",
        "pitchmm",
    };

    /// <summary>
    /// Canonical spellings of the width modes together with the values SolidWorks reports them
    /// under (<c>swMateWidthOptions_e</c>). These names are exactly the words
    /// <see cref="WidthConstraints"/> accepts, kept in this vocabulary too so a rejected value can
    /// be answered with what would have worked.
    /// </summary>
    private static readonly IReadOnlyDictionary<swMateWidthOptions_e, string> WidthConstraintNames =
        new Dictionary<swMateWidthOptions_e, string>
        {
            [swMateWidthOptions_e.swMateWidthCentered] = "centered",
            [swMateWidthOptions_e.swMateWidthFree] = "free",
            [swMateWidthOptions_e.swMateWidthDimension] = "dimension",
            [swMateWidthOptions_e.swMateWidthPercent] = "percent",
        };

    /// <summary>
    /// Canonical spellings of the slot modes together with the values SolidWorks reports them
    /// under (<c>swSlotMateConstraintOptions_e</c>). These must stay exact: the word resolver
    /// rejects anything else, and this list is what a rejected value is answered with.
    /// </summary>
    private static readonly IReadOnlyDictionary<swSlotMateConstraintOptions_e, string> SlotConstraintNames =
        new Dictionary<swSlotMateConstraintOptions_e, string>
        {
            [swSlotMateConstraintOptions_e.swSlotMateConstraintFree] = "free",
            [swSlotMateConstraintOptions_e.swSlotMateConstraintCentered] = "centered",
            [swSlotMateConstraintOptions_e.swSlotMateConstraintDistance] = "distance",
            [swSlotMateConstraintOptions_e.swSlotMateConstraintPercent] = "percent",
        };

    /// <summary>
    /// "distance" is an alias here for the width dimension mode, while the slot table uses it for
    /// its own distance mode. The same word therefore resolves differently by key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, swMateWidthOptions_e> WidthConstraints =
        Lookup(
            WidthConstraintNames,
            // "centred" is accepted as a spelling of "centered", and "distance" as a word for the
            // dimension mode.
            ("centred", swMateWidthOptions_e.swMateWidthCentered),
            ("distance", swMateWidthOptions_e.swMateWidthDimension));

    /// <summary>
    /// Slot aliases add only "centred". Everything else must be one of the four canonical words.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, swSlotMateConstraintOptions_e> SlotConstraints =
        Lookup(SlotConstraintNames, ("centred", swSlotMateConstraintOptions_e.swSlotMateConstraintCentered));
}
