using Garvora.UI.Localization;

namespace Garvora.UI.Strings;

/// <summary>The platform's own texts, in <see cref="GarvoraLanguage.Current"/> (English when the language has none).</summary>
public static class UiStrings
{
    private static readonly Dictionary<string, (string NoLocations, string LocationsFailed)> Texts = new()
    {
        ["en"] = ("No location is assigned to you — ask your manager.", "Couldn't load your locations. Check the connection and try again."),
        ["ru"] = ("Вам не назначена ни одна точка — обратитесь к менеджеру.", "Не удалось загрузить ваши точки. Проверьте соединение и повторите."),
        ["uk"] = ("Вам не призначено жодної точки — зверніться до менеджера.", "Не вдалося завантажити ваші точки. Перевірте з'єднання та спробуйте ще раз."),
    };

    private static (string NoLocations, string LocationsFailed) Current =>
        Texts.GetValueOrDefault(GarvoraLanguage.Current, Texts["en"]);

    public static string StaffNoLocations => Current.NoLocations;

    public static string StaffLocationsFailed => Current.LocationsFailed;
}
