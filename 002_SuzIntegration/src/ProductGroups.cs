/*
 * Holds a fixed, in-memory catalogue of product groups keyed by code, each with a display name, a
 * template id and an auto-utilisation flag. The lookup helpers handle codes missing from the
 * catalogue without throwing. Get returns null for them, GetName falls back to the code itself,
 * and IsAutoUtilisation falls back to false.
 */
namespace SuzIntegration;

/// <summary>
/// After construction it cannot change: the constructor sets all four properties in one tuple
/// assignment, and the init accessors allow changes only inside an object initializer.
/// </summary>
public class ProductGroupSpec
{
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Copied into each group as given; several groups share the same value.
    /// </summary>
    public int TemplateId { get; init; }
    /// <summary>
    /// Defaults to false; in the catalogue only lp, shoes, perfumery and tires set it.
    /// </summary>
    public bool AutoUtilisation { get; init; }

    public ProductGroupSpec(string code, string name, int templateId, bool autoUtilisation = false)
        => (Code, Name, TemplateId, AutoUtilisation) = (code, name, templateId, autoUtilisation);
}

public static class ProductGroups
{
    /// <summary>
    /// Each key equals its entry's Code. The field is readonly, but the dictionary itself can still
    /// be changed at runtime. Keys use the default case-sensitive comparison, so "LP" does not find
    /// "lp".
    /// </summary>
    public static readonly Dictionary<string, ProductGroupSpec> All = new()
    {
        ["lp"]          = new("lp",          "Лёгкая промышленность",                         13, autoUtilisation: true),
        ["shoes"]       = new("shoes",       "Обувные товары",                                13, autoUtilisation: true),
        ["tobacco"]     = new("tobacco",     "Табачная продукция",                             7),
        ["otp"]         = new("otp",         "Альтернативная табачная прод.",                   7),
        ["milk"]        = new("milk",        "Молочная продукция",                             6),
        ["water"]       = new("water",       "Упакованная вода",                               13),
        ["perfumery"]   = new("perfumery",   "Духи и туалетная вода",                          13, autoUtilisation: true),
        ["tires"]       = new("tires",       "Шины и покрышки",                                13, autoUtilisation: true),
        ["bio"]         = new("bio",         "Биологически активные добавки",                   13),
        ["antiseptic"]  = new("antiseptic",  "Антисептики",                                    13),
        ["furs"]        = new("furs",        "Меховые изделия",                                13),
        ["beer"]        = new("beer",        "Пиво и слабоалкогольные напитки",                 7),
        ["nabeer"]      = new("nabeer",      "Безалкогольное пиво",                             7),
        ["pharma"]      = new("pharma",      "Лекарственные препараты",                        13),
        ["vetpharma"]   = new("vetpharma",   "Ветеринарные препараты",                         13),
        ["ncp"]         = new("ncp",         "Никотиносодержащая продукция",                    7),
        ["softdrinks"]  = new("softdrinks",  "Безалкогольные напитки",                         13),
        ["conserve"]    = new("conserve",    "Консервированная продукция",                      6),
        ["seafood"]     = new("seafood",     "Морепродукты",                                   6),
        ["petfood"]     = new("petfood",     "Корма для животных",                              6),
        ["vegetableoil"]= new("vegetableoil","Растительные масла",                            13),
        ["grocery"]     = new("grocery",     "Бакалейная продукция",                           13),
        ["frozen"]      = new("frozen",      "Полуфабрикаты и заморозка",                       6),
        ["sweets"]      = new("sweets",      "Кондитерские изделия",                            6),
        ["chemistry"]   = new("chemistry",   "Бытовая химия",                                   6),
        ["books"]       = new("books",       "Книжная продукция",                              13),
        ["electronics"] = new("electronics", "Электроника",                                    20),
        ["radio"]       = new("radio",       "Радиоэлектроника",                               20),
        ["bicycle"]     = new("bicycle",     "Велосипеды",                                     13),
        ["wheelchairs"] = new("wheelchairs", "Кресла-коляски",                                 13),
        ["construction"]= new("construction","Стройматериалы",                                 13),
        ["autofluids"]  = new("autofluids",  "Автомобильные жидкости",                         13),
        ["cableraw"]    = new("cableraw",    "Кабельно-проводниковая прод.",                   13),
        ["titan"]       = new("titan",       "Титановая продукция",                            13),
        ["opticfiber"]  = new("opticfiber",  "Оптоволокно",                                    13),
        ["polymer"]     = new("polymer",     "Полимерные трубы",                               6),
        ["heater"]      = new("heater",      "Отопительные приборы",                           6),
        ["fire"]        = new("fire",        "Средства пожаротушения",                         6),
        ["toys"]        = new("toys",        "Игры и игрушки для детей",                        13),
    };

    /// <summary>
    /// A dictionary lookup rejects a null key with ArgumentNullException, so a null code throws
    /// here and in the two helpers below instead of returning null.
    /// </summary>
    public static ProductGroupSpec? Get(string code) => All.TryGetValue(code, out var v) ? v : null;
    /// <summary>
    /// A code missing from the catalogue displays as itself: GetName("unknown") returns "unknown",
    /// while GetName("milk") returns the catalogue name.
    /// </summary>
    public static string GetName(string code) => Get(code)?.Name ?? code;
    /// <summary>
    /// A code missing from the catalogue counts as not auto-utilised.
    /// </summary>
    public static bool IsAutoUtilisation(string code) => Get(code)?.AutoUtilisation ?? false;
}
