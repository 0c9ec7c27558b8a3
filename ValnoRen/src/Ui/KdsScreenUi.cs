using System.Windows.Media;

namespace ValnoRen.Ui;

/// <summary>Запрос подтверждения: заголовок, текст, подпись и цвет кнопки, тест-идентификатор и действие.</summary>
public delegate void ConfirmFn(string title, string message, string confirmLabel, Color confirmColor, string testId, Action onConfirm);
