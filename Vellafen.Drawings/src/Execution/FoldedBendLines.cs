using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>Hides the bend lines of folded sheet metal.</summary>
internal sealed class FoldedBendLines
{
    // The configuration a feature's suppression is asked in: the component's own, or one named.
    private readonly record struct InConfiguration(int Option, string[]? Names)
    {
        public static readonly InConfiguration OfTheComponent = new((int)swInConfigurationOpts_e.swThisConfiguration, null);

        public static InConfiguration Named(string configuration) =>
            new((int)swInConfigurationOpts_e.swSpecifyConfiguration, [configuration]);
    }

    private const string FlatPatternMember = "IView.IsFlatPatternView";
    private const string ModelMember = "IView.GetReferencedModelName";
    private const string HiddenMember = "IDrawingComponent.Visible";
    private const string FeaturesMember = "IComponent2.FirstFeature";
    private const string PartFeaturesMember = "IModelDoc2.FirstFeature";
    private const string HideMember = "IModelDoc2.BlankSketch";
    private const string WhichParts = "which parts it shows";
    private const string NotSelected = "SolidWorks did not select it by its name in the view";
    private const string NotActivated = "the view could not be activated to select it by its name";
    private const string NoConfiguration = "which configuration the view shows could not be read";
    private const int ThisConfiguration = (int)swInConfigurationOpts_e.swThisConfiguration;
    private const int NamedConfiguration = (int)swInConfigurationOpts_e.swSpecifyConfiguration;
    private const int Shown = 2;

    private const char KeySeparator = '|';

    private readonly IModelDoc2 _doc;
    private readonly IDrawingDoc _drawing;
    private readonly Dictionary<string, FoldedModel> _models = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _partsWithout = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="doc">Serves the per-sketch hide by name (<see cref="DrawingViewSketchVisibility"/>).</param>
    /// <param name="drawing">Activates a view whose sketches selection needs it active.</param>
    public FoldedBendLines(IModelDoc2 doc, IDrawingDoc drawing)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _drawing = drawing ?? throw new ArgumentNullException(nameof(drawing));
    }

    /// <summary>Hides the bend lines of folded sheet metal in <paramref name="view"/>, where it has any.</summary>
    public BendLinesInView HideIn(IView view) => HideIn(view, _ => false);

    /// <summary>Hides the folded sheets' bend lines <paramref name="view"/> draws itself.</summary>
    /// <param name="drawnByTheReference">
    /// Tells which sketches are taken care of elsewhere; those are left alone here.
    /// </param>
    public BendLinesInView HideIn(IView view, Func<FoldedBendLineSketch, bool> drawnByTheReference)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(drawnByTheReference);

        var name = DrawingViewNames.OrPlaceholder(view);
        var flat = ComRead.Attempt(FlatPatternMember, view.IsFlatPatternView);
        if (!flat.IsMeasured)
        {
            return BendLinesInView.Unread(name,
                $"whether it is a flat-pattern view could not be read ({flat.Describe()}), so none was hidden");
        }

        // A flat pattern's own bend lines are the unfolded ones the application keeps.
        if (flat.Value)
        {
            return BendLinesInView.Untouched(name);
        }

        var model = ComRead.Attempt(ModelMember, () => FoldedIn(view));
        // A model read that failed or came back null leaves the view unchanged and says why.
        if (model.Value is not { } folded)
        {
            return BendLinesInView.Unread(name,
                $"which folded sheet-metal parts it shows could not be read ({model.Describe()}), so none was hidden");
        }

        return Hidden(name, view, folded, drawnByTheReference);
    }

    private BendLinesInView Hidden(string name, IView view, FoldedModel model, Func<FoldedBendLineSketch, bool> drawnByTheReference)
    {
        // Sketches drawn by the reference are removed before the activation decision, so they
        // never force the view active.
        var hidden = DrawnIn(view, model.Sketches).Where(sketch => !drawnByTheReference(sketch)).ToList();
        // The view is activated only when some sketch needs it for selection by name, and the
        // scope is disposed after every hide has run, so the activation spans the whole loop.
        using var active = hidden.Any(sketch => sketch.SelectsInItsActiveView) ? ActiveViewScope.Activate(_drawing, name) : null;
        var hits = hidden
            .Select(sketch => (Sketch: sketch, Missed: Hide(view, sketch, active?.Activated == true)))
            .ToList();

        return new BendLinesInView(name,
            hits.Where(each => each.Missed == null).Select(each => each.Item1).ToList(),
            model.Unread.Concat(hits.Select(each => each.Item2).OfType<string>()).ToList());
    }

    // Hides the sketch by its name; gives why it could not, or null.
    private string? Hide(IView view, FoldedBendLineSketch sketch, bool viewActive)
    {
        SolidWorksThreadProgress.Report();
        // A sketch without a selection name carrying a component path cannot be selected, so it is
        // reported instead of hidden.
        if (sketch.ByName is not { } named)
        {
            return $"{sketch.Label} is named '{sketch.Selection}' by SolidWorks, which carries no component path to select it by";
        }

        if (sketch.SelectsInItsActiveView && !viewActive)
        {
            // Selecting it by name needs the view active, and the view could not be made so.
            return $"{sketch.Label} could not be hidden ({NotActivated})";
        }

        var hidden = ComRead.Attempt(HideMember, () => DrawingViewSketchVisibility.HideByName(_doc, view, named));
        // A call that ran but returned false is reported as not selected; a call that threw
        // reports its own failure.
        return hidden.IsMeasured && hidden.Value ? null : $"{sketch.Label} could not be hidden ({(hidden.IsMeasured ? NotSelected : hidden.Describe())})";
    }

    // Read once per model and configuration; only a model whose every part was listed is kept.
    private FoldedModel FoldedIn(IView view)
    {
        var model = view.GetReferencedModelName() ?? "";
        var configuration = view.ReferencedConfiguration;
        // The separator keeps a model path and a configuration from running together; with a null
        // configuration the key ends in the separator, and the model path is taken as empty when
        // none comes back.
        var key = model + KeySeparator + configuration;
        // A cache hit skips every COM read, so a model whose listing was incomplete is never
        // stored here; it is read again on the next view in the hope that the parts answer.
        if (_models.TryGetValue(key, out var observed))
        {
            return observed;
        }

        var walked = IsAnAssembly(model) ? Walked(view) : ThePart(view, model, configuration);
        // Caching a partial listing would keep its missing parts missing for every later view of
        // the same model and configuration.
        if (walked.EveryPartListed)
        {
            _models[key] = walked;
        }
        return walked;
    }

    // A part is read through its own feature tree, in the configuration the view shows.
    private static FoldedModel ThePart(IView view, string model, string? configuration)
    {
        var part = ComponentFiles.StemOf(model) ?? model;
        var configurationName = Supplied.Text(configuration);
        if (configurationName == null)
        {
            return FoldedModel.Unlisted(part, NoConfiguration);
        }

        // The referenced model is the document the view already has open.
        var tree = ComRead.Attempt(PartFeaturesMember, () => ((IModelDoc2)view.ReferencedDocument)?.FirstFeature() as IFeature);
        if (tree.Value is not { } first)
        {
            return FoldedModel.Unlisted(part, tree.Describe());
        }

        // A part view names its configuration explicitly; without a name the read is reported as
        // unlisted rather than asked in whatever configuration is active.
        var folded = UnderAFoldedFlatPattern(first, InConfiguration.Named(configurationName));
        return FoldedModel.Listed(folded.Where(IsShown).Select(sketch => FoldedBendLineSketch.OfThePart(sketch.Name, part)).ToList());
    }

    // Each part the view shows is asked in its own configuration. A part whose features cannot be read
    // is reported, grouped by the reason.
    private FoldedModel Walked(IView view)
    {
        var unread = new List<string>();
        var unanswered = new List<(string Instance, string Why)>();
        var sketches = new List<FoldedBendLineSketch>();
        foreach (var leaf in DrawingViewComponents.Leaves(view, WhichParts, unread))
        {
            SolidWorksThreadProgress.Report();
            var names = ComponentNames.Of(leaf.Component);
            var found = ComRead.Attempt(FeaturesMember, () => FoldedSketchesOf(leaf, names));
            if (found.Value is not { } exposed)
            {
                unanswered.Add((names.Instance, found.Describe()));
                continue;
            }

            sketches.AddRange(exposed);
        }

        // Only leaves that could not be listed mark the model incomplete; parts whose features
        // failed are reported but still let the result be cached.
        return new FoldedModel(sketches, unread.Concat(Unreadable(unanswered)).ToList(), unread.Count == 0);
    }

    /// <summary>
    /// Parts that failed for the same reason share one message listing their instances, for example
    /// "the features of 3 parts could not be read (why): A-1, B-1, C-2".
    /// </summary>
    private static IEnumerable<string> Unreadable(IEnumerable<(string Instance, string Why)> parts) =>
        parts
            .GroupBy(part => part.Why, StringComparer.Ordinal)
            .Select(why => $"the features of {Counted.Of(why.Count(), "part")} could not be read ({why.Key}): {string.Join(", ", why.Select(part => part.Instance))}");

    private IReadOnlyList<FoldedBendLineSketch>? FoldedSketchesOf(DrawingViewComponent leaf, ComponentNames names)
    {
        var component = leaf.Component;
        // A suppressed component draws nothing, so it contributes no sketches and counts as read.
        if (component.IsSuppressed())
        {
            return [];
        }

        // A part already known to have no folded flat pattern in this configuration is not asked again.
        var part = leaf.Path.Length > 0 ? leaf.Key + KeySeparator + component.ReferencedConfiguration : null;
        if (part != null && _partsWithout.Contains(part))
        {
            return [];
        }

        var first = component.FirstFeature();
        // A null first feature is passed up as unreadable, not as a part with no sketches.
        if (first == null)
        {
            return null;
        }

        // In an assembly each component is asked in its own configuration, so two instances of one
        // part can differ in whether they are folded.
        var folded = UnderAFoldedFlatPattern(first, InConfiguration.OfTheComponent);
        // A part is remembered here only when nothing was folded, so a part that has folded
        // sketches is always read again, since its configuration may differ per component.
        if (folded.Count == 0 && part != null)
        {
            _partsWithout.Add(part);
        }

        return folded.Where(IsShown).Select(sketch => FoldedBendLineSketch.OfAComponent(sketch.Name,
            names.Instance,
            sketch.GetNameForSelection(out _) ?? "")).ToList();
    }

    // The unsuppressed sketches under a flat pattern that is suppressed, that is, folded.
    private static List<IFeature> UnderAFoldedFlatPattern(IFeature first, InConfiguration configuration) =>
        FeatureTree.TwoLevels(first)
            .Where(feature => IsFolded(feature, configuration))
            .SelectMany(FeatureTree.Under)
            .Where(feature => IsUnsuppressedSketch(feature, configuration))
            .ToList();

    /// <summary>
    /// Only sketches the part itself shows are hidden here; sketches already hidden in the model
    /// are not reported as hidden.
    /// </summary>
    private static bool IsShown(IFeature sketch) => sketch.Visible == Shown;

    private static bool IsFolded(IFeature feature, InConfiguration configuration) =>
        ModelFeatureTypes.Is(feature.GetTypeName2(), "FlatPattern")
        && Suppressed(feature, configuration);

    private static bool IsUnsuppressedSketch(IFeature feature, InConfiguration configuration) =>
        SketchTreeHelper.IsSketchFeature(feature) && !Suppressed(feature, configuration);

    // A feature is asked in the given configuration; a state that does not come back is a read
    // exception, rather than an assumption that the feature is not suppressed.
    private static bool Suppressed(IFeature feature, InConfiguration configuration)
    {
        // An empty or non-boolean answer throws rather than counting as unsuppressed, so ComRead
        // reports the part as unreadable instead of hiding or skipping sketches on a guess.
        if (feature.IsSuppressed2(configuration.Option, configuration.Names) is not bool[] { Length: > 0 } states)
        {
            throw new InvalidOperationException($"{nameof(IFeature.IsSuppressed2)} gave no state for '{feature.Name}'");
        }

        return states[0];
    }

    // A component's sketch is left out where the view hides a component that holds it.
    private static IEnumerable<FoldedBendLineSketch> DrawnIn(IView view, IReadOnlyList<FoldedBendLineSketch> sketches)
    {
        // When every sketch belongs to the part itself there is no component to hide, so the
        // hidden-components read is skipped.
        if (sketches.All(sketch => sketch.Component == null))
        {
            return sketches;
        }

        // If the hidden components cannot be read, none is taken as hidden and every sketch is
        // kept.
        var hidden = ComRead.Attempt(HiddenMember, () => DrawingViewVisibility.Hidden(view)).Value ?? [];
        return sketches.Where(sketch => sketch.Component is not { } part
            || !hidden.Any(holder => ComponentNames.Holds(holder, part)));
    }

    /// <summary>
    /// The extension alone decides the kind of model; anything that is not an assembly file is read
    /// as a part.
    /// </summary>
    private static bool IsAnAssembly(string model) => string.Equals(Path.GetExtension(model), ".sldasm", StringComparison.OrdinalIgnoreCase);

    private sealed record FoldedModel(IReadOnlyList<FoldedBendLineSketch> Sketches, IReadOnlyList<string> Unread, bool EveryPartListed)
    {
        public static FoldedModel Listed(IReadOnlyList<FoldedBendLineSketch> sketches) => new(sketches, [], EveryPartListed: true);

        public static FoldedModel Unlisted(string part, string why) => new([], Unreadable([(part, why)]).ToList(), EveryPartListed: false);
    }
}
