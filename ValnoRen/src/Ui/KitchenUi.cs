using System.Windows.Media;

namespace ValnoRen.Ui;

/// <summary>
/// Запрос подтверждения: заголовок, текст, надпись и цвет кнопки, test-id, действие при подтверждении.
/// </summary>
public delegate void ConfirmFn(string title, string message, string confirmLabel, Color confirmColor, string testId, Action onConfirm);
