/*
 * Reads the embedded English YAML translations from the assembly and passes the whole text to
 * Jotunn's localization as English, throwing if the resource is absent.
 */
using System.IO;
using System.Reflection;

namespace LocalizationManager;

public static class Localizer
{
    public static void Load()
    {
        using Stream stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("AlbeRa.translations.English.yml") ?? 
            throw new System.InvalidOperationException("Workshop English localization is missing");
        using StreamReader reader = new(stream);
        Jotunn.Managers.LocalizationManager.Instance.GetLocalization().AddYamlFile("English", reader.ReadToEnd());
    }
}
