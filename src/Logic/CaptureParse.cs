/*
 * Turns one free-text capture, in English, Turkish or German, into task fields: a cleaned title,
 * area, status, priority, due and reminder times, person, project, details and duration. Parse
 * first runs NormalizeSpokenTimes so that spoken clock and duration phrases become digit forms
 * like "7:30", and every later regex works on that text. Dates come from WhenFrom, which runs
 * ParseNaturalDateTime on the whole text and on the text after any reminder or deadline marker.
 * The area is resolved through a chain: known category, explicit "area:", vocabulary scores, then
 * votes from past task titles. TaskFrom builds those lookups from the non-deleted parts of the
 * state and wraps the fields in a new TaskRecord. Static fields initialize in textual order, so
 * each table must be declared above the maps and patterns built from it.
 */
namespace Steady.Core.Logic;

using System.Text.RegularExpressions;
using Steady.Core.Models;

public static class CaptureParse
{
    /// <summary>
    /// Used three ways: the fallback area in Parse, the key of the work vocabulary, and the last
    /// place in the tie order.
    /// </summary>
    private const string DefaultArea = TaskAreas.Work;
    /// <summary>
    /// Duration that Parse returns when no half-hour, one-hour or numeric duration phrase is found.
    /// </summary>
    private const int DefaultDurationMinutes = 10;
    /// <summary>
    /// Day numbers run from 0 for Sunday to 6 for Saturday and are compared with JsDate.GetDay in
    /// ParseNaturalDateTime. The keys also build the Weekday and DayWords patterns, so a new alias
    /// must be lowercase to be found in lowered text.
    /// </summary>
    private static readonly (string Key, int Day)[] WeekdayAliases = [
        ("sunday",0),("pazar",0),("sonntag",0),
        ("monday",1),("pazartesi",1),("montag",1),
        ("tuesday",2),("salı",2),("dienstag",2),
        ("wednesday",3),("çarşamba",3),("mittwoch",3),
        ("thursday",4),("perşembe",4),("donnerstag",4),
        ("friday",5),("cuma",5),("freitag",5),
        ("saturday",6),("cumartesi",6),("samstag",6)
    ];
    /// <summary>
    /// Month numbers are 0-based and go straight into JsDate.FromLocalParts; ISO dates subtract 1
    /// to fit the same scheme. The keys are joined in declared order into MonthNames, so regex
    /// backtracking lets "juni" still match after "jun" fails.
    /// </summary>
    private static readonly (string Key, int Month)[] Months = [
        ("january",0),("jan",0),("february",1),("feb",1),("march",2),("mar",2),("april",3),("apr",3),
        ("may",4),("june",5),("jun",5),("july",6),("jul",6),("august",7),("aug",7),("september",8),("sep",8),("sept",8),
        ("october",9),("oct",9),("november",10),("nov",10),("december",11),("dec",11),
        ("ocak",0),("şubat",1),("mart",2),("nisan",3),("mayıs",4),("haziran",5),
        ("temmuz",6),("ağustos",7),("eylül",8),("ekim",9),("kasım",10),("aralık",11),
        ("januar",0),("februar",1),("märz",2),("mai",4),("juni",5),
        ("juli",6),("oktober",9),("dezember",11)
    ];
    /// <summary>
    /// Both maps use ordinal keys and are indexed directly with groups captured from lowered text,
    /// so a captured alias without an entry here would throw.
    /// </summary>
    private static readonly Dictionary<string, int> WeekdayMap = ToMap(WeekdayAliases);
    private static readonly Dictionary<string, int> MonthMap = ToMap(Months);
    /// <summary>
    /// Start consumes the character before a word, and End only looks ahead, so the edge is decided
    /// by Unicode letters and digits. Because Start is part of the match, the replacements that use
    /// it must put that character back (see FirstChar).
    /// </summary>
    private const string Start = @"(?:^|[^\p{L}\p{N}])";
    private const string End = @"(?=$|[^\p{L}\p{N}])";
    /// <summary>
    /// Applied only to the up to 24 characters before a match. It needs a negation word followed by
    /// at most three more words and the end of that window, so "no need to cook" cancels "cook",
    /// while a negation four or more words back does not.
    /// </summary>
    private static readonly Regex NegationTail = JsRegex.Create(@"(?:\bnot\b|\bno\b|\bnever\b|\bnothing\b|\bwithout\b|\bnon-?\b|n't\b)(?:\s+\w+){0,3}\s*$", "i");
    /// <summary>
    /// Tells CountUnnegated that the match began with the boundary character consumed by Start.
    /// </summary>
    private static readonly Regex StartsWithNonLetter = JsRegex.Create(@"^[^\p{L}\p{N}]", "u");

    /// <summary>
    /// Hour words shared by the clock patterns, and also the base of DurationWords.
    /// </summary>
    private static readonly (string Key, int Value)[] EnHours = [
        ("one",1),("two",2),("three",3),("four",4),("five",5),("six",6),
        ("seven",7),("eight",8),("nine",9),("ten",10),("eleven",11),("twelve",12)
    ];
    /// <summary>
    /// Includes both hyphenated and spaced compounds; AtWordHour first looks up the spaced form of
    /// a hyphenated capture.
    /// </summary>
    private static readonly (string Key, int Value)[] EnMinutes = [
        ("oh five",5),("five",5),("ten",10),("fifteen",15),("twenty",20),("twenty five",25),("twenty-five",25),
        ("thirty",30),("thirty five",35),("thirty-five",35),("forty",40),("forty five",45),("forty-five",45),
        ("fifty",50),("fifty five",55),("fifty-five",55)
    ];
    /// <summary>
    /// Alternation sorts keys by length, so "on bir" is tried before "on" whatever order the keys
    /// are listed in.
    /// </summary>
    private static readonly (string Key, int Value)[] TrHours = [
        ("on bir",11),("on iki",12),("bir",1),("iki",2),("üç",3),("dört",4),("beş",5),
        ("altı",6),("yedi",7),("sekiz",8),("dokuz",9),("on",10)
    ];
    /// <summary>
    /// "ein" and "eins" both map to 1, for "um ein Uhr" and a bare "eins".
    /// </summary>
    private static readonly (string Key, int Value)[] DeHours = [
        ("eins",1),("ein",1),("zwei",2),("drei",3),("vier",4),("fünf",5),("sechs",6),
        ("sieben",7),("acht",8),("neun",9),("zehn",10),("elf",11),("zwölf",12)
    ];
    /// <summary>
    /// Merge keeps the EnHours order and appends the new words. "a" and "an" count as 1, so "for an
    /// hour" becomes "for 1 hour".
    /// </summary>
    private static readonly (string Key, int Value)[] DurationWords = Merge(EnHours, [
        ("a",1),("an",1),("fifteen",15),("twenty",20),("twenty five",25),("twenty-five",25),("thirty",30),
        ("forty",40),("forty five",45),("forty-five",45),("fifty",50),("sixty",60),("ninety",90)
    ]);
    private static readonly Dictionary<string, int> EnHourMap = ToMap(EnHours);
    private static readonly Dictionary<string, int> EnMinuteMap = ToMap(EnMinutes);
    private static readonly Dictionary<string, int> TrHourMap = ToMap(TrHours);
    private static readonly Dictionary<string, int> DeHourMap = ToMap(DeHours);
    private static readonly Dictionary<string, int> DurationMap = ToMap(DurationWords);
    /// <summary>
    /// Captures either 1–2 digits or an English hour word in one group, for the patterns that take
    /// either.
    /// </summary>
    private static readonly string EnHour = @"(\d{1,2}|" + Alternation(EnHours) + ")";
    private static readonly string DeHour = @"(\d{1,2}|" + Alternation(DeHours) + ")";
    private static readonly Regex Digits = JsRegex.Create(@"^\d+$", "");
    private static readonly Regex LetterOrDigitFirst = JsRegex.Create(@"^[\p{L}\p{N}]", "u");
    /// <summary>
    /// "half past seven" becomes "7:30" and "quarter past 3" becomes "3:15".
    /// </summary>
    private static readonly Regex HalfQuarterPast = JsRegex.Create(Start + @"(half|quarter)\s+past\s+" + EnHour + End, "giu");
    /// <summary>
    /// The hour is stepped back, so "quarter to 1" becomes "12:45".
    /// </summary>
    private static readonly Regex QuarterTo = JsRegex.Create(Start + @"quarter\s+(?:to|till?)\s+" + EnHour + End, "giu");
    private static readonly Regex OClock = JsRegex.Create(Start + EnHour + @"\s*o['’]?\s?clock" + End, "giu");
    /// <summary>
    /// Word hours only count after a preposition and only when followed by end, punctuation, a
    /// meridiem or a scheduling word. So "at seven thirty tonight" becomes "at 7:30 tonight", but
    /// "at one point" stays as it is.
    /// </summary>
    private static readonly Regex AtWordHour = JsRegex.Create(
        $@"\b(at|by|before|around|until|till|from|after)\s+({Alternation(EnHours)})(?:[\s-]+({Alternation(EnMinutes)}))?(?=\s*(?:$|[,.;:!?]|a\.?m\b|p\.?m\b|today|tomorrow|tonight|this\b|in\s+the\b|at\s+night|on\b|next\b|and\b|then\b|to\b|for\b|with\b|sharp\b|please\b))", "giu");
    /// <summary>
    /// Turns a dotted or comma time after a preposition into colon form, e.g. "um 7.30" gives "um
    /// 7:30"; the lookahead rejects a third digit.
    /// </summary>
    private static readonly Regex DotTime = JsRegex.Create(@"\b(at|by|before|around|until|till|from|um|gegen|bis|saat)\s+(\d{1,2})[.,](\d{2})(?!\d)", "giu");
    /// <summary>
    /// Without a preposition, a dotted time counts only with a meridiem: "7.30pm" gives "7:30 pm".
    /// </summary>
    private static readonly Regex DotMeridiem = JsRegex.Create(@"\b(\d{1,2})[.](\d{2})\s*(a\.?m\.?|p\.?m\.?)", "giu");
    /// <summary>
    /// "saat beşte" becomes "saat 5:00" and "saat iki buçukta" becomes "saat 2:30". The case suffix
    /// is dropped, while "saat" stays for ClockPatterns.
    /// </summary>
    private static readonly Regex TurkishSaat = JsRegex.Create($@"{Start}saat\s+({Alternation(TrHours)})(\s+buçuk)?(?:de|da|te|ta)?{End}", "giu");
    /// <summary>
    /// German "halb drei" means half before three, so the replacement gives 2:30.
    /// </summary>
    private static readonly Regex GermanHalb = JsRegex.Create(Start + @"(um|gegen|bis)\s+halb\s+" + DeHour + End, "giu");
    private static readonly Regex GermanViertel = JsRegex.Create(Start + @"(um|gegen|bis)\s+viertel\s+(nach|vor)\s+" + DeHour + End, "giu");
    /// <summary>
    /// Handles word hours only, since a digit after um/gegen/bis is already matched by the first
    /// ClockPatterns entry; a trailing "uhr" is removed.
    /// </summary>
    private static readonly Regex GermanUm = JsRegex.Create($@"{Start}(um|gegen|bis)\s+({Alternation(DeHours)})(?:\s+uhr)?{End}", "giu");
    /// <summary>
    /// "8 uhr 15" becomes "8:15" and "acht uhr" becomes "8:00".
    /// </summary>
    private static readonly Regex GermanUhr = JsRegex.Create(Start + DeHour + @"\s+uhr(?:\s+(\d{1,2}))?" + End, "giu");
    /// <summary>
    /// Must run before SpokenDuration, or "for an hour and a half" would turn into "for 1 hour and
    /// a half".
    /// </summary>
    private static readonly Regex HourAndAHalf = JsRegex.Create(@"\b(?:an?\s+)?hour\s+and\s+a\s+half\b", "giu");
    /// <summary>
    /// "takes twenty minutes" becomes "takes 20 minutes", which NumericDuration can then read.
    /// </summary>
    private static readonly Regex SpokenDuration = JsRegex.Create(@"\b(for|takes?|about|around|roughly)\s+(" + Alternation(DurationWords) + @")\s+(minutes?|mins?|hours?|hrs?)\b", "giu");
    private static readonly Regex StartsWithQuarter = JsRegex.Create("^quarter", "i");
    private static readonly Regex StartsWithSaat = JsRegex.Create("^saat", "i");
    private static readonly Regex StartsWithUmGegenBis = JsRegex.Create("^(um|gegen|bis)", "i");
    private static readonly Regex Spaces = JsRegex.Create(@"\s+", "g");
    /// <summary>
    /// When no meridiem is given, a PM cue moves hours 1–11 to the afternoon unless an AM cue is
    /// also present.
    /// </summary>
    private static readonly Regex PmHint = JsRegex.Create(@"\b(?:afternoon|evening|tonight|night|dinner|supper)\b|öğleden sonra|akşam|(?:^|\s)gece(?:$|\s)|\b(?:abends?|nachmittags?|abendessen)\b", "u");
    private static readonly Regex AmHint = JsRegex.Create(@"\b(?:morning|breakfast|wake)\b|sabah|kahvaltı|\b(?:morgens|früh|vormittags?|frühstück)\b", "u");
    /// <summary>
    /// Tried in order, and the first pattern that matches anywhere wins. Group 1 is the hour, group
    /// 2 the minutes and group 3 the meridiem. The second entry reads Turkish suffixed times like
    /// "5'te" and has no meridiem group. The last one keeps an empty group 2 so that its meridiem
    /// stays in group 3.
    /// </summary>
    private static readonly Regex[] ClockPatterns = [
        JsRegex.Create(@"\b(?:at|by|before|around|until|till|from|after|um|gegen|bis|saat)\s+(\d{1,2})(?::(\d{2}))?\s*(a\.?m\.?|p\.?m\.?)?(?![\d:])", ""),
        JsRegex.Create(@"(?:^|\s)(\d{1,2})(?::(\d{2}))?['’]?(?:de|da|te|ta)(?=$|\s|[,.])", ""),
        JsRegex.Create(@"\b(\d{1,2}):(\d{2})\s*(a\.?m\.?|p\.?m\.?)?(?!\d)", ""),
        JsRegex.Create(@"\b(\d{1,2})()\s*(a\.?m\.?|p\.?m\.?)(?=$|[^a-z])", "")
    ];
    /// <summary>
    /// A two-digit hour with a leading zero, like "07", is read as a 24-hour time and not moved to
    /// PM.
    /// </summary>
    private static readonly Regex LeadingZeroHour = JsRegex.Create(@"^0\d$", "");
    private static readonly Regex Dots = JsRegex.Create(@"\.", "g");
    /// <summary>
    /// The Noon, Midnight, Morning, Afternoon and Evening patterns are only used by ParseClock when
    /// no numeric time was found, and give 12:00, 0:00, 9:00, 15:00 and 19:00 in that order.
    /// </summary>
    private static readonly Regex Noon = JsRegex.Create(@"\b(?:noon|mittag)\b|(?:^|\s)öğlen?(?:$|\s)", "");
    private static readonly Regex Midnight = JsRegex.Create(@"\b(?:midnight|mitternacht)\b|(?:^|\s)gece yarısı(?:$|\s)", "");
    private static readonly Regex Morning = JsRegex.Create(@"\b(?:this\s+)?morning\b|(?:^|\s)sabah(?:$|\s)|\bmorgen früh\b", "");
    private static readonly Regex Afternoon = JsRegex.Create(@"\b(?:this\s+)?afternoon\b|(?:^|\s)öğleden sonra(?:$|\s)|\bnachmittag\b", "");
    // "Tonight", "bu gece" and "heute abend" are left out, so that they give no clock time and
    // take Tonight's default hour in ParseNaturalDateTime, where a passed one becomes an hour from
    // now.
    private static readonly Regex Evening = JsRegex.Create(@"\b(?:this\s+)?evening\b|(?:^|\s)akşam(?:$|\s)|\b(?<!heute )abend\b", "");
    /// <summary>
    /// Checked before Tomorrow, because "day after tomorrow" contains "tomorrow".
    /// </summary>
    private static readonly Regex DayAfterTomorrow = JsRegex.Create(@"\bday after tomorrow\b|(?:^|\s)(?:übermorgen|öbür gün)(?:$|\s|[,.])", "");
    private static readonly Regex Tomorrow = JsRegex.Create(@"\b(?:tomorrow|morgen)\b|(?:^|\s)yarın(?:$|\s|[,.])", "");
    // "Heute abend" is left to Tonight, for its default hour.
    private static readonly Regex Today = JsRegex.Create(@"\b(?:today|heute(?! abend))\b|(?:^|\s)bugün(?:$|\s|[,.])", "");
    private static readonly Regex Tonight = JsRegex.Create(@"\b(?:tonight|heute abend)\b|(?:^|\s)bu gece(?:$|\s|[,.])", "");
    /// <summary>
    /// "in 3 days" or "in 2 weeks"; the German and Turkish forms below are read the same way, and
    /// WeekUnit decides whether to multiply by 7.
    /// </summary>
    private static readonly Regex RelativeEn = JsRegex.Create(@"\bin\s+(\d{1,2})\s+(day|days|week|weeks)\b", "");
    private static readonly Regex RelativeDe = JsRegex.Create(@"\bin\s+(\d{1,2})\s+(tag|tagen|woche|wochen)\b", "");
    private static readonly Regex RelativeTr = JsRegex.Create(@"(?:^|\s)(\d{1,2})\s+(gün|hafta)\s+sonra(?:$|\s|[,.])", "");
    private static readonly Regex WeekUnit = JsRegex.Create("week|woche|hafta", "");
    private static readonly Regex NextWeek = JsRegex.Create(@"\b(?:next week|nächste woche)\b|(?:^|\s)gelecek hafta(?:$|\s|[,.])", "");
    /// <summary>
    /// The optional "this" makes "this weekend" and "weekend" both resolve to the next Saturday.
    /// </summary>
    private static readonly Regex Weekend = JsRegex.Create(@"\b(?:(?:this\s+)?weekend|wochenende)\b|(?:^|\s)hafta sonu(?:$|\s|[,.])", "");
    /// <summary>
    /// Group 1 is an optional qualifier and group 2 the alias. Only ThisLike qualifiers change the
    /// result; "next" does not add a week.
    /// </summary>
    private static readonly Regex Weekday = JsRegex.Create(@"(?:^|\s)(?:(next|this|gelecek|bu|nächsten?|diesen?)\s+)?(" + string.Join("|", WeekdayAliases.Select(p => p.Key)) + @")(?=$|\s|[,.])", "u");
    private static readonly Regex ThisLike = JsRegex.Create("^(?:this|bu|diese)", "");
    private static readonly string MonthNames = string.Join("|", Months.Select(p => p.Key));
    /// <summary>
    /// Month name then day, with an optional ordinal suffix and an optional four-digit year in
    /// group 3. DayFirst below takes the reverse order with an optional "of".
    /// </summary>
    private static readonly Regex MonthFirst = JsRegex.Create(Start + @"(" + MonthNames + @")\s+(\d{1,2})(?:st|nd|rd|th)?(?:,?\s+(\d{4}))?\b", "");
    private static readonly Regex DayFirst = JsRegex.Create(@"\b(\d{1,2})(?:st|nd|rd|th)?\s+(?:of\s+)?(" + MonthNames + @")(?:,?\s+(\d{4}))?\b", "");
    /// <summary>
    /// Only years 2000–2099 are accepted; the month and day digits are not range-checked here.
    /// </summary>
    private static readonly Regex IsoDate = JsRegex.Create(@"\b(20\d{2})-(\d{2})-(\d{2})\b", "");
    /// <summary>
    /// Each entry is a Words pattern: the first list must match whole words, and the second holds
    /// stems that may be followed by any letters (e.g. "temizl" matches "temizlik").
    /// InferAreaFromText counts the matches of each entry.
    /// </summary>
    private static readonly (string Area, Regex Pattern)[] AreaVocabulary = [
        (TaskAreas.Meals, Words(
            "breakfast|brunch|lunch|dinner|supper|meals?|meal prep|snacks?|eat|eats|eating|cook|cooks|cooking|bake|baking|recipes?|grocery|groceries|food|foods|pancakes?|waffles?|crepes?|omelet(?:te)?s?|eggs?|pasta|pizza|salad|soup|sandwich(?:es)?|rice|bread|toast|cake|cookies|dessert|smoothie|oatmeal|porridge|cereal|chicken|steak|fish|vegetables|veggies|fruit|burgers?|noodles|curry|stew|leftovers|protein|drink water|hydrate|takeaway|takeout|order food|frühstück|mittagessen|abendessen|kochen|backen|essen|lebensmittel|pfannkuchen|kuchen",
            "kahvaltı|yemek|yemeğ|öğle yemeğ|akşam yemeğ|pişir|market alışveriş|krep|pankek|çorba|salata|makarna")),
        (TaskAreas.Home, Words(
            "clean|cleaning|tidy|declutter|laundry|dishes|dishwasher|wash the|vacuum|mop|dust|trash|garbage|bins?|recycling|kitchen|bathroom|bedroom|living room|garage|house|home|apartment|repair|plumber|electrician|landlord|rent|bills?|utilit(?:y|ies)|electricity|internet bill|garden|plants|mow|lawn|furniture|bed sheets|ironing|iron the|lightbulb|boiler|fridge|oven|putzen|wäsche|abwasch|staubsaugen|müll|wohnung|miete|haushalt|aufräumen",
            "temizl|çamaşır|bulaşık|süpür|çöp|kira|fatura|tamir|ev işi|evi |evin")),
        (TaskAreas.Personal, Words(
            "dentist|doctor|gp|hospital|clinic|pharmacy|medicine|meds|pills|vitamins|therapy|therapist|checkup|health|gym|workout|work out|working out|exercise|running|jog|jogging|walk|walking|yoga|swim|swimming|stretch|meditate|meditation|sleep|nap|haircut|barber|hairdresser|nails|shower|skincare|family|mom|mum|dad|mother|father|parents|brother|sister|wife|husband|kids|son|daughter|grandma|grandpa|friends?|birthday|anniversary|gift|present|wedding|party|date night|movie|hobby|guitar|piano|pray|prayer|mosque|church|passport|visa|vacation|holiday|trip|travel|flight|hotel|pack|shopping|shoes|clothes|appointment|arzt|zahnarzt|apotheke|sport|spazieren|mama|papa|freund|freundin|geburtstag|urlaub|friseur",
            "doktor|diş|hastane|eczane|ilaç|spor|yürüyüş|koşu|anne|baba|kardeş|arkadaş|doğum gün|tatil|berber|kuaför|namaz|cami")),
        (DefaultArea, Words(
            "meeting|meetings|standup|stand-up|sync|one-on-one|email|emails|e-mail|report|reports|deck|slides|presentation|proposal|contract|invoice|invoices|client|clients|customer|customers|vendor|supplier|boss|manager|colleague|coworker|team|office|work|shift|project|review|pull request|deploy|release|bug|ticket|spreadsheet|budget|quarterly|payroll|interview|onboarding|hiring|zoom|teams call|besprechung|bericht|kunde|kunden|büro|arbeit|präsentation|rechnung|kollege",
            "toplantı|rapor|müşteri|ofis|sunum|iş |işe|işi|patron|müdür|mesai"))
    ];
    /// <summary>
    /// Sets both the scoring order and tie-breaking: InferAreaFromText needs a strictly higher
    /// score to replace the leader, so a tie goes to the earlier area here.
    /// </summary>
    private static readonly string[] AreaTieOrder = [TaskAreas.Meals, TaskAreas.Home, TaskAreas.Personal, DefaultArea];
    /// <summary>
    /// Words too common to link a capture to a past task. Words under four letters are already
    /// excluded by LongWords.
    /// </summary>
    private static readonly HashSet<string> HistoryStopWords = new()
    {
        "about", "after", "again", "also", "before", "call", "check", "from", "have", "into", "just", "make", "need", "next", "remind", "send", "some", "that", "them", "then", "there", "this", "today", "tomorrow", "tonight", "week", "with", "your", "will", "when", "what", "bugün", "yarın", "heute", "morgen"
    };
    private static readonly Regex LongWords = JsRegex.Create(@"[\p{L}]{4,}", "gu");
    /// <summary>
    /// An explicit "area: home" or "list - meals" overrides inference. "meal" and "meals" both map
    /// to Meals, and any other captured word is returned as written.
    /// </summary>
    private static readonly Regex ExplicitArea = JsRegex.Create(@"\b(?:area|list)\s*(?::|-)?\s*(work|home|meals?|personal)\b", "");
    private static readonly Regex AtMention = JsRegex.Create(@"@([\p{L}][\p{L}\d'-]*)", "u");
    /// <summary>
    /// Captures up to three words after a contact verb; ParsePerson then trims them down to a name.
    /// </summary>
    private static readonly Regex NaturalPerson = JsRegex.Create(@"(?:waiting\s+(?:for|on)|follow\s+up\s+with|ask|call|text|email|message)\s+([\p{L}][\p{L}'-]*(?:\s+[\p{L}][\p{L}'-]*){0,2})", "iu");
    /// <summary>
    /// ParsePerson cuts the captured words at the first of these, so "call mom about rent" keeps
    /// only "mom".
    /// </summary>
    private static readonly HashSet<string> PersonStopWords = new()
    {
        "about", "at", "before", "by", "category", "due", "for", "in", "next", "on", "project", "regarding", "today", "tomorrow", "tonight", "urgent", "and", "to"
    };
    private static readonly HashSet<string> PersonLeading = new() { "the", "my", "a", "an", "back" };
    /// <summary>
    /// The lazy capture stops before the next option keyword, punctuation or the end, so "project:
    /// garden redo due friday" yields "garden redo".
    /// </summary>
    private static readonly Regex ExplicitCategory = JsRegex.Create(@"\b(?:category|project)\b\s*(?::|-)?\s*([^,;.]+?)(?=\s+\b(?:area|at|by|deadline|due|duration|for\s+\d|next|priority|remind|takes?|today|tomorrow|tonight|urgent)\b|[,;.]|$)", "i");
    private static readonly Regex HashTag = JsRegex.Create(@"#([\w-]+)", "");
    private const string WeekdaysEn = "sunday|monday|tuesday|wednesday|thursday|friday|saturday";
    /// <summary>
    /// Removes a leading spoken wake phrase and its trailing comma or spaces before any other title
    /// cleanup.
    /// </summary>
    private static readonly Regex HeyAnchor = JsRegex.Create(@"^hey\s+(?:life\s*)?anchor[,\s]*", "i");
    private static readonly Regex Please = JsRegex.Create(@"^please\s+", "i");
    /// <summary>
    /// The lazy ".*?" stops at the first "to", so "remind me tomorrow to call mom" keeps "call
    /// mom".
    /// </summary>
    private static readonly Regex RemindMeTo = JsRegex.Create(@"^remind me\b.*?\bto\s+(.+)$", "i");
    private static readonly Regex ErinnereMich = JsRegex.Create(@"^erinnere mich\b.*?\bdaran[,]?\s+(.+)$", "i");
    private static readonly Regex Preamble = JsRegex.Create(@"^(?:remember to|i need to|i have to|i want to|i should|add (?:a )?task to)\s+", "i");
    /// <summary>
    /// Cuts everything from the first comma or semicolon followed by an option keyword, e.g. ",
    /// urgent, takes 20 minutes".
    /// </summary>
    private static readonly Regex TrailingOptions = JsRegex.Create(@"\s*[,;]\s*(?:urgent|asap|immediately|high priority|low priority|no rush|category\b|project\b|area\b|duration\b|takes?\b).*$", "i");
    /// <summary>
    /// Removes preposition-led times. It runs on normalized text, so spoken times are already in
    /// digit form by this point.
    /// </summary>
    private static readonly Regex TimesAnywhere = JsRegex.Create(@"\s*\b(?:at|by|before|around|until|till|from|after|um|gegen|bis|saat)\s+\d{1,2}(?::\d{2})?(?:['’]?(?:de|da|te|ta))?\s*(?:a\.?m\.?|p\.?m\.?|o['’]?clock|uhr)?(?=$|[\s,.;!?])", "giu");
    private static readonly Regex BareTimes = JsRegex.Create(@"\s*\b\d{1,2}(?::\d{2})?\s*(?:a\.?m\.?|p\.?m\.?|o['’]?clock|uhr)(?=$|[\s,.;!?])", "giu");
    private static readonly Regex PartsOfDay = JsRegex.Create(@"\s*\b(?:in the (?:morning|afternoon|evening)|at night|this (?:morning|afternoon|evening))\b", "gi");
    private static readonly Regex DayWordsInTitle = JsRegex.Create(@"\s*\b(?:the\s+)?(?:day after tomorrow|today|tomorrow|tonight|next week|this weekend)\b(?!['’])", "gi");
    private static readonly Regex WeekdaysInTitle = JsRegex.Create($@"\s*\b(?:on|next|this)\s+(?:{WeekdaysEn})\b", "gi");
    private static readonly Regex ForeignDayWords = JsRegex.Create(@"(?:^|\s+)(?:bugün|yarın|öbür gün|bu gece|gelecek hafta|heute abend|heute|übermorgen|morgen früh|morgen|nächste woche)(?=$|[\s,.;!?])", "giu");
    /// <summary>
    /// Removes a connector left hanging at the end after the day and time words are removed, e.g.
    /// "pay rent by tomorrow" becomes "pay rent by" and then "pay rent".
    /// </summary>
    private static readonly Regex HangingConnector = JsRegex.Create(@"\s+(?:and\s+)?(?:by|on|at|due(?:\s+(?:on|by))?|deadline(?:\s+is)?|remind me|um|saat)\s*$", "i");
    private static readonly Regex DoubleSpace = JsRegex.Create(@"\s{2,}", "g");
    private static readonly Regex EdgePunctuation = JsRegex.Create(@"^[\s,;:-]+|[\s,;:-]+$", "g");
    /// <summary>
    /// Tells whether a fragment holds any day cue at all; DateFromMarker uses it to decide whether
    /// to borrow a day cue from before a marker.
    /// </summary>
    private static readonly Regex DayWords = JsRegex.Create(string.Join("|",
        @"\b(?:today|tomorrow|tonight|weekend|next week|heute|morgen|übermorgen|wochenende|nächste woche)\b",
        @"(?:^|\s)(?:bugün|yarın|öbür gün|bu gece|gelecek hafta|hafta sonu)(?:$|\s|[,.])",
        @"\bin\s+\d{1,2}\s+(?:days?|weeks?|tag|tagen|wochen?)\b",
        @"\d{1,2}\s+(?:gün|hafta)\s+sonra",
        @"(?:^|\s)(?:" + string.Join("|", WeekdayAliases.Select(p => p.Key)) + @")(?=$|\s|[,.])",
        @"\b(?:" + MonthNames + @")\s+\d",
        @"\d(?:st|nd|rd|th)?\s+(?:of\s+)?(?:" + MonthNames + @")\b",
        @"\b20\d{2}-\d{2}-\d{2}\b"), "iu");
    /// <summary>
    /// ReminderMarker and DeadlineMarker have no ignore-case flag and are only run on lowered text.
    /// </summary>
    private static readonly Regex ReminderMarker = JsRegex.Create(@"\b(?:remind me|reminder)\b", "");
    private static readonly Regex DeadlineMarker = JsRegex.Create(@"\b(?:deadline|due|by|before|until|till)\b", "");
    private static readonly Regex UrgentWords = JsRegex.Create("urgent|asap|immediately|critical", "i");
    private static readonly Regex HighWords = JsRegex.Create(@"\b(?:high priority|important)\b", "i");
    private static readonly Regex LowWords = JsRegex.Create(@"\blow priority|no rush|whenever\b", "i");
    /// <summary>
    /// An explicit "not urgent" lowers priority to Low, not just cancelling the Urgent words.
    /// </summary>
    private static readonly Regex NotUrgent = JsRegex.Create(@"\bnot\s+(?:that\s+|very\s+|super\s+)?urgent\b", "i");
    private static readonly Regex WaitingWords = JsRegex.Create(@"waiting\s+(?:for|on)|follow\s+up", "i");
    private static readonly Regex SomedayWords = JsRegex.Create(@"\b(?:someday|maybe later|eventually|not now)\b", "i");
    private static readonly Regex NextWords = JsRegex.Create(@"\b(?:make it next|next action)\b", "i");
    private static readonly Regex ScheduledWords = JsRegex.Create(@"\bscheduled\b", "i");
    /// <summary>
    /// Reads "takes 2h", "for 45 minutes" or "duration: 30m". The lead-in is optional, so a bare
    /// number with a unit also matches.
    /// </summary>
    private static readonly Regex NumericDuration = JsRegex.Create(@"\b(?:for|takes?|duration\s*(?::|-)?)?\s*(\d{1,3})\s*(hours?|hrs?|h|minutes?|mins?|m)" + End, "i");
    private static readonly Regex HalfAnHour = JsRegex.Create(@"\bhalf an hour\b", "i");
    private static readonly Regex OneHour = JsRegex.Create(@"\b(?:an|one) hour\b", "i");
    private static readonly Regex HourUnit = JsRegex.Create("^h|hour|hr", "i");
    private static readonly Regex AnyHour = JsRegex.Create(@"\b(?:half an|an|one) hour\b", "i");
    /// <summary>
    /// Everything after "details:" or "note:" up to a semicolon becomes the task's details.
    /// </summary>
    private static readonly Regex DetailsNote = JsRegex.Create(@"\b(?:details?|note)\s*:\s*([^;]+)", "i");

    /// <summary>
    /// Keys are ordinal, and a repeated key keeps the value listed last.
    /// </summary>
    private static Dictionary<string, int> ToMap((string Key, int Value)[] pairs)
    {
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (key, value) in pairs) map[key] = value;
        return map;
    }

    /// <summary>
    /// Counts matches that have no negation just before them. Each search resumes after the
    /// previous match, and a zero-length match advances by one so the loop cannot stall. The window
    /// holds up to 24 characters before the match. It is widened by one when the match begins with
    /// the boundary character consumed by Start, so that character is included. For "don't cook",
    /// the window "don't " matches NegationTail and the count stays 0.
    /// </summary>
    private static int CountUnnegated(string text, Regex pattern)
    {
        var count = 0;
        for (var index = 0; index <= text.Length;)
        {
            var match = pattern.Match(text, index);
            if (!match.Success) break;
            var window = text[Math.Max(0, match.Index - 24)..Math.Min(text.Length, match.Index + (StartsWithNonLetter.IsMatch(match.Value) ? 1 : 0))];
            if (!NegationTail.IsMatch(window)) count++;
            index = match.Length == 0 ? match.Index + 1 : match.Index + match.Length;
        }
        return count;
    }

    public static bool MatchesUnnegated(string text, Regex pattern) => CountUnnegated(text, pattern) > 0;

    /// <summary>
    /// Keys from second replace the value of an equal key in first in place, keeping first's order,
    /// and new keys are appended.
    /// </summary>
    private static (string Key, int Value)[] Merge((string Key, int Value)[] first, (string Key, int Value)[] second)
    {
        var merged = first.ToList();
        foreach (var (key, value) in second)
        {
            var index = merged.FindIndex(pair => pair.Key == key);
            if (index >= 0) merged[index] = (key, value);
            else merged.Add((key, value));
        }
        return merged.ToArray();
    }

    /// <summary>
    /// Longest keys come first so that "twenty five" is tried before "twenty"; each key is escaped
    /// before joining.
    /// </summary>
    private static string Alternation((string Key, int Value)[] words) => string.Join("|", words.Select(pair => pair.Key).OrderByDescending(key => key.Length).Select(JsRegex.Escape));

    /// <summary>
    /// Digit strings are parsed and words are looked up in lowercase; an unknown word gives 0.
    /// </summary>
    private static int HourValue(string value, Dictionary<string, int> words) => Digits.IsMatch(value) ? int.Parse(value) : words.TryGetValue(JsRegex.Lower(value), out var mapped) ? mapped : 0;
    /// <summary>
    /// Minutes are always two digits: (7, 5) gives "7:05".
    /// </summary>
    private static string ClockText(int hour, int minute) => $"{hour}:{minute:00}";
    /// <summary>
    /// Steps back on a 12-hour dial, so 1 becomes 12; used by "quarter to" and German
    /// "halb"/"viertel vor".
    /// </summary>
    private static int PreviousHour(int hour) => hour == 1 ? 12 : hour - 1;
    /// <summary>
    /// Returns the boundary character that Start consumed, so the replacement can put it back.
    /// </summary>
    private static string FirstChar(string match) => match.Length > 0 ? match[..1] : "";

    /// <summary>
    /// Rewrites spoken clock times and durations into the digit forms that ParseClock,
    /// NumericDuration and the title patterns read. The order matters: duration rewrites come after
    /// the clock rewrites, and HourAndAHalf comes before SpokenDuration.
    /// </summary>
    public static string NormalizeSpokenTimes(string text)
    {
        // When the match begins with the boundary character and not "half"/"quarter", that
        // character is kept: " half past 7" becomes " 7:30".
        var normalized = HalfQuarterPast.Replace(text, m =>
            (m.Value.StartsWith(m.Groups[1].Value, StringComparison.Ordinal) ? "" : FirstChar(m.Value)) +
            ClockText(HourValue(m.Groups[2].Value, EnHourMap), JsRegex.Lower(m.Groups[1].Value) == "half" ? 30 : 15));
        normalized = QuarterTo.Replace(normalized, m => (StartsWithQuarter.IsMatch(m.Value) ? "" : FirstChar(m.Value)) + ClockText(PreviousHour(HourValue(m.Groups[1].Value, EnHourMap)), 45));
        normalized = OClock.Replace(normalized, m => (LetterOrDigitFirst.IsMatch(m.Value) ? "" : FirstChar(m.Value)) + ClockText(HourValue(m.Groups[1].Value, EnHourMap), 0));
        // The preposition in group 1 is kept. A spoken minute word is looked up with its hyphen
        // turned into a space first, then as written, and an unknown word gives 0 minutes. "at two
        // forty-five" becomes "at 2:45". Group 2 can only hold an EnHours word, so the indexer
        // lookup on its lowercase form finds a key.
        normalized = AtWordHour.Replace(normalized, m =>
        {
            var spoken = JsRegex.Group(m, 3);
            var minutes = 0;
            if (!string.IsNullOrEmpty(spoken))
            {
                var key = JsRegex.Lower(spoken);
                var index = key.IndexOf('-');
                var keyNoHyphen = index >= 0 ? key[..index] + " " + key[(index + 1)..] : key;
                minutes = EnMinuteMap.TryGetValue(keyNoHyphen, out var hyphenMinute) ? hyphenMinute : EnMinuteMap.TryGetValue(key, out var spokenMinute) ? spokenMinute : 0;
            }
            return $"{m.Groups[1].Value} {ClockText(EnHourMap[JsRegex.Lower(m.Groups[2].Value)], minutes)}";
        });
        normalized = DotTime.Replace(normalized, m => $"{m.Groups[1].Value} {m.Groups[2].Value}:{m.Groups[3].Value}");
        normalized = DotMeridiem.Replace(normalized, m => $"{m.Groups[1].Value}:{m.Groups[2].Value} {m.Groups[3].Value}");
        // Repeated spaces in the hour words are collapsed before lookup, and the presence of
        // "buçuk" adds 30 minutes.
        normalized = TurkishSaat.Replace(normalized, m => (StartsWithSaat.IsMatch(m.Value) ? "" : FirstChar(m.Value)) + "saat " + ClockText(TrHourMap.GetValueOrDefault(Spaces.Replace(JsRegex.Lower(m.Groups[1].Value), " ")), JsRegex.Group(m, 2) != null ? 30 : 0));
        normalized = GermanHalb.Replace(normalized, m => (StartsWithUmGegenBis.IsMatch(m.Value) ? "" : FirstChar(m.Value)) + m.Groups[1].Value + " " + ClockText(PreviousHour(HourValue(m.Groups[2].Value, DeHourMap)), 30));
        // "viertel nach 3" becomes 3:15, and "viertel vor 3" becomes 2:45 via PreviousHour.
        normalized = GermanViertel.Replace(normalized, m =>
        {
            var hour = HourValue(m.Groups[3].Value, DeHourMap);
            var clock = JsRegex.Lower(m.Groups[2].Value) == "nach" ? ClockText(hour, 15) : ClockText(PreviousHour(hour), 45);
            return (StartsWithUmGegenBis.IsMatch(m.Value) ? "" : FirstChar(m.Value)) + m.Groups[1].Value + " " + clock;
        });
        normalized = GermanUm.Replace(normalized, m => (StartsWithUmGegenBis.IsMatch(m.Value) ? "" : FirstChar(m.Value)) + m.Groups[1].Value + " " + ClockText(DeHourMap.GetValueOrDefault(JsRegex.Lower(m.Groups[2].Value)), 0));
        normalized = GermanUhr.Replace(normalized, m => (LetterOrDigitFirst.IsMatch(m.Value) ? "" : FirstChar(m.Value)) + ClockText(HourValue(m.Groups[1].Value, DeHourMap), int.TryParse(JsRegex.Group(m, 2), out var minute) ? minute : 0));
        normalized = HourAndAHalf.Replace(normalized, "90 minutes");
        normalized = SpokenDuration.Replace(normalized, m => $"{m.Groups[1].Value} {DurationMap.GetValueOrDefault(JsRegex.Lower(m.Groups[2].Value))} {m.Groups[3].Value}");
        return normalized;
    }

    /// <summary>
    /// Returns a 24-hour time, or null when nothing clock-like is found. The meridiem is compared
    /// after its dots are removed. Hours 1–7 with no meridiem and no AM cue are taken as PM. For
    /// example, "at 3" gives 15:00, "at 8" stays 8:00, "dinner at 8" gives 20:00 and "at 07" stays
    /// 7:00. Minutes are capped at 59. An hour above 23 after conversion falls through to the
    /// part-of-day words.
    /// </summary>
    private static (int Hour, int Minute)? ParseClock(string text)
    {
        var lower = JsRegex.Lower(text);
        Match? match = null;
        foreach (var pattern in ClockPatterns)
        {
            var found = pattern.Match(lower);
            if (found.Success) { match = found; break; }
        }
        if (match != null)
        {
            var raw = match.Groups[1].Value;
            var hour = int.Parse(raw);
            var minute = Math.Min(59, string.IsNullOrEmpty(JsRegex.Group(match, 2)) ? 0 : int.Parse(JsRegex.Group(match, 2)!));
            var meridiem = JsRegex.Group(match, 3) is { } meridiemText ? Dots.Replace(meridiemText, "") : null;
            var ambiguous = meridiem == null && !LeadingZeroHour.IsMatch(raw);
            if (meridiem == "pm" && hour < 12) hour += 12;
            else if (meridiem == "am" && hour == 12) hour = 0;
            else if (ambiguous && hour >= 1 && hour <= 11 && PmHint.IsMatch(lower) && !AmHint.IsMatch(lower)) hour += 12;
            else if (ambiguous && hour >= 1 && hour <= 7 && !AmHint.IsMatch(lower)) hour += 12;
            if (hour <= 23) return (hour, minute);
        }
        if (Noon.IsMatch(lower)) return (12, 0);
        if (Midnight.IsMatch(lower)) return (0, 0);
        if (Morning.IsMatch(lower)) return (9, 0);
        if (Afternoon.IsMatch(lower)) return (15, 0);
        if (Evening.IsMatch(lower)) return (19, 0);
        return null;
    }

    /// <summary>
    /// Returns an ISO string, or null when no day or clock cue is found. Day cues are checked in a
    /// fixed order, and each later cue is tried only while nothing has been found yet. The hour
    /// comes from the clock, or from a default set by the cue: 9, 17 for today, 19 for tonight and
    /// 10 for the weekend.
    /// </summary>
    public static string? ParseNaturalDateTime(string rawText, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var text = NormalizeSpokenTimes(rawText);
        var lower = JsRegex.Lower(text);
        var clock = ParseClock(text);
        var date = new JsDate(now, zone);
        JsDate? found = null;
        var defaultHour = 9;
        // "today" and "tonight" keep the current date but change the default hour.
        if (DayAfterTomorrow.IsMatch(lower)) found = date.Clone().SetDate(date.GetDate() + 2);
        else if (Tomorrow.IsMatch(lower)) found = date.Clone().SetDate(date.GetDate() + 1);
        else if (Today.IsMatch(lower)) { found = date.Clone(); defaultHour = 17; }
        else if (Tonight.IsMatch(lower)) { found = date.Clone(); defaultHour = 19; }

        var relativeEn = RelativeEn.Match(lower);
        var relativeDe = RelativeDe.Match(lower);
        var relativeTr = RelativeTr.Match(lower);
        if (found == null && (relativeEn.Success || relativeDe.Success || relativeTr.Success))
        {
            // When several relative forms match, English wins over German, and German over
            // Turkish. "in 2 weeks" adds 14 days.
            var relative = relativeEn.Success ? relativeEn : relativeDe.Success ? relativeDe : relativeTr;
            found = date.Clone();
            found.SetDate(found.GetDate() + int.Parse(relative.Groups[1].Value) * (WeekUnit.IsMatch(relative.Groups[2].Value) ? 7 : 1));
        }
        if (found == null && NextWeek.IsMatch(lower)) found = date.Clone().SetDate(date.GetDate() + 7);
        if (found == null && Weekend.IsMatch(lower))
        {
            found = date.Clone();
            // Finds the next Saturday, and a week later when today is Saturday: on a Thursday, (6
            // - 4 + 7) % 7 = 2 days.
            var delta = (6 - found.GetDay() + 7) % 7;
            found.SetDate(found.GetDate() + (delta == 0 ? 7 : delta));
            defaultHour = 10;
        }

        var weekdayMatch = Weekday.Match(lower);
        if (found == null && weekdayMatch.Success)
        {
            found = date.Clone();
            // The same weekday as today moves a week ahead unless it is qualified by
            // this/bu/diese. "Friday" on a Wednesday is (5 - 3 + 7) % 7 = 2 days ahead, with or
            // without "next".
            var delta = (WeekdayMap[weekdayMatch.Groups[2].Value] - found.GetDay() + 7) % 7;
            if (delta == 0 && !ThisLike.IsMatch(JsRegex.Group(weekdayMatch, 1) ?? "")) delta = 7;
            found.SetDate(found.GetDate() + delta);
        }

        var monthFirst = MonthFirst.Match(lower);
        var dayFirst = DayFirst.Match(lower);
        if (found == null && (monthFirst.Success || dayFirst.Success))
        {
            // When both orders match, month-first wins.
            var month = monthFirst.Success ? MonthMap[monthFirst.Groups[1].Value] : MonthMap[dayFirst.Groups[2].Value];
            var day = int.Parse(monthFirst.Success ? monthFirst.Groups[2].Value : dayFirst.Groups[1].Value);
            var yearText = (monthFirst.Success ? JsRegex.Group(monthFirst, 3) : null) ?? (dayFirst.Success ? JsRegex.Group(dayFirst, 3) : null);
            var year = yearText != null ? int.Parse(yearText) : date.GetFullYear();
            found = JsDate.FromLocalParts(year, month, day, 0, 0, 0, 0, zone);
            var today = JsDate.FromLocalParts(date.GetFullYear(), date.GetMonth(), date.GetDate(), 0, 0, 0, 0, zone);
            // A date with no year that falls before today's midnight moves to next year; a date
            // for today itself stays, and an explicit year is never moved.
            if (yearText == null && found.GetTime() < today.GetTime()) found = JsDate.FromLocalParts(++year, month, day, 0, 0, 0, 0, zone);
        }

        var iso = IsoDate.Match(lower);
        if (found == null && iso.Success) found = JsDate.FromLocalParts(int.Parse(iso.Groups[1].Value), int.Parse(iso.Groups[2].Value) - 1, int.Parse(iso.Groups[3].Value), 0, 0, 0, 0, zone);
        // With only a clock, today at that time is used, or tomorrow if that time is not after
        // now: at 14:00, "call at 9" gives 9:00 the next day.
        if (found == null && clock != null)
        {
            found = date.Clone().SetHours(clock.Value.Hour, clock.Value.Minute, 0, 0);
            if (found.GetTime() <= date.GetTime()) found.SetDate(found.GetDate() + 1);
            return found.ToIsoString();
        }
        if (found == null) return null;
        found.SetHours(clock?.Hour ?? defaultHour, clock?.Minute ?? 0, 0, 0);
        // Tonight with no clock, once 19:00 has passed, becomes one hour from now, with the local
        // seconds and milliseconds removed: 21:14:37.250 gives 22:14:00.000.
        if (clock == null && Tonight.IsMatch(lower) && found.GetTime() <= date.GetTime())
        {
            found = new JsDate(now.AddHours(1), zone);
            var local = TimeZoneInfo.ConvertTime(found.Instant, zone);
            found = new JsDate(found.Instant.AddSeconds(-local.Second).AddMilliseconds(-local.Millisecond), zone);
        }
        return found.ToIsoString();
    }

    /// <summary>
    /// Builds a vocabulary pattern where list entries must be whole words and stems may run on into
    /// longer words.
    /// </summary>
    private static Regex Words(string list, string stems = "") => JsRegex.Create(
        $"{Start}(?:{list}{(stems.Length > 0 ? "|(?:" + stems + @")\p{L}*" : "")}){End}", "giu");

    /// <summary>
    /// Returns the area with the highest count of unnegated vocabulary matches, or null when all
    /// counts are zero. "cook dinner and clean kitchen" scores Meals 2 and Home 2, and Meals wins
    /// by tie order.
    /// </summary>
    public static string? InferAreaFromText(string text)
    {
        var lower = JsRegex.Lower(text);
        string? best = null;
        var bestScore = 0;
        foreach (var area in AreaTieOrder)
        {
            var pattern = AreaVocabulary.First(entry => entry.Area == area).Pattern;
            var score = CountUnnegated(lower, pattern);
            if (score > bestScore) { best = area; bestScore = score; }
        }
        return best;
    }

    /// <summary>
    /// Gives the set of lowercase runs of four or more letters, minus the stop words.
    /// </summary>
    private static HashSet<string> SignificantWords(string text) =>
        LongWords.Matches(JsRegex.Lower(text)).Select(match => match.Value).Where(word => !HistoryStopWords.Contains(word)).ToHashSet();

    /// <summary>
    /// Looks only at the last 400 history items. Each item adds at most one vote, to its own area,
    /// when it shares any significant word with the text. The leader is returned only if it has
    /// votes and strictly more than the runner-up, so a 2–2 tie gives null.
    /// </summary>
    public static string? InferAreaFromHistory(string text, IReadOnlyList<HistoryItem>? history)
    {
        var words = SignificantWords(text);
        if (words.Count == 0 || history == null || history.Count == 0) return null;
        var votes = new Dictionary<string, int> { [DefaultArea] = 0, [TaskAreas.Home] = 0, [TaskAreas.Meals] = 0, [TaskAreas.Personal] = 0 };
        foreach (var item in history.Skip(Math.Max(0, history.Count - 400)))
        {
            foreach (var word in SignificantWords(item.Title))
            {
                if (!words.Contains(word)) continue;
                votes[item.Area] = votes.GetValueOrDefault(item.Area) + 1;
                break;
            }
        }
        var ranked = AreaTieOrder.Select(area => (Area: area, Score: votes.GetValueOrDefault(area))).OrderByDescending(pair => pair.Score).ToList();
        return ranked[0].Score > 0 && ranked[0].Score > ranked[1].Score ? ranked[0].Area : null;
    }

    private static string ParsePerson(string text, IReadOnlyList<Person>? people)
    {
        var known = (people ?? Array.Empty<Person>()).OrderByDescending(person => person.Name.Length).FirstOrDefault(person => JsRegex.Create(@"\b" + JsRegex.Escape(person.Name) + @"\b", "i").IsMatch(text));
        if (known != null) return known.Name;
        var mention = AtMention.Match(text);
        if (mention.Success) return mention.Groups[1].Value;
        var natural = NaturalPerson.Match(text);
        if (!natural.Success) return "";
        var words = Spaces.Split(natural.Groups[1].Value).ToList();
        while (words.Count > 0 && PersonLeading.Contains(JsRegex.Lower(words[0]))) words.RemoveAt(0);
        var stop = words.FindIndex(word => PersonStopWords.Contains(JsRegex.Lower(word)));
        return string.Join(" ", words.Take(stop < 0 ? 2 : stop).Take(2));
    }

    /// <summary>
    /// Tries a known category name, longest first, then an explicit "category:"/"project:" value,
    /// then the first hashtag with its hyphens turned into spaces ("#home-office" gives "home
    /// office"). Returns "" when none is found.
    /// </summary>
    private static string ParseCategory(string text, IReadOnlyList<Category>? categories)
    {
        var known = (categories ?? Array.Empty<Category>()).OrderByDescending(category => category.Name.Length).FirstOrDefault(category => JsRegex.Create(@"\b" + JsRegex.Escape(category.Name) + @"\b", "i").IsMatch(text));
        if (known != null) return known.Name;
        var explicitMatch = ExplicitCategory.Match(text);
        var raw = explicitMatch.Success ? JsRegex.Group(explicitMatch, 1)?.Trim() : null;
        if (!string.IsNullOrEmpty(raw)) return raw;
        var hash = HashTag.Match(text);
        return hash.Success ? hash.Groups[1].Value.Replace('-', ' ') : "";
    }

    /// <summary>
    /// Strips wake words, request phrasing, options, times and day words from the capture. "remind
    /// me to call mom tomorrow at 5pm" becomes "call mom tomorrow at 5pm", then "call mom
    /// tomorrow", then "call mom". If nothing is left, the trimmed raw input is returned, not the
    /// normalized text.
    /// </summary>
    public static string CleanTitle(string rawInput)
    {
        var normalized = NormalizeSpokenTimes(rawInput);
        var text = Please.Replace(HeyAnchor.Replace(normalized.Trim(), "", 1), "", 1);
        var remind = RemindMeTo.Match(text);
        if (remind.Success) text = remind.Groups[1].Value;
        var erinnere = ErinnereMich.Match(text);
        if (erinnere.Success) text = erinnere.Groups[1].Value;
        text = Preamble.Replace(text, "", 1);
        // Trailing options are cut before the time and day removal, so ", urgent, due friday" goes
        // as a whole.
        text = TrailingOptions.Replace(text, "", 1);
        text = TimesAnywhere.Replace(text, "");
        text = BareTimes.Replace(text, "");
        text = PartsOfDay.Replace(text, "");
        text = DayWordsInTitle.Replace(text, "");
        text = WeekdaysInTitle.Replace(text, "");
        text = ForeignDayWords.Replace(text, "");
        text = HangingConnector.Replace(text, "", 1);
        text = EdgePunctuation.Replace(DoubleSpace.Replace(text, " "), "").Trim();
        return text.Length > 0 ? text : rawInput.Trim();
    }

    /// <summary>
    /// Marker fields hold where the first reminder or deadline keyword starts, with a negative
    /// value for none. The date fields hold the whole-text date and the dates read from each marker
    /// onward.
    /// </summary>
    private sealed record When(int ReminderMarker, int DeadlineMarker, string? GenericDate, string? ReminderDate, string? DeadlineDate);

    private static When WhenFrom(string text, DateTimeOffset now, TimeZoneInfo zone)
    {
        var lower = JsRegex.Lower(text);
        var reminderMarker = JsRegex.Search(lower, ReminderMarker);
        var deadlineMarker = JsRegex.Search(lower, DeadlineMarker);
        var generic = ParseNaturalDateTime(text, now, zone);
        return new When(reminderMarker, deadlineMarker, generic, DateFromMarker(reminderMarker, text, now, zone), DateFromMarker(deadlineMarker, text, now, zone));
    }

    /// <summary>
    /// Parses from the marker onward. If that tail has no day cue but the text before the marker
    /// has one, the first earlier cue is prefixed. So "tomorrow, remind me at 9" is parsed as
    /// "tomorrow remind me at 9" and not as today at 9.
    /// </summary>
    private static string? DateFromMarker(int marker, string text, DateTimeOffset now, TimeZoneInfo zone)
    {
        if (marker < 0) return null;
        var after = marker <= text.Length ? text[marker..] : "";
        var before = text[..Math.Min(marker, text.Length)];
        if (DayWords.IsMatch(after) || !DayWords.IsMatch(before)) return ParseNaturalDateTime(after, now, zone);
        return ParseNaturalDateTime(DayWords.Match(before).Value + " " + after, now, zone);
    }

    /// <summary>
    /// The base priority is Urgent for unnegated urgent words, otherwise High when dated, otherwise
    /// Normal. "high priority"/"important" then forces High, even over Urgent; otherwise
    /// low-priority words or "not urgent" force Low. "call plumber, not urgent, by friday" ends as
    /// Low.
    /// </summary>
    private static string PriorityFrom(string raw, bool dated)
    {
        var priority = MatchesUnnegated(raw, UrgentWords) ? TaskPriorities.Urgent : dated ? TaskPriorities.High : TaskPriorities.Normal;
        if (MatchesUnnegated(raw, HighWords)) priority = TaskPriorities.High; else if (MatchesUnnegated(raw, LowWords) || NotUrgent.IsMatch(raw)) priority = TaskPriorities.Low;
        return priority;
    }

    /// <summary>
    /// Waiting comes from unnegated waiting phrases, otherwise Inbox. Someday words override it
    /// without a negation check, then next-action words, then "scheduled".
    /// </summary>
    private static string StatusFrom(string raw)
    {
        var status = MatchesUnnegated(raw, WaitingWords) ? TaskStatuses.Waiting : TaskStatuses.Inbox;
        if (SomedayWords.IsMatch(raw)) status = TaskStatuses.Someday; else if (MatchesUnnegated(raw, NextWords)) status = TaskStatuses.Next; else if (MatchesUnnegated(raw, ScheduledWords)) status = TaskStatuses.Scheduled;
        return status;
    }

    /// <summary>
    /// A category named like the project, compared case-insensitively, supplies its area first.
    /// Next comes an explicit area phrase, then vocabulary scores, then history votes on the
    /// cleaned title; null means none matched.
    /// </summary>
    private static string? AreaFrom(string raw, string project, IReadOnlyList<Category>? categories, IReadOnlyList<HistoryItem>? history)
    {
        var lower = JsRegex.Lower(raw);
        var category = (categories ?? Array.Empty<Category>()).FirstOrDefault(category => JsRegex.Lower(category.Name) == JsRegex.Lower(project));
        if (category != null) return category.Area;
        var explicitArea = ExplicitArea.Match(lower);
        if (explicitArea.Success) return explicitArea.Groups[1].Value.StartsWith("meal", StringComparison.Ordinal) ? TaskAreas.Meals : explicitArea.Groups[1].Value;
        return InferAreaFromText(raw) ?? InferAreaFromHistory(CleanTitle(raw), history);
    }

    public sealed record Person(string Name);
    public sealed record Category(string Name, string Area);
    public sealed record HistoryItem(string Title, string Area);
    /// <summary>
    /// AreaRecognized is false when the default area was used. DurationRecognized is true only for
    /// a numeric duration or an hour phrase, not for the default 10 minutes.
    /// </summary>
    public sealed record Fields(string Title, string Details, string Area, bool AreaRecognized, string Status, string Priority, string? DueAt, string? RemindAt, string Person, string Project, int DurationMinutes, bool DurationRecognized);

    /// <summary>
    /// The category, area, dates, status, priority, person and duration are all read from the
    /// normalized text; only the title is built from rawInput, because CleanTitle normalizes it
    /// itself.
    /// </summary>
    public static Fields Parse(string rawInput, IReadOnlyList<Person>? people, IReadOnlyList<Category>? categories, IReadOnlyList<HistoryItem>? history, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var text = NormalizeSpokenTimes(rawInput);
        var project = ParseCategory(text, categories);
        var area = AreaFrom(text, project, categories, history);
        var times = WhenFrom(text, now, zone);
        var deadline = times.DeadlineDate;
        var reminder = times.ReminderDate;
        // With no markers, the whole-text date becomes both due and reminder. With a deadline
        // marker but no reminder date, the reminder copies the deadline: "report due friday" gives
        // both. "remind me friday to call mom" sets only the reminder, so the priority base stays
        // Normal.
        if (times.ReminderMarker < 0 && times.DeadlineMarker < 0 && times.GenericDate != null) deadline = reminder = times.GenericDate;
        else if (times.DeadlineMarker >= 0 && reminder == null) reminder = times.DeadlineDate;
        // A marker whose tail held no date still lets the whole-text date fill both.
        if (deadline == null && reminder == null && times.GenericDate != null) deadline = reminder = times.GenericDate;
        var duration = NumericDuration.Match(text);
        // "half an hour" gives 30 and "an/one hour" 60. A numeric duration is multiplied by 60 for
        // hour units and capped at 480, so "for 12 hours" gives 480. With no match the default
        // applies.
        var minutes = HalfAnHour.IsMatch(text) ? 30 : OneHour.IsMatch(text) ? 60 : duration.Success ? Math.Min(480, int.Parse(duration.Groups[1].Value) * (HourUnit.IsMatch(duration.Groups[2].Value) ? 60 : 1)) : DefaultDurationMinutes;
        var details = DetailsNote.Match(text);
        return new Fields(CleanTitle(rawInput), details.Success ? details.Groups[1].Value.Trim() : "", area ?? DefaultArea, area != null, StatusFrom(text), PriorityFrom(text, deadline != null), deadline, reminder, ParsePerson(text, people), project, minutes, duration.Success || AnyHour.IsMatch(text));
    }

    /// <summary>
    /// Only records with no DeletedAt feed the lookups, so deleted people, categories and tasks
    /// cannot influence parsing. The new task is created with CreatedAt and UpdatedAt equal, no
    /// repeat rule and no recurrence parent.
    /// </summary>
    public static TaskRecord TaskFrom(string raw, SteadyState state, string source, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        var people = state.People.Where(p => p.DeletedAt == null).Select(p => new Person(p.Name)).ToList();
        var categories = state.Categories.Where(c => c.DeletedAt == null).Select(c => new Category(c.Name, c.Area)).ToList();
        var history = state.Tasks.Where(t => t.DeletedAt == null).Select(t => new HistoryItem(t.Title, t.Area)).ToList();
        var fields = Parse(raw, people, categories, history, now, zone);
        var iso = Iso.Format(now);
        return new TaskRecord { Id = Ids.New("task"), Title = fields.Title, Details = fields.Details, Area = fields.Area, Status = fields.Status, Priority = fields.Priority, DueAt = fields.DueAt, RemindAt = fields.RemindAt, Person = fields.Person, Project = fields.Project, DurationMinutes = fields.DurationMinutes, Source = source, CreatedAt = iso, UpdatedAt = iso, CompletedAt = null, DeletedAt = null, RepeatRule = RepeatRules.None, RecurrenceParentId = "" };
    }
}
