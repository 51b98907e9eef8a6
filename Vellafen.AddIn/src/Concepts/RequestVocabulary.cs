/*
 * Holds, as plain data, the word lists through which each supported language expresses parts of a
 * request: questions, design requests, making verbs, object markers, clause breaks, modifier
 * joiners and modeler feature names. RequestVocabulary is one immutable record per language. Each
 * record also states whether its words are spaced or run together, and where the object falls
 * relative to the verb. RequestVocabularies.All lists five such records in the order en, fr, de,
 * zh, ja. No matching logic appears here. An empty array marks a word class that a language does
 * not use.
 */
namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// The lexical surface a human expresses one request concept through — in one language, as one
/// writing system likes to carry it. Data, not code: another language is one more row.
/// </summary>
/// <remarks>
/// English, French and German are set off by spaces between words; Chinese and Japanese run words
/// together without them. <see cref="ScriptStyle"/> records which of the two a vocabulary uses.
/// </remarks>
public sealed record RequestVocabulary(
    /// <summary>The language tag — "en", "fr", "de", "zh", "ja".</summary>
    string Language,
    ScriptStyle Script,
    ObjectOrder Order,
    /// <summary>How the request is phrased when the human wants to <em>know</em> (<c>QUESTION</c>).</summary>
    IReadOnlyList<string> Interrogatives,
    /// <summary>Every way of saying <c>design</c>.</summary>
    IReadOnlyList<string> DesignTerms,
    /// <summary>Word endings that can be joined onto a term.</summary>
    IReadOnlyList<string> Inflections,
    /// <summary>Words that open a subordinate clause.</summary>
    IReadOnlyList<string> Subordinators,
    /// <summary>Verbs that ask for something to be made.</summary>
    IReadOnlyList<string> MakingVerbs,
    /// <summary>Words that introduce the object (<c>a</c>, <c>an</c>, <c>the</c>, 一个, を).</summary>
    IReadOnlyList<string> ObjectMarkers,
    /// <summary>Words that close one construct and open another.</summary>
    IReadOnlyList<string> PhraseBreaks,
    /// <summary>What makes one word describe another (的, の).</summary>
    IReadOnlyList<string> ModifierJoiners,
    /// <summary>Every way of naming a modeler feature.</summary>
    IReadOnlyList<string> FeatureTerms);

/// <summary>
/// The request vocabularies, one per supported language.
/// </summary>
public static class RequestVocabularies
{
    /// <summary>
    /// Entries are plain strings, some of them several words long ("tell me", "come up with", "zeig
    /// mir"), and every Latin-script entry is lowercase. Lists can overlap: English "sketch" is
    /// both a design term and a feature term, "for" is both a subordinator and a phrase break, and
    /// "is" and "are" are both interrogatives and phrase breaks. The Chinese lists carry simplified
    /// and traditional forms side by side (设计 and 設計). Only English has several inflections and
    /// French has just "s", so plural feature forms are spelled out in full. Word classes a
    /// language lacks use Array.Empty rather than null.
    /// </summary>
    public static readonly IReadOnlyList<RequestVocabulary> All = new[]
    {
        new RequestVocabulary(
            Language: "en",
            Script: ScriptStyle.WordsAreSpaced,
            Order: ObjectOrder.VerbThenObject,
            Interrogatives: new[]
            {
                "what", "who", "why", "when", "where", "which", "how", "whose", "is", "are", "was",
                "were", "do i", "do you", "do we", "do they", "does", "did", "can", "could", "should",
                "would", "will", "explain", "tell me", "define", "describe"
            },
            DesignTerms: new[]
            {
                "design", "build", "built", "model", "make", "making", "made", "create", "generate",
                "concept", "idea", "option", "variant", "version", "sketch", "propose", "brainstorm",
                "come up with", "show me", "lay out", "mock up"
            },
            Inflections: new[] { "s", "es", "d", "ed", "ing", "ling", "led" },
            Subordinators: new[] { "to", "for", "when", "before", "after", "while", "if", "unless", "until" },
            MakingVerbs: new[] { "build", "built", "make", "made", "model", "create", "design", "draw", "generate" },
            ObjectMarkers: new[] { "a", "an", "the", "some" },
            PhraseBreaks: new[] { "with", "for", "that", "which", "who", "to", "of", "on", "in", "into", "at", "as", "from", "by", "including", "and", "or", "using", "featuring", "having", "is", "are", "so", "but", "like", "where", "while" },
            ModifierJoiners: System.Array.Empty<string>(),
            FeatureTerms: new[] { "fillet", "fillets", "chamfer", "chamfers", "hole", "holes", "pocket", "pockets", "slot", "slots", "boss", "bosses", "rib", "ribs", "shell", "draft", "thread", "threads", "counterbore", "counterbores", "countersink", "countersinks", "dimension", "dimensions", "material", "appearance", "colour", "color", "equation", "equations", "configuration", "configurations", "mate", "mates", "component", "components", "sketch", "sketches", "plane", "planes", "axis", "axes", "pattern", "patterns", "mirror", "feature", "features", "extrude", "extrusion", "cut", "cuts", "revolve", "sweep", "loft", "edge", "edges", "face", "faces", "corner", "corners", "surface", "surfaces", "body", "bodies", "depth", "diameter", "radius", "thickness", "length", "width", "height", "angle" }),

        new RequestVocabulary(
            Language: "fr",
            Script: ScriptStyle.WordsAreSpaced,
            Order: ObjectOrder.VerbThenObject,
            Interrogatives: new[] { "que", "qu'est-ce", "quel", "quelle", "quels", "quelles", "qui", "quoi", "comment", "pourquoi", "quand", "où", "combien", "est-ce", "peux-tu", "peut-on", "explique", "explique-moi", "dis-moi", "définis", "décris" },
            DesignTerms: new[] { "conçois", "conçoit", "concevoir", "conception", "dessine", "dessiner", "modélise", "modéliser", "crée", "créer", "génère", "générer", "fabrique", "fabriquer", "construis", "construit", "construire", "concept", "idée", "option", "variante", "version", "esquisse", "esquisser", "propose", "proposer", "proposition", "montre-moi", "imagine" },
            Inflections: new[] { "s" },
            Subordinators: new[] { "pour", "afin", "avant", "après", "quand", "si", "pendant", "jusqu'à" },
            MakingVerbs: new[] { "conçois", "conçoit", "concevez", "concevoir", "construis", "construit", "construisez", "construire", "crée", "créez", "créer", "modélise", "modélisez", "modéliser", "fabrique", "fabriquez", "fabriquer", "dessine", "dessinez", "dessiner", "génère", "générez", "générer", "fais", "faites", "faire" },
            ObjectMarkers: new[] { "un", "une", "le", "la", "les", "des", "l'" },
            PhraseBreaks: new[] { "avec", "pour", "de", "du", "des", "d'", "sur", "dans", "à", "au", "aux", "en", "qui", "que", "et", "ou", "comme", "par" },
            ModifierJoiners: System.Array.Empty<string>(),
            FeatureTerms: new[] { "congé", "congés", "chanfrein", "chanfreins", "trou", "trous", "perçage", "perçages", "poche", "poches", "rainure", "rainures", "bossage", "bossages", "nervure", "nervures", "coque", "dépouille", "filetage", "filetages", "taraudage", "lamage", "lamages", "cote", "cotes", "dimension", "dimensions", "matériau", "matériaux", "apparence", "couleur", "couleurs", "équation", "équations", "configuration", "configurations", "contrainte", "contraintes", "composant", "composants", "esquisse", "esquisses", "axe", "axes", "répétition", "répétitions", "symétrie", "extrusion", "extrusions", "enlèvement", "révolution", "balayage", "lissage", "arête", "arêtes", "face", "faces", "coin", "coins", "surface", "surfaces", "corps", "profondeur", "diamètre", "rayon", "épaisseur", "longueur", "largeur", "hauteur", "angle" }),

        new RequestVocabulary(
            Language: "de",
            Script: ScriptStyle.WordsAreSpaced,
            Order: ObjectOrder.VerbBeforeOrAfterObject,
            Interrogatives: new[] { "was", "wer", "wie", "warum", "wieso", "weshalb", "wann", "wo", "wohin", "woher", "welche", "welcher", "welches", "welchen", "wessen", "ist", "sind", "war", "waren", "kann", "kannst", "soll", "sollte", "würde", "darf", "erkläre", "erklär", "sag mir", "definiere", "beschreibe" },
            DesignTerms: new[] { "entwirf", "entwerfe", "entwerfen", "entwurf", "entwürfe", "baue", "bauen", "konstruiere", "konstruieren", "konstruktion", "modelliere", "modellieren", "erstelle", "erstellen", "erzeuge", "erzeugen", "generiere", "generieren", "konzept", "konzepte", "idee", "ideen", "option", "optionen", "variante", "varianten", "version", "versionen", "skizze", "skizziere", "vorschlag", "zeig mir" },
            Inflections: System.Array.Empty<string>(),
            Subordinators: new[] { "zu", "um", "damit", "bevor", "nachdem", "während", "wenn", "falls", "für" },
            MakingVerbs: new[] { "entwirf", "entwerfe", "entwerfen", "baue", "bau", "bauen", "konstruiere", "konstruieren", "modelliere", "modellieren", "erstelle", "erstellen", "erzeuge", "erzeugen", "generiere", "generieren", "zeichne", "zeichnen", "mach", "mache", "machen" },
            ObjectMarkers: new[] { "ein", "eine", "einen", "einem", "einer", "der", "die", "das", "den", "dem" },
            PhraseBreaks: new[] { "mit", "für", "von", "vom", "auf", "in", "im", "an", "am", "aus", "zu", "zum", "zur", "und", "oder", "als", "bei", "nach", "durch" },
            ModifierJoiners: System.Array.Empty<string>(),
            FeatureTerms: new[] { "verrundung", "verrundungen", "fase", "fasen", "bohrung", "bohrungen", "loch", "löcher", "tasche", "taschen", "nut", "nuten", "aufsatz", "rippe", "rippen", "schale", "formschräge", "gewinde", "senkung", "senkungen", "bemaßung", "bemaßungen", "maß", "maße", "material", "aussehen", "farbe", "farben", "gleichung", "gleichungen", "konfiguration", "konfigurationen", "verknüpfung", "verknüpfungen", "komponente", "komponenten", "skizze", "skizzen", "ebene", "ebenen", "achse", "achsen", "muster", "spiegelung", "feature", "features", "extrusion", "schnitt", "rotation", "austragung", "ausformung", "kante", "kanten", "fläche", "flächen", "ecke", "ecken", "körper", "tiefe", "durchmesser", "radius", "dicke", "wandstärke", "länge", "breite", "höhe", "winkel" }),

        new RequestVocabulary(
            Language: "zh",
            Script: ScriptStyle.WordsRunTogether,
            Order: ObjectOrder.VerbThenObject,
            Interrogatives: new[] { "吗", "呢", "什么", "甚麼", "怎么", "怎樣", "怎样", "如何", "为什么", "為什麼", "哪", "谁", "誰", "多少", "是否", "解释", "解釋", "说明", "說明" },
            DesignTerms: new[] { "设计", "設計", "建模", "制作", "製作", "创建", "創建", "生成", "做一个", "做一個", "方案", "概念", "想法", "选项", "選項", "变体", "變體", "版本", "草图", "草圖" },
            Inflections: System.Array.Empty<string>(),
            Subordinators: System.Array.Empty<string>(),
            MakingVerbs: new[] { "设计", "設計", "建模", "制作", "製作", "创建", "創建", "生成", "搭建", "做", "造", "画", "畫" },
            ObjectMarkers: new[] { "一个", "一個", "一台", "一辆", "一輛", "一款", "一种", "一種", "一套", "一件", "一只", "一隻", "一把", "一座", "一架", "一艘" },
            PhraseBreaks: System.Array.Empty<string>(),
            ModifierJoiners: new[] { "的" },
            FeatureTerms: new[] { "圆角", "圓角", "倒角", "孔", "凹槽", "凸台", "筋", "抽壳", "抽殼", "拔模", "螺纹", "螺紋", "沉头", "沉頭", "尺寸", "材料", "材质", "材質", "外观", "外觀", "颜色", "顏色", "方程式", "配置", "配合", "零部件", "组件", "組件", "草图", "草圖", "基准面", "基準面", "轴线", "軸線", "阵列", "陣列", "镜像", "鏡像", "特征", "特徵", "拉伸", "切除", "旋转", "旋轉", "扫描", "掃描", "放样", "放樣", "边线", "邊線", "深度", "直径", "直徑", "半径", "半徑", "厚度", "长度", "長度", "宽度", "寬度", "高度", "角度" }),

        new RequestVocabulary(
            Language: "ja",
            Script: ScriptStyle.WordsRunTogether,
            Order: ObjectOrder.ObjectThenVerb,
            Interrogatives: new[] { "ですか", "ますか", "でしょうか", "のか", "何", "なに", "なぜ", "どう", "どの", "どれ", "どこ", "いつ", "誰", "だれ", "いくつ", "教えて", "説明して" },
            DesignTerms: new[] { "設計", "デザイン", "モデリング", "作って", "作成", "つくって", "生成", "提案", "アイデア", "オプション", "バリエーション", "バージョン", "スケッチ", "構想" },
            Inflections: System.Array.Empty<string>(),
            Subordinators: System.Array.Empty<string>(),
            MakingVerbs: new[] { "設計", "デザイン", "モデリング", "モデル化", "作って", "作る", "作成", "つくって", "生成", "描いて", "製作" },
            ObjectMarkers: new[] { "を" },
            PhraseBreaks: System.Array.Empty<string>(),
            ModifierJoiners: new[] { "の" },
            FeatureTerms: new[] { "フィレット", "面取り", "穴", "ポケット", "スロット", "ボス", "リブ", "シェル", "抜き勾配", "ねじ", "ネジ", "座ぐり", "皿穴", "寸法", "材料", "材質", "外観", "方程式", "コンフィギュレーション", "合致", "コンポーネント", "スケッチ", "平面", "パターン", "ミラー", "フィーチャー", "押し出し", "カット", "回転", "スイープ", "ロフト", "エッジ", "深さ", "直径", "半径", "厚さ", "長さ", "幅", "高さ", "角度" })
    };
}
