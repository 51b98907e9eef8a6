/*
 * Keeps keyword lists for each claim topic in English, French, German, Chinese and Japanese, and
 * scans a text window for where a topic's terms occur. Hits yields spans lazily, term by term in
 * table order and then by position within each term. As a result, spans from different terms can
 * overlap or repeat, and the overall order is not by position. Terms containing ASCII letters get
 * word-boundary checks, while other terms match as plain substrings.
 */
namespace Vellafen.AddIn.Core.DynamicContext;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// This is a half-open span, where End is Start plus the term's length, so window[Start..End] is
/// the matched text as written in the window.
/// </summary>
internal readonly record struct TermHit(int Start, int End);

internal static class AnswerClaimVocabulary
{
    /// <summary>
    /// Some terms sit under more than one topic (for example "one", "单一", "unique", "ソリッド"), so one
    /// span can count for several topics. A topic missing from this table makes Hits throw
    /// KeyNotFoundException.
    /// </summary>
    private static readonly IReadOnlyDictionary<ClaimTopic, string[]> Terms = new Dictionary<ClaimTopic, string[]>
    {
        [ClaimTopic.Envelope] = new[]
        {
            "overall", "envelope", "bounding box", "extent", "footprint", "measures",
            "encombrement", "hors-tout", "hors tout", "dimensions globales", "boîte englobante", "mesure",
            "außenmaß", "aussenmaß", "gesamtmaß", "gesamtabmessung", "abmessung", "hüllquader", "bauraum",
            "misst",
            "外形尺寸", "整体尺寸", "总体尺寸", "总尺寸", "包围盒",
            "外形寸法", "全体寸法", "外寸", "バウンディングボックス",
        },
        [ClaimTopic.NotThisModel] = new[]
        {
            "stock", "blank", "billet", "raw material", "machine", "travel", "competitor", "catalog", "supplier",
            "brut", "ébauche", "matière première", "concurrent", "fournisseur",
            "rohteil", "rohling", "halbzeug", "rohmaterial", "maschine", "wettbewerb", "katalog", "lieferant",
            "毛坯", "原材料", "机床", "竞品", "供应商", "目录", "素材", "母材",
            "ブランク", "機械", "競合", "カタログ",
        },
        [ClaimTopic.PerItem] = new[]
        {
            "each", "per", "apiece", "every", "chaque", "chacune", "chacun", "par pièce",
            "jeweils", "je stück", "pro", "jedes", "jeder", "jede",
            "每", "各",
            "それぞれ", "ごとに", "当たり",
        },
        [ClaimTopic.Mass] = new[]
        {
            "mass", "masses", "weigh", "weight", "masse", "pèse", "poids", "gewicht", "wiegt",
            "质量", "重量", "質量", "重さ",
        },
        [ClaimTopic.Material] = new[]
        {
            "made of", "made from", "made out of", "machined from", "material", "grade is", "est en", "sont en",
            "matière", "matériau", "fabriqué en", "usiné dans",
            "aus", "werkstoff",
            "材料", "材质", "牌号",
            "材質",
        },
        [ClaimTopic.BoltCircle] = new[]
        {
            "bolt circle", "bolt-circle", "bolt hole circle", "pitch circle", "hole circle", "pcd",
            "cercle de perçage", "cercle primitif", "entraxe",
            "lochkreis", "teilkreis",
            "分度圆", "螺栓圆", "孔圆",
            "ボルト円", "ピッチ円", "穴円",
        },
        [ClaimTopic.Clearance] = new[]
        {
            "clearance", "clears", "gap", "gaps", "air gap", "standoff", "stand-off", "gap between", "space between", "distance between",
            "separation between", "gap of", "interferes", "interference", "jeu", "jeux", "dégagement", "entrefer",
            "espace entre", "distance entre", "écart entre", "interférence",
            "spiel", "spalt", "spaltmaß", "luftspalt", "abstand zwischen", "freiraum", "zwischenraum", "kollision",
            "间隙", "间距", "空隙", "之间的距离", "之间的间隙", "干涉",
            "隙間", "クリアランス", "すきま", "間隔", "間の距離", "干渉",
        },
        [ClaimTopic.SolidBody] = new[]
        {
            "body", "bodies", "solids", "corps", "volumes", "solides",
            "körper", "körpern", "körpers",
            "实体",
            "ボディ", "ソリッド",
        },
        [ClaimTopic.UniquePart] = new[]
        {
            "unique part", "unique component", "distinct part", "different part", "part number",
            "pièces uniques", "pièces distinctes", "pièces différentes", "références",
            "eindeutige teile", "unterschiedliche teile", "verschiedene teile",
            "唯一零件", "不同零件", "不同的零件", "独立零件",
            "固有部品", "異なる部品", "ユニーク部品",
        },
        [ClaimTopic.ComponentInstance] = new[]
        {
            "instance", "occurrence", "exemplaire",
            "instanzen", "vorkommen",
            "实例",
            "インスタンス",
        },
        [ClaimTopic.Part] = new[]
        {
            "part", "parts", "component", "pièce", "composant",
            "teil", "teile", "bauteil", "komponente",
            "零件", "零部件", "组件", "部件",
            "部品", "コンポーネント",
        },
        [ClaimTopic.Singular] = new[]
        {
            "a", "an", "one", "un", "une", "ein", "eine", "einen", "einem",
            "一个", "单一", "单个",
            "一つ", "単一",
        },
        [ClaimTopic.SolidModifier] = new[]
        {
            "solid", "single", "one", "sole", "continuous", "monolithic", "watertight",
            "seul", "seule", "unique", "solide", "continu",
            "einzeln", "einzig", "massiv", "durchgehend",
            "实心", "整体", "单一", "单个",
            "ソリッド", "単一", "一体",
        },
        [ClaimTopic.CountModifier] = new[]
        {
            "separate", "distinct", "individual", "different", "unique", "solid", "single", "total", "identical",
            "additional", "further",
            "séparés", "séparées", "distincts", "distinctes", "individuels", "individuelles", "différents",
            "différentes", "uniques", "solides", "identiques", "supplémentaires",
            "getrennte", "einzelne", "unterschiedliche", "verschiedene", "eindeutige", "massive", "identische",
            "zusätzliche", "gesamt", "weitere",
            "个", "件", "台", "根", "块", "套", "不同", "独立", "相同", "总共", "额外",
            "個", "つ", "本", "枚", "異なる", "別々", "同一", "追加",
        },
        [ClaimTopic.CountLink] = new[]
        {
            "は", "が", "の", "を", "に", "へ", "で", "と", "です", "ます", "あり", "ある", "した",
            "数", "計", "合計", "総数",
            "为", "是", "有", "共", "总", "量", "个数",
        },
    };

    /// <summary>
    /// Latin terms of up to four characters must also end at a word edge. Longer ones may run on
    /// into more letters, so "weight" hits inside "weights" and "clearance" hits inside
    /// "clearances".
    /// </summary>
    private const int ShortestStem = 5;

    /// <summary>
    /// Returns true at the first span. Any stops the lazy scan there, so later terms in the list
    /// are never searched.
    /// </summary>
    internal static bool Mentions(string window, ClaimTopic topic) => Hits(window, topic).Any();

    internal static IEnumerable<TermHit> Hits(string window, ClaimTopic topic)
    {
        // Terms[topic] is read when Hits is called, but each term is scanned only during
        // enumeration. Within Clearance, both "gap" and "gap between" yield spans over the same
        // text.
        return Terms[topic].SelectMany(term => HitsOf(window, term));

        static IEnumerable<TermHit> HitsOf(string window, string term)
        {
            // Bare Latin words must stand alone.
            var latin = term.Any(char.IsAsciiLetter);

            // …and when the alphabet continues past the word, a shorter one may not answer for a longer one.
            var boundedEnd = latin && term.Length < ShortestStem;

            // Searching again from at + 1 rather than from the match end also finds overlapping
            // occurrences. The comparison ignores case, so "pcd" hits "PCD".
            for (var at = window.IndexOf(term, StringComparison.OrdinalIgnoreCase); at >= 0;
                 at = window.IndexOf(term, at + 1, StringComparison.OrdinalIgnoreCase))
            {
                var end = at + term.Length;
                // For "aus" (three letters, so both ends are checked): "aus Stahl" hits, "Haus"
                // fails the start check and "Ausgang" fails the end check. Terms with no ASCII
                // letter, such as "每" or "は", skip both checks and match inside any text.
                if ((!latin || IsEdge(window, at - 1)) && (!boundedEnd || IsEdge(window, end)))
                {
                    yield return new TermHit(at, end);
                }
            }
        }

        // Positions before the start or past the end count as edges, as does any character that is
        // not a letter or digit in any script. So a Latin term directly after a Chinese character
        // fails the start check.
        static bool IsEdge(string window, int at) => at < 0 || at >= window.Length || !char.IsLetterOrDigit(window[at]);
    }
}
