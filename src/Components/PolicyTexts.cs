/*
 * Supplies the fixed labels, category names and unit words for the policy in German or English,
 * and formats a service's purpose and location and an item's kind and lifetime for display. For
 * returns one of two static instances, and the instance methods read only that instance's fields,
 * so every label on a page comes from one language. Lifetimes given in seconds are bucketed into
 * minutes, hours, days, months or years with singular or plural words; other lifetimes are passed
 * through.
 */
using Melredex.Client.Config;

namespace Melredex.Client.Components;

/// <summary>
/// The terms <see cref="MelredexPolicy"/> puts around what the operator has written itself,
/// in whichever language the page asks for.
/// <para>
/// German and English; any other language gets German. What was written in the
/// operator's config stays as it is.
/// </para>
/// </summary>
internal sealed class PolicyTexts
{
    /// <summary>
    /// The German set, also returned for any language that isn't English; the same instance is
    /// shared by every render that uses it.
    /// </summary>
    private static readonly PolicyTexts German = new()
    {
        IsGerman = true,
        Provider = "Anbieter",
        Purpose = "Zweck",
        Name = "Name",
        Type = "Art",
        Lifetime = "Speicherdauer",
        Location = "Verarbeitung",
        Transfer = "Grundlage der Übermittlung",
        Operator = "Betreiber der Website",
        None = "Keine",
        PrivacyPolicy = "Datenschutzerklärung",
        Change = "Cookie-Einstellungen ändern",
        NoConsent = "Diese Website verwendet nur notwendige Cookies. Dafür ist keine Einwilligung erforderlich.",
        Session = "Sitzung",
        UntilDeleted = "bis zur Löschung",
        Intro = "Diese Website speichert Informationen in Ihrem Browser (Cookies, localStorage) und ruft sie ab. Notwendige sind für den Betrieb erforderlich; alle anderen nur mit Ihrer Einwilligung, die Sie jederzeit über die Cookie-Einstellungen widerrufen können.",
        Categories = new()
        {
            ["necessary"] = ("Notwendig", "Erforderlich, damit die Website funktioniert und sicher ist. Ohne Einwilligung (§ 165 Abs. 3 TKG 2021)."),
            ["preferences"] = ("Einstellungen", "Merken sich Ihre Einstellungen und Auswahlen, z. B. eingebettete Inhalte."),
            ["statistics"] = ("Statistik", "Helfen uns zu verstehen, wie die Website genutzt wird."),
            ["marketing"] = ("Marketing", "Werden von Anbietern genutzt, um Werbung und Inhalte über Websites hinweg anzupassen."),
        },
        Units = new()
        {
            ["minute"] = ("Minute", "Minuten"),
            ["hour"] = ("Stunde", "Stunden"),
            ["day"] = ("Tag", "Tage"),
            ["month"] = ("Monat", "Monate"),
            ["year"] = ("Jahr", "Jahre"),
        },
    };

    private static readonly PolicyTexts English = new()
    {
        IsGerman = false,
        Provider = "Provider",
        Purpose = "Purpose",
        Name = "Name",
        Type = "Type",
        Lifetime = "Lifetime",
        Location = "Processed in",
        Transfer = "Basis of the transfer",
        Operator = "operator of the website",
        None = "None",
        PrivacyPolicy = "Privacy policy",
        Change = "Change cookie settings",
        NoConsent = "This website only uses necessary cookies. They need no consent.",
        Session = "session",
        UntilDeleted = "until deleted",
        Intro = "This website stores information in your browser (cookies, localStorage) and reads it. Necessary ones are required for it to work; all others only with your consent, which you can withdraw at any time in the cookie settings.",
        Categories = new()
        {
            ["necessary"] = ("Necessary", "Required for the website to work and to be secure. No consent needed."),
            ["preferences"] = ("Preferences", "Remember your settings and choices, e.g. for embedded content."),
            ["statistics"] = ("Statistics", "Help us understand how the website is used."),
            ["marketing"] = ("Marketing", "Used by providers to tailor ads and content across websites."),
        },
        Units = new()
        {
            ["minute"] = ("minute", "minutes"),
            ["hour"] = ("hour", "hours"),
            ["day"] = ("day", "days"),
            ["month"] = ("month", "months"),
            ["year"] = ("year", "years"),
        },
    };

    /// <summary>
    /// IsGerman only decides whether PurposeOf prefers the German purpose text; every other
    /// difference between the languages lies in the field values.
    /// </summary>
    public required bool IsGerman;
    public required string Provider;
    public required string Purpose;
    public required string Name;
    public required string Type;
    public required string Lifetime;
    public required string Location;
    /// <summary>
    /// Transfer labels the basis in LocationOf: country "US" with basis "SCC" yields "US (Basis of
    /// the transfer: SCC)" in English; without a basis only the country shows, and without a
    /// country the row is left out.
    /// </summary>
    public required string Transfer;
    public required string Operator;
    public required string None;
    public required string PrivacyPolicy;
    public required string Change;
    public required string NoConsent;
    public required string Session;
    public required string UntilDeleted;
    public required string Intro;
    public required Dictionary<string, (string Name, string Description)> Categories;
    /// <summary>
    /// The keys must match the unit names LifetimeOf passes to Count, or the indexer throws
    /// KeyNotFoundException.
    /// </summary>
    public required Dictionary<string, (string Singular, string Plural)> Units;

    /// <summary>
    /// Matches the prefix case-insensitively, so "en", "EN" and "en-GB" all give English; null,
    /// empty and anything else give German.
    /// </summary>
    public static PolicyTexts For(string language) =>
        language?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? English : German;

    /// <summary>
    /// How long something is kept, in whole numbers and in the page's language.
    /// </summary>
    public string LifetimeOf(MelredexItem item)
    {
        // The storage kinds are checked before any lifetime value, so a sessionStorage item always
        // shows the session label and a localStorage item "until deleted", whatever lifetime it
        // declares.
        if (item.Kind == "sessionStorage") return Session;
        if (item.Kind == "localStorage") return UntilDeleted;
        // Without a number of seconds, the declared text is shown as is, except that the literal
        // "session" becomes the translated session label.
        if (item.LifetimeSeconds is not { } seconds)
        {
            return item.Lifetime == "session" ? Session : item.Lifetime;
        }

        // Seconds are rounded to a readable unit: minutes below an hour, hours below a day,
        // days below sixty days, months below 364 days, years beyond that.
        string Count(long n, string unit) => $"{n} {(n == 1 ? Units[unit].Singular : Units[unit].Plural)}";
        // Math.Round rounds halves to even. Worked: 90 s gives 1.5, rounded to 2 minutes; 30 s
        // rounds to 0 and Max lifts it to 1 minute; 86,399 s stays in the hour bucket as 24 hours;
        // 5,183,999 s shows 60 days, while 5,184,000 s becomes 2 months of 30 days; 31,449,600 s
        // divided by 365 days is 0.997, shown as 1 year.
        return seconds switch
        {
            < 3600 => Count(Math.Max(1, (long)Math.Round(seconds / 60.0)), "minute"),
            < 86_400 => Count((long)Math.Round(seconds / 3600.0), "hour"),
            < 5_184_000 => Count((long)Math.Round(seconds / 86_400.0), "day"),
            < 31_449_600 => Count((long)Math.Round(seconds / 2_592_000.0), "month"),
            _ => Count(Math.Max(1, (long)Math.Round(seconds / 31_536_000.0)), "year"),
        };
    }

    /// <summary>The operator's description of the purpose, in German where the page is German and one is given.</summary>
    public string? PurposeOf(MelredexService service) =>
        IsGerman && service.PurposeDe is { } de ? de : service.Purpose;

    /// <summary>
    /// Only "cookie" is capitalised; other kinds such as localStorage appear under their raw name
    /// in both languages.
    /// </summary>
    public static string KindOf(MelredexItem item) => item.Kind == "cookie" ? "Cookie" : item.Kind;

    /// <summary>Where it goes and on what basis, in one line.</summary>
    public string? LocationOf(MelredexService service) =>
        service.Country is null ? null
            : service.TransferBasis is null ? service.Country
                : $"{service.Country} ({Transfer}: {service.TransferBasis})";
}
