// Stand-in for 7 Days to Die: the active language and the lookup form with its options.
public static partial class Localization
{
    public static string ActiveLanguage = "english";

    public static string Get(string _key, bool _caseInsensitive, string _languageOverride = null)
    {
        return Get(_key);
    }
}
