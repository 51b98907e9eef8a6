using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// SolidWorks names the seven standard views in whatever language wrote the persisted drawing,
/// while the API alone speaks English. One catalogue maps the known names to English so every
/// comparison in the engine and the host reads drawings the same way.
/// </summary>
internal static class StandardViewNames
{
    /// <summary>The built-in views in ISO order - the same first column the views list shows.</summary>
    private static readonly string[] English = ["*Front", "*Back", "*Left", "*Right", "*Top", "*Bottom", "*Isometric", "*Trimetric", "*Dimetric"];

    /// <summary>
    /// Languages SolidWorks translates the standard views into, in the same order as
    /// <see cref="English"/>. All cultures share one catalogue, so no spelling may name two
    /// different views.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> InEachSolidWorksLanguage = new Dictionary<string, string[]>
    {
        ["es-ES"] = ["*Frontal", "*Posterior", "*Izquierda", "*Derecha", "*Superior", "*Inferior", "*Isométrica", "*Trimétrica", "*Dimétrica"],
        ["de-DE"] = ["*Vorderseite", "*Rückseite", "*Links", "*Rechts", "*Oben", "*Unten", "*Isometrisch", "*Trimetrisch", "*Dimetrisch"],
        ["fr-FR"] = ["*Face", "*Arrière", "*Gauche", "*Droite", "*Dessus", "*Dessous", "*Isométrique", "*Trimétrique", "*Dimétrique"],
        ["it-IT"] = ["*Anteriore", "*Posteriore", "*Sinistra", "*Destra", "*Superiore", "*Inferiore", "*Isometrico", "*Trimetrico", "*Dimetrico"],
        ["ja-JP"] = ["*正面", "*背面", "*左側面", "*右側面", "*平面", "*底面", "*等角投影", "*不等角投影", "*両等角投影"],
        ["zh-CN"] = ["*前视", "*后视", "*左视", "*右视", "*上视", "*下视", "*等轴测", "*上下二等角轴测", "*左右二等角轴测"],
        ["zh-TW"] = ["*前視", "*後視", "*左視", "*右視", "*上視", "*下視", "*等角視", "*不等角視圖", "*二等角視圖"],
        ["ko-KR"] = ["*정면", "*후면", "*좌측면", "*우측면", "*윗면", "*아랫면", "*등각 보기", "*트리메트릭", "*디메트릭"],
        ["ru-RU"] = ["*Спереди", "*Сзади", "*Слева", "*Справа", "*Сверху", "*Снизу", "*Изометрия", "*Триметрия", "*Диметрия"],
        ["cs-CZ"] = ["*Přední", "*Zadní", "*Levá", "*Pravá", "*Horní", "*Dolní", "*Izometrická", "*Trimetrická", "*Dimetrická"],
        ["pl-PL"] = ["*Przód", "*Tył", "*Lewa strona", "*Prawa strona", "*Góra", "*Dół", "*Izometryczny", "*Aksonometryczny trójwymiarowy", "*Aksonometryczny dwuwymiarowy"],
        ["pt-BR"] = ["*Frontal", "*Posterior", "*Esquerda", "*Direita", "*Superior", "*Inferior", "*Isométrica", "*Trimétrica", "*Dimétrica"],
        ["tr-TR"] = ["*Ön", "*Geri", "*Sol", "*Sağ", "*Üst", "*Alt", "*İzometrik", "*Trimetrik", "*Simetrik"],
    };

    /// <summary>
    /// Further spellings the SolidWorks help documents use for some of the views above, each with
    /// the English view it stands for. A drawing may be persisted under one of these too.
    /// </summary>
    private static readonly (string Derived, string ByAnother)[] NamesTheHelpDocuments =
    [
        ("*Front", "*Frontale"),
        ("*Trimetric", "*Trimetrica"),
        ("*Dimetric", "*Dimetrica"),
        ("*Trimetric", "*不等角視"),
        ("*Dimetric", "*二等角視"),
    ];

    /// <summary>
    /// The name SolidWorks gives the exploded isometric drawing view in each language.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ExplodedIsometricInEachSolidWorksLanguage = new Dictionary<string, string>
    {
        ["en-US"] = "*Isometric Exploded",
        ["es-ES"] = "*Isométrica explosionada",
        ["de-DE"] = "*Isometrisch aufgelöst",
        ["fr-FR"] = "*Isométrique éclatée",
        ["it-IT"] = "*Isometrica esplosa",
        ["ja-JP"] = "*等角投影分解図",
        ["zh-CN"] = "*爆炸等轴测",
        ["zh-TW"] = "*等角視爆炸",
        ["ko-KR"] = "*등각 분해도",
        ["ru-RU"] = "*Разнесенная изометрия",
        ["cs-CZ"] = "*Izometrický rozložený",
        ["pl-PL"] = "*Izometryczny rozstrzelony",
        ["pt-BR"] = "*Isométrica explodida",
        ["tr-TR"] = "*İzometrik Patlamış",
    };

    /// <summary>Those names, alone, are the ones that render an exploded assembly.</summary>
    private static readonly IReadOnlySet<string> ExplodedIsometric =
        ExplodedIsometricInEachSolidWorksLanguage.Values.Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase).ToReadOnlySet();

    /// <summary>Every spelling the catalogue recognises, folded and keyed for an exact lookup.</summary>
    private static readonly IReadOnlyDictionary<string, string> EnglishByName = Index();

    /// <summary>The standard view the name stands for, in English; null when it says nothing.</summary>
    public static string? InEnglish(string? name)
    {
        // Supplied.Text decides which inputs count as saying nothing; those return null before any
        // lookup.
        var folded = Supplied.Text(name);
        // The index compares case-insensitively, so a name in any casing finds the same English
        // view.
        return folded is not null && EnglishByName.TryGetValue(Key(folded), out var english) ? english : null;
    }

    /// <summary>Whether the name says the view is the exploded one - a reading of the name alone, free of SolidWorks.</summary>
    public static bool NamesAnExplodedView(string? name)
    {
        var folded = Supplied.Text(name);

        // Folded with the same Key as the set, so a composed or decomposed spelling with a
        // trailing space still matches.
        return folded is not null && ExplodedIsometric.Contains(Key(folded));
    }

    /// <summary>
    /// The model view a drawing view name is rendered from: an exploded view, in any language,
    /// is asked for as the English isometric view; any other name is returned as given.
    /// </summary>
    public static string? AsModelView(string? name)
        => NamesAnExplodedView(name) ? StandardViewNames.ExplodedIsometric_ModelView : name;

    /// <summary>Whether the two name one and the same view - in any of the languages the catalogue knows.</summary>
    public static bool SameView(string? one, string? other)
    {
        // Either side saying nothing makes the answer false, even when both say nothing.
        var first = Supplied.Text(one);
        var second = Supplied.Text(other);

        // A name outside the catalogue is compared as its own trimmed text, so two identical
        // unknown names still count as the same view.
        return first is not null && second is not null
            && string.Equals(InEnglish(first) ?? first.Trim(), InEnglish(second) ?? second.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The model view an exploded drawing view is rendered from.
    /// </summary>
    private const string ExplodedIsometric_ModelView = "*Isometric";

    /// <summary>
    /// Building the catalogue checks that every culture names all nine views and that no spelling
    /// names two different views; either mistake throws.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Index()
    {
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // English goes in first as en-US, so every English name maps to itself and a translation
        // that reuses an English spelling for another view throws here.
        foreach (var (locale, names) in InEachSolidWorksLanguage.Prepend(new KeyValuePair<string, string[]>("en-US", English)))
        {
            // Zip would silently drop views past the shorter list, so a short or long culture row
            // must fail here instead of misaligning.
            if (names.Length != English.Length)
                throw new InvalidOperationException($"{locale} names {names.Length} standard views, not {English.Length}");

            // Position gives the meaning: the nth name in a culture is the nth English view.
            foreach (var (name, english) in names.Zip(English))
                Add(index, name, english);
        }

        // Help spellings go in after the cultures, so one that repeats a culture's name for the
        // same view is accepted and one that clashes throws.
        foreach (var (derived, byAnother) in NamesTheHelpDocuments)
            Add(index, byAnother, derived);

        // Exploded names map to the plain isometric, so InEnglish reads an exploded view as
        // *Isometric and SameView treats the two as one view.
        foreach (var named in ExplodedIsometricInEachSolidWorksLanguage.Values)
            Add(index, named, ExplodedIsometric_ModelView);

        return index;
    }

    private static void Add(Dictionary<string, string> index, string name, string english)
    {
        // Re-adding a spelling for the same view is allowed; only a different target throws.
        // Because the lookup ignores case, two spellings differing only in case must name the same
        // view.
        if (index.TryGetValue(Key(name), out var other) && other != english)
            throw new InvalidOperationException($"'{name}' would name both {other} and {english}");

        index[Key(name)] = english;
    }

    /// <summary>
    /// SolidWorks says the same name two ways - decomposed, as the persisted drawing spells it;
    /// composed, as the help documents mostly do - and a culture may write one with a trailing
    /// space. The compatibility forms are not folded, only the spelling.
    /// </summary>
    private static string Key(string name) => name.Trim().Normalize(NormalizationForm.FormC);
}
