using System.Text.RegularExpressions;

namespace ZaldaLin;

// A typed search, parsed: quoted phrases are kept exactly as typed, minus words and
// negation phrases (English and Arabic) become exclusions, and "or" is noted.
internal sealed class Meaning
{
    // Words that start an exclusion.
    private static readonly HashSet<string> Neg = new()
    {
        "no", "without", "not", "except", "excluding", "exclude", "minus", "w/o", "sans", "but",
        "بدون", "بلا", "عدا", "باستثناء", "إلا", "الا", "دون", "غير",
    };

    // Two-word phrases that start an exclusion.
    private static readonly string[][] NegPairs =
    {
        new[] { "من", "غير" }, new[] { "من", "دون" }, new[] { "ما", "عدا" }, new[] { "but", "not" },
        new[] { "but", "no" }, new[] { "other", "than" }, new[] { "apart", "from" }, new[] { "free", "of" },
        new[] { "rather", "than" }, new[] { "instead", "of" },
    };

    // Words that end an excluded phrase: "no hotel with dog" excludes only hotel.
    private static readonly HashSet<string> Stop = new()
    {
        "with", "in", "on", "at", "from", "for", "near", "by", "during", "under", "over", "inside", "outside", "showing",
        "that", "which", "where", "while", "only", "just",
        "مع", "في", "على", "من", "عند", "تحت", "فوق", "داخل", "خارج", "فقط",
    };

    // and/or/& between negated words: each side becomes its own exclusion.
    private static readonly HashSet<string> And = new() { "and", "or", "nor", "&", "و", "أو", "او", "ولا" };

    // Articles skipped at the start of an excluded phrase.
    private static readonly HashSet<string> Filler = new() { "a", "an", "the", "any" };

    // Words asking for large or high-resolution images.
    private static readonly Regex BigWords = new(
        @"\b(4k|8k|5k|uhd|ultra hd|hd|hq|high[- ]?res(olution)?|hi[- ]?res|high quality|full[- ]size|original size|wallpapers?|large|largest|big|biggest|huge|giant)\b"
        + @"|دقة عالية|عالية الدقة|خلفية|خلفيات|كبيرة|كبير|ضخمة", RegexOptions.IgnoreCase);

    // Explicit words in English and Arabic, matched as whole words (some with their endings).
    private static readonly Regex ExplicitWords = new(
        @"(^|[^\p{L}])("
        + @"porn\w*|xxx|nsfw|nude[sz]?|nudity|naked|sex|sexy|sexual|"
        + @"hentai|boobs?|tits|titties|nipples?|pussy|penis|vagina|erotic\w*|onlyfans|"
        + @"milf|blowjob|anal|fetish|topless|bdsm|camgirls?|stripper"
        + @"|سكس\p{L}*|إباحي\p{L}*|اباحي\p{L}*|عاري\p{L}*|عراة|جنسي\p{L}*|بزاز|شرموط\p{L}*)"
        + @"($|[^\p{L}])", RegexOptions.IgnoreCase);

    // Stands in the text for a quoted phrase, followed by its index in Exact.
    private const char Mark = '\uE000';

    internal string Find = ""; internal readonly List<string> Not = new();
    internal readonly List<string> Exact = new(); // "quoted" phrases, kept as typed
    internal bool Or, Big;               // "or"/أو between the terms we kept; a large image was asked for

    internal static Meaning Of(string typed)
    {
        var m = new Meaning();
        var raw = (typed ?? "").Trim()
            .Replace('“', '"').Replace('”', '"').Replace('«', '"').Replace('»', '"');

        // Each quoted phrase is kept whole and replaced in the text by a marker, so the
        // word rules below don't split it. Spaces around the marker keep it apart from
        // a term written right against the quote.
        var segments = new System.Text.StringBuilder();
        int pos = 0;
        foreach (Match q in Regex.Matches(raw, "\"([^\"]+)\""))
        {
            // The space keeps the marker apart from text written right against the opening quote;
            // a minus that starts a word stays on it, so -"red car" is excluded.
            bool minus = q.Index > 0 && raw[q.Index - 1] == '-' && (q.Index == 1 || char.IsWhiteSpace(raw[q.Index - 2]));
            segments.Append(raw, pos, q.Index - pos).Append(minus ? "" : " ");
            var phrase = q.Groups[1].Value.Trim();
            // Empty quotes ("") leave only a space and add nothing to Exact.
            if (phrase.Length > 0)
            {
                m.Exact.Add(phrase);
                segments.Append(Mark).Append(m.Exact.Count - 1).Append(' ');
            }
            // An unpaired quote is left in the text and later split like any other word.
            pos = q.Index + q.Length;
        }
        segments.Append(raw[pos..]);
        // Size words are looked for in the raw text, so they count even inside quotes or after a
        // negation.
        if (BigWords.IsMatch(raw))
            m.Big = true;

        var body = segments.ToString();
        var bodyWords = System.Linq.Enumerable.ToList(body
            .Replace(",", " , ").Replace("،", " , ") // commas must stand alone, latin or Arabic
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

        var kept = new List<string>();
        for (int i = 0; i < bodyWords.Count; i++)
        {
            var asTyped = bodyWords[i]; var w = asTyped.ToLowerInvariant();

            // 1. A minus in front of a word: "shiba -hotel". A number right after it
            //    is not an exclusion: -1080
            if (w.StartsWith('-') && w.Length > 1 && !char.IsDigit(w[1])) { Add(m.Not, asTyped[1..]); continue; }

            // 2. A negation keyword: the words after it are excluded, up to a stop word,
            //    a comma, the next negation, or two words.
            int negationLength = Negation(bodyWords, i);
            // A negation word that is the last word gets no exclusion and is kept as a search
            // word.
            if (negationLength > 0 && i + negationLength < bodyWords.Count)
            {
                var part = new List<string>();
                int j = i + negationLength;
                // guard counts only the words taken into part; skipped commas, fillers and and/or
                // words don't use it up.
                for (int guard = 0; j < bodyWords.Count && guard < 6; j++)
                {
                    var word = bodyWords[j]; var lw = word.ToLowerInvariant();
                    // In "without, dogs" the comma is passed over and "dogs" is still excluded.
                    if (word == "," && part.Count == 0) continue; // a comma directly after the keyword is no boundary
                    if (Stop.Contains(lw) || word == "," || Negation(bodyWords, j) > 0) break;
                    // A separate "and"/"or" closes the excluded phrase so the next one starts on its own.
                    if (And.Contains(lw)) { Add(m.Not, part); part.Clear(); continue; }
                    // Only a word of five letters or more starting with "وال" is split, so a short
                    // word with that prefix stays whole.
                    if (part.Count > 0 && word.StartsWith("وال") && word.Length > 4)
                    {   // an Arabic "and" written onto its word: "بدون الطيور والثلج" excludes both,
                        // each as its own phrase.
                        Add(m.Not, part); part.Clear(); word = word[1..]; lw = word.ToLowerInvariant();
                    }
                    // A gerund continues the sentence ("shiba constructing a hut") rather than the excluded phrase.
                    if (part.Count > 0 && Regex.IsMatch(lw, "^[a-z]{3,}ing$")) break;
                    if (Filler.Contains(lw) && part.Count == 0) continue; // "no the dog" excludes dog
                    // Sitting after the and/or split, this check lets "no cats or dogs" exclude
                    // both words, where a third plain word would end the phrase.
                    if (part.Count >= 2) break; // an excluded phrase has at most two words
                    part.Add(word); guard++;
                }
                // i moves back to the word that ended the phrase, so that stop word or next
                // negation is read again by the outer loop.
                Add(m.Not, part); i = j - 1; continue;
            }

            // 3. 'or' between the remaining terms.
            if (w is "or" or "أو" or "او") m.Or = true;

            // Commas are dropped here, after the negation step has used them as boundaries.
            if (asTyped == ",") continue; // a comma only matters as a boundary in the negation step
            kept.Add(asTyped);
        }

        // Markers are turned back into their quoted phrases.
        m.Find = string.Join(" ", kept.Select(Unmark)).Trim();

        // Only exclusions were found: search the text as typed, its quotes left to Ask.
        if (m.Find.Length == 0 && m.Not.Count > 0) m.Find = Regex.Replace(raw, "\"([^\"]+)\"", "$1");
        // Exclusions are unmarked only after Find is built, so a quoted phrase named after "no" is
        // dropped as one phrase.
        for (int ni = 0; ni < m.Not.Count; ni++) m.Not[ni] = Unmark(m.Not[ni]);
        return m;

        // The quoted phrase a marker stands for; any other word as it is.
        string Unmark(string k) =>
            k.Length > 0 && k[0] == Mark && int.TryParse(k[1..].Trim(), out var n) && n < m.Exact.Count
                ? m.Exact[n]
                : k;

        // Length of the negation keyword at i, 0 when there is none.
        static int Negation(System.Collections.Generic.List<string> bodyWords, int i)
        {
            var w = bodyWords[i].ToLowerInvariant();
            if (i + 1 < bodyWords.Count)
            {
                var w2 = bodyWords[i + 1].ToLowerInvariant();
                foreach (var pair in NegPairs)
                    if (w == pair[0] && w2 == pair[1]) return 2;
            }
            // A single "but" is checked after the pairs, so "but not" still counts as two words.
            if (w == "but") return 0; // only as 'but not' / 'but no'
            // Only an غير at the very start is skipped; anywhere else it starts an exclusion.
            if (w == "غير" && i == 0) return 0; // an opening غير is not read as a negation
            if (w == "not" && i + 1 < bodyWords.Count && bodyWords[i + 1].Equals("only", StringComparison.OrdinalIgnoreCase))
                return 0;
            return Neg.Contains(w) ? 1 : 0;
        }
    }

    static void Add(System.Collections.Generic.List<string> list, System.Collections.Generic.List<string> part) => Add(list, string.Join(" ", part));

    static void Add(System.Collections.Generic.List<string> list, string p)
    {
        p = p.Trim();
        // Empty text and exact repeats are skipped; the comparison is case-sensitive, so "Dog" and
        // "dog" are both kept.
        if (p.Length > 0 && !list.Contains(p)) list.Add(p);
    }

    // The query as sent to the search engine: quoted phrases, OR, and minus words.
    internal string Ask
    {
        get
        {
            var f = Find;
            // Every place the phrase's text shows up in Find gets quotes, including one that came
            // from an unquoted word spelled the same way.
            foreach (var e in Exact) f = f.Replace(e, "\"" + e + "\""); // a quoted phrase stays one phrase
            // Only an "or" with whitespace on both sides becomes OR; one at the very start or end
            // of Find stays as typed.
            f = Regex.Replace(f, @"\s(or|أو|او)\s", " OR ", RegexOptions.IgnoreCase);
            var sb = new System.Text.StringBuilder(f);
            // A multi-word exclusion is sent quoted, so the engine drops the whole phrase rather
            // than each of its words.
            foreach (var n in Not) sb.Append(n.Contains(' ') ? " -\"" + n + "\"" : " -" + n);
            return sb.ToString().Trim();
        }
    }

    // Whether the text holds an explicit word, English or Arabic.
    internal static bool Explicit(string words) => ExplicitWords.IsMatch(words ?? "");

    // Lower-case words: camelCase is split at the lower-upper edge, and anything that
    // is neither a letter nor a digit separates words.
    internal static System.Collections.Generic.List<string> Words(string s) =>
        Regex.Replace(s ?? "", @"([a-z])([A-Z])", "$1 $2").ToLowerInvariant()
             .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
             .SelectMany(p => Regex.Split(p, @"[^\p{L}\p{N}]+"))
             .Where(x => x.Length > 0).ToList();

    // A word's base form: Arabic marks and tatweel dropped, Arabic letter forms folded,
    // English plural endings cut.
    internal static string Stem(string w)
    {
        var t = Regex.Replace(w, @"[ً-ٰٟـ]", "");                     // marks and tatweel
        t = Regex.Replace(t, "[أإآٱ]", "ا").Replace('ة', 'ه').Replace('ى', 'ي'); // letter forms
        // Stripping "es" needs more than four letters: "boxes" becomes "box" and "wishes" becomes
        // "wish", while "axes" is left alone.
        if (t.Length > 4 && Regex.IsMatch(t, "(s|x|z|ch|sh)es$")) t = t[..^2];
        else if (t.Length > 3 && t.EndsWith('s') && !t.EndsWith("ss")) t = t[..^1]; // but not 'glass'
        return t;
    }

    // Does the text name any of the given terms? A term is named when every one of its
    // words appears in the text, by base form or with a regular ending.
    internal static bool Names(System.Collections.Generic.IReadOnlyList<string> @not, string text)
    {
        // Either no terms or empty text means nothing is named.
        if (@not.Count == 0 || string.IsNullOrEmpty(text)) return false;
        var raw = Words(text);
        var have = new HashSet<string>(raw.Select(Stem));
        bool Have(string p)
        {
            if (have.Contains(p)) return true;
            if (p.Length == 0) return false;
            // A word also counts when the text has it with a regular ending: 'constructed' names 'construct'.
            var ends = new HashSet<string> { "s", "es", "ed", "d", "ing", "ful", "fuls", p[^1] + "ed", p[^1] + "ing" };
            // Only words longer than the term are compared, and the whole remainder must be one
            // listed ending, so "constructor" does not name "construct".
            return raw.Any(x => x.Length > p.Length && x.StartsWith(p, StringComparison.Ordinal)
                && ends.Contains(x[p.Length..]));
        }
        foreach (var n in @not)
        {   // A term of several words is named only when all of its words are there.
            var naming = Words(n).Select(Stem).ToList();
            // A term whose words all fall away in Words, such as one made only of punctuation,
            // never counts as named.
            if (naming.Count > 0 && naming.All(Have)) return true;
        }
        return false;
    }
}
