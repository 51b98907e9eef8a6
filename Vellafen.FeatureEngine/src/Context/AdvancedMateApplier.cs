using System;
using System.Collections.Generic;
using System.Linq;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context
{
    /// <summary>
    /// Creates the mates whose inputs are more than two entities or more than a plane
    /// plus a face — width, symmetric, gear and the rest — and verifies the mates that
    /// have no SolidWorks creator at all.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The interface member that creates a mate taking an arbitrary number of entity
    /// pairs — <i>IAssemblyDoc::AddMate(5)</i> — returns void and reports failure only as
    /// a <i>NaN</i> inside a <b>VARIANT</b>, so the only mate-adding path with a working
    /// contract is <i>IAssemblyDoc::CreateMate</i>. Its entities travel inside
    /// <i>IMateFeatureData</i>. This is the layer that builds that data and reads the
    /// <i>ErrorStatus</i> back instead of trusting the folder afterwards.
    /// </para>
    /// </remarks>
    public static class AdvancedMateApplier
    {
        // The error status reported when the mate data cannot be asked for one.
        const int ErrorStatusUnreadable = -1;

        /// <summary>
        /// The committed cam mate. This SolidWorks build exposes a cam mate, but
        /// does not author the mechanical cam condition it calls for: both creator
        /// routes terminate SolidWorks on a non-cam profile, and there is no safe success
        /// oracle that distinguishes a genuine cam profile before creating a follower.
        /// </summary>
        const string CamFollowerKillsSolidWorks =
            "a cam mate is not added through the API on the SolidWorks 2020 baseline. Both routes " +
            "SolidWorks offers — IAssemblyDoc.CreateMate on cam mate data and " +
            "IAssemblyDoc.AddMate5(swMateCAMFOLLOWER) — terminate SolidWorks " +
            "(0xc0000005 in sldasmu.dll) when the entities are not a genuine cam profile and its " +
            "follower, IMateFeatureData.ErrorStatus reads NoError right up to the call, and " +
            "nothing in the API tells a cam profile from any other face, so the call is never " +
            "made and no unsaved work is lost.";

        /// <summary>
        /// Applies a mate that needs extra inputs. <i>kind</i> must be one that does; the
        /// two-entity mates belong to <i>AssemblyMateApplier.Apply(IModelDoc2,…)</i>.
        /// </summary>
        public static MateApplyOutcome Apply(
            IModelDoc2 doc, MateKind kind, IReadOnlyList<object> entities,
            in AdvancedMateOptions options)
        {
            // Only an assembly can take a mate; the -1 status here and below marks a refusal made
            // before SolidWorks was asked for any mate.
            if (doc is not IAssemblyDoc assembly)
            {
                return new MateApplyOutcome(false, -1, "Active document is not an assembly.", null);
            }

            var definition = MateTypeVocabulary.For(kind);
            // The cam check comes before CreateMateData so that no cam mate data is ever built or
            // handed to SolidWorks.
            if (kind == MateKind.CamFollower)
            {
                return new MateApplyOutcome(false, -1,
                    CamFollowerKillsSolidWorks +
                    " Add the cam mate in SolidWorks; it is then read back like any other mate.", null);
            }

            object? data;
            try
            {
                // CreateMateData is the first call into SolidWorks for this mate; an exception
                // here means no mate data exists yet, so nothing has to be cleared.
                data = assembly.CreateMateData((int)definition.SwType);
            }
            catch (Exception error)
            {
                return new MateApplyOutcome(false, -1,
                    $"CreateMateData({definition.WireName}) threw a COM exception: {error.Message}", null);
            }

            // A null mate-data object means this build has no data shape for the type, so the
            // ordinary-mate fallback is tried rather than failing outright.
            if (data is null)
            {
                return WithoutMateData(
                    doc, definition, entities, in options,
                    $"CreateMateData returned nothing for a {definition.WireName} mate, so this SolidWorks " +
                    "build cannot author that mate type through a mate-data object.");
            }

            var configuration = Configure(data, kind, entities, in options);
            var configureError = configuration.Error;
            // Only a property the build refused to hand over falls back to AddMate5; a wrong
            // entity count or a rejected value is reported as is, since the fallback would take
            // the same entities.
            if (configureError is not null)
            {
                return configuration.DataShapeUnavailable
                    ? WithoutMateData(doc, definition, entities, in options, configureError)
                    : new MateApplyOutcome(false, -1, configureError, null);
            }

            object? mate;
            try
            {
                // CreateMate, not AddMate(p1, type, p2, align, …) or AddMate5: the void
                // members report failure as a NaN stored in a VARIANT (seen in this session's
                // own test — AddMate returned NaN on eight consecutive
                // transactions and AddMate5 returned NaN on bodies the folder then listed,
                // which overturned the earlier in-transaction result). CreateMate reports
                // nothing in the return value: it hands back the added mate or Nothing, and
                // its error state can only be asked for afterwards, through ErrorStatus.
                mate = assembly.CreateMate(data);
            }
            catch (Exception error)
            {
                // The finally block still runs after this return, so the editing state is cleared
                // on the exception path too.
                return new MateApplyOutcome(false, -1,
                    $"CreateMate({definition.WireName}) threw a COM exception: {error.Message}", null);
            }
            finally
            {
                // A declined mate occasionally leaves its editing state occupied for the
                // next call on the same context.
                AssemblyMateApplier.TryClear(doc);
            }

            // ErrorStatus is read after CreateMate because it reflects the attempt; read before
            // the call it does not say whether the mate was made.
            var errorStatus = ReadErrorStatus(data);

            // No mate is a failure whatever the status says; the status is still passed on so the
            // caller can see why.
            if (mate is null)
            {
                return new MateApplyOutcome(false, errorStatus,
                    $"CreateMate returned no mate for the {definition.WireName} mate (mate data error " +
                    $"status {errorStatus}). The entities must be, in order: {definition.EntityOrder}.", null);
            }

            // An unreadable status with a returned mate counts as success, because the mate object
            // itself is the proof that one was added.
            if (errorStatus != ErrorStatusUnreadable &&
                !AssemblyMateApplier.IsSuccess(errorStatus))
            {
                return new MateApplyOutcome(false, errorStatus,
                    $"CreateMate returned a {definition.WireName} mate flagged " +
                    $"{AssemblyMateApplier.DecodeAddMateError(errorStatus)}. " +
                    $"The entities must be, in order: {definition.EntityOrder}.", null);
            }

            return new MateApplyOutcome(true, errorStatus, "OK", null);
        }

        /// <summary>
        /// Applies a mate type whose shape this SolidWorks build refuses to describe
        /// through mate data, where an ordinary assembly mate of the same family exists.
        /// The request is still expressed in SolidWorks terms and routed through
        /// <i>AddMate5</i>; nothing is reported as an advanced mate that was not created.
        /// </summary>
        private static MateApplyOutcome WithoutMateData(
            IModelDoc2 doc, MateTypeDefinition definition, IReadOnlyList<object> entities,
            in AdvancedMateOptions options, string why)
        {
            // Not every mate type has an ordinary-mate equivalent; when none exists, both reasons
            // are joined so the caller sees why each route was closed.
            if (!MechanicalMateFallback.TryExpress(definition, in options, out var request, out var reason))
            {
                return new MateApplyOutcome(false, -1, why + " " + reason, null);
            }

            var outcome = AssemblyMateApplier.ApplyToEntities(doc, entities, in request);
            if (!outcome.Success)
            {
                return new MateApplyOutcome(false, outcome.ErrorStatus,
                    $"{why} AddMate5 was tried with the same entities and reported: {outcome.Message} " +
                    $"The entities must be, in order: {definition.EntityOrder}.", null);
            }

            // On success the AddMate5 outcome is returned unchanged, so its error status and
            // message reach the caller as they are.
            return outcome;
        }

        static int ReadErrorStatus(object data)
        {
            try
            {
                // Data that is not IMateFeatureData, or whose getter throws, both come back as -1,
                // which Apply treats as no evidence either way.
                return data is IMateFeatureData feature ? feature.ErrorStatus : ErrorStatusUnreadable;
            }
            catch
            {
                return ErrorStatusUnreadable;
            }
        }

        /// <summary>
        /// Fills one built-in mate-data object with its entities and controls.
        /// </summary>
        /// <returns>
        /// A configuration without an error when the data is filled. Otherwise the reason — a
        /// value this build refused, or an entity count the mate cannot take.
        /// </returns>
        static MateDataConfiguration Configure(
            object data, MateKind kind, IReadOnlyList<object> entities,
            in AdvancedMateOptions options)
        {
            try
            {
                // Each configurer returns null when the data is filled, or a reason, so
                // Rejected(null) below carries the success case too.
                var failure = kind switch
                {
                    MateKind.Width => ConfigureWidth(data, entities, in options),
                    MateKind.Symmetric => ConfigureSymmetric(data, entities, in options),
                    MateKind.ProfileCenter => ConfigureProfileCenter(data, entities, in options),
                    MateKind.Hinge => ConfigureHinge(data, entities, in options),
                    MateKind.Slot => ConfigureSlot(data, entities, in options),
                    MateKind.Gear => ConfigureGear(data, entities, in options),
                    MateKind.RackPinion => ConfigureRackPinion(data, entities, in options),
                    MateKind.Screw => ConfigureScrew(data, entities, in options),
                    MateKind.UniversalJoint => ConfigureUniversalJoint(data, entities),
                    MateKind.LinearCoupler => ConfigureLinearCoupler(data, entities, in options),
                    _ => $"{kind} is not applied through mate data; it takes the two-entity route.",
                };
                // Rejected(null) means the data is ready; DataShapeUnavailable is false, so
                // nothing falls back.
                return MateDataConfiguration.Rejected(failure);
            }
            catch (InvalidCastException error)
            {
                // A member this build reports by type and then refuses to hand over as
                // that type — seen on IWidthMateFeatureData.SelectionMode in SW2020,
                // where the property is present but throws when read.
                return MateDataConfiguration.Unavailable(
                    $"This SolidWorks build refused a {kind} mate-data property: {error.Message}");
            }
            catch (Exception error)
            {
                // Any other exception is treated as a bad value or entity, not a missing data
                // shape, so it is reported rather than sent to the fallback.
                return MateDataConfiguration.Rejected($"Filling the {kind} mate data failed: {error.Message}");
            }
        }

        readonly record struct MateDataConfiguration(string? Error, bool DataShapeUnavailable)
        {
            public static MateDataConfiguration Rejected(string? error) => new(error, false);
            public static MateDataConfiguration Unavailable(string error) => new(error, true);
        }

        /// <summary>
        /// The view of <i>entities</i> SolidWorks accepts for a selection-list property.
        /// Late-bound COM property assignment types the value from the argument's runtime
        /// type, so a <see cref="List{T}"/> arrives as <c>object</c> where the target
        /// expects <c>object[]</c> and is rejected. Every other caller on this surface
        /// (<i>BlindDistanceApplier.SelectByIds</i>) converts the same sequence to an
        /// array before it reaches the interface; this fixes that at its one place.
        /// </summary>
        static object AsSelection(IEnumerable<object> entities) => ComEntityArray.Of(entities);

        /// <summary>
        /// Needed is a lower bound: extra entities pass and are left to the configurer, so four
        /// entities against a needed 2 pass and only the first two are used.
        /// </summary>
        static string? Missing(IReadOnlyList<object> entities, MateKind kind, int needed) =>
            entities.Count >= needed
                ? null
                : $"a {kind} mate takes {needed} entities and {entities.Count} reached the mate data: " +
                  MateTypeVocabulary.For(kind).EntityOrder;

        static string? ConfigureWidth(object data, IReadOnlyList<object> entities, in AdvancedMateOptions options)
        {
            var width = (IWidthMateFeatureData)data;
            // Documented order: the two entities that define the width, then the two
            // that are positioned by it.
            width.WidthSelection = AsSelection(entities.Take(2));
            // Fewer than four entities leave the tab selection short or empty; Skip and Take do
            // not throw, so the count is checked only by SolidWorks.
            width.TabSelection = AsSelection(entities.Skip(2).Take(2));
            width.ConstraintType = (int)options.WidthConstraint;
            width.FlipDimension = options.FlipDimension;
            // SelectionMode (swWidthSelectionMode_e, "Select tabs" / "Select faces") is NOT
            // configured: the property is read-only in this type library (CA on
            // put_SelectionMode; only the getter and InSelectionMode exist) and the
            // getter throws on SeeJust2025 — calling it here aborted the build as a
            // transaction error and produced no model change.

            if (options.WidthConstraint == swMateWidthOptions_e.swMateWidth_Dimension)
            {
                // The distance and percent are set only for the matching constraint, so a value
                // passed for the other constraint is ignored.
                width.DistanceFromEnd = options.DistanceM;
            }
            if (options.WidthConstraint == swMateWidthOptions_e.swMateWidth_Percent)
            {
                width.PercentDistanceFromEnd = options.Percent;
            }

            return null;
        }

        static string? ConfigureSymmetric(object data, IReadOnlyList<object> entities, in AdvancedMateOptions options)
        {
            var symmetric = (ISymmetricMateFeatureData)data;
            // The tabs first, then the plane that must be coincident with their middle —
            // the defect that left the bushing sleeve's face off the plane.
            symmetric.EntitiesToMate = AsSelection(entities.Take(2));
            // This throws ArgumentOutOfRangeException with fewer than three entities, which
            // Configure reports as a rejected mate, not as a missing data shape.
            symmetric.SymmetryPlane = entities[2];
            symmetric.MateAlignment = (int)options.Alignment;
            return null;
        }

        static string? ConfigureProfileCenter(object data, IReadOnlyList<object> entities, in AdvancedMateOptions options)
        {
            var centre = (IProfileCenterMateFeatureData)data;
            centre.EntitiesToMate = AsSelection(entities);
            centre.MateAlignment = (int)options.Alignment;
            centre.FlipDimension = options.FlipDimension;
            centre.LockRotation = options.LockRotation;
            // A nonzero Offset Distance makes this a "Center in 2 Edges" mate rather than
            // the plain Profile Center — so the value is not belt and
            // braces, it is what distinguishes the two mates in the folder.
            centre.OffsetDistance = options.DistanceM;
            return null;
        }

        static string? ConfigureHinge(object data, IReadOnlyList<object> entities, in AdvancedMateOptions options)
        {
            var hinge = (IHingeMateFeatureData)data;
            // Two entity pairs, indexed 0 and 1 — the hinge has no single-member setter.
            hinge.set_EntitiesToMate(0, AsSelection(entities.Take(2)));
            // Pair 1 is entities 2 and 3; a hinge needs four entities, or six when the angle is
            // limited.
            hinge.set_EntitiesToMate(1, AsSelection(entities.Skip(2).Take(2)));
            hinge.MateAlignment = (int)options.Alignment;

            if (options.AngleIsLimited)
            {
                // The turned pair, and the axis it turns about — which the other two
                // members are then made coincident with.
                hinge.set_EntitiesToMate(2, AsSelection(entities.Skip(4).Take(2)));
                // AngleSelection is switched on before the angle and limits are written so that
                // those values take effect.
                hinge.AngleSelection = true;
                hinge.Angle = options.AngleRad;
                hinge.MaxVal = options.AngleUpperRad;
                hinge.MinVal = options.AngleLowerRad;
            }

            return null;
        }

        static string? ConfigureSlot(object data, IReadOnlyList<object> entities, in AdvancedMateOptions options)
        {
            var slot = (ISlotMateFeatureData)data;
            slot.EntitiesToMate = AsSelection(entities);
            slot.MateAlignment = (int)options.Alignment;
            slot.Constraint = (int)options.SlotConstraint;
            slot.FlipDirection = options.FlipDimension;
            if (options.SlotConstraint == swSlotMateConstraintOptions_e.swSlotMateConstraint_DistanceAlongSlot)
            {
                // Distance and percent are written only for the constraint that uses them; the
                // other constraints keep the data's default.
                slot.Distance = options.DistanceM;
            }
            if (options.SlotConstraint == swSlotMateConstraintOptions_e.swSlotMateConstraint_PercentAlongSlot)
            {
                slot.Percent = options.Percent;
            }

            // The 2020 Slot API has no direct parallel property. AddMate6 MECHANICAL_MATE
            // parameter 4 carries ordinary mate parallelism for Slot and Universal Joint.
            return null;
        }

        static string? ConfigureGear(object data, IReadOnlyList<object> entities, in AdvancedMateOptions options)
        {
            var gear = (IGearMateFeatureData)data;
            gear.EntitiesToMate = AsSelection(entities);
            gear.GearRatioNumerator = options.RatioNumerator;
            gear.GearRatioDenominator = options.RatioDenominator;
            gear.Reverse = options.Reverse;
            return null;
        }

        static string? ConfigureRackPinion(object data, IReadOnlyList<object> entities, in AdvancedMateOptions options)
        {
            var missing = Missing(entities, MateKind.RackPinion, 2);
            if (missing is not null)
            {
                // Rack and pinion is the only mate here that checks its entity count up front,
                // because its indexed setter takes single entities rather than a list.
                return missing;
            }

            var rackPinion = (IRackPinionMateFeatureData)data;
            rackPinion.set_EntitiesToMate(0, entities[0]);
            rackPinion.set_EntitiesToMate(1, entities[1]);
            rackPinion.DiameterType = (int)options.RackPinionDistanceType;
            rackPinion.DiameterVal = options.RackPinionDistanceM;
            // MaxTravelType and LengthVal are configuration OUTPUTS — SolidWorks reports
            // the travel it computes from the diameter, so there is nothing to set.
            rackPinion.Reverse = options.Reverse;
            return null;
        }

        static string? ConfigureScrew(object data, IReadOnlyList<object> entities, in AdvancedMateOptions options)
        {
            var screw = (IScrewMateFeatureData)data;
            screw.EntitiesToMate = AsSelection(entities);
            screw.MateAlignment = (int)options.Alignment;
            screw.RevolutionType = (int)options.ScrewDistanceType;
            screw.RevolutionVal = options.ScrewDistanceValue;
            screw.Reverse = options.Reverse;
            return null;
        }

        static string? ConfigureUniversalJoint(object data, IReadOnlyList<object> entities)
        {
            var joint = (IUniversalJointMateFeatureData)data;
            joint.EntitiesToMate = AsSelection(entities);
            // Never sticky state from an earlier editing session: when this is False
            // SolidWorks derives the joint position from the entities alone.
            joint.DefineJointPoint = false;
            return null;
        }

        static string? ConfigureLinearCoupler(object data, IReadOnlyList<object> entities, in AdvancedMateOptions options)
        {
            var coupler = (ILinearCouplerMateFeatureData)data;
            // Single object references, not a selection list: this mate has exactly two
            // members and SolidWorks types them by what they are — a face and a line.
            coupler.MateEntity1 = entities[0];
            // This throws with fewer than two entities, and Configure reports that as a rejected
            // mate.
            coupler.MateEntity2 = entities[1];
            coupler.CouplerRatioNumerator = options.RatioNumerator;
            coupler.CouplerRatioDenominator = options.RatioDenominator;
            coupler.Reverse = options.Reverse;
            return null;
        }
    }
}
