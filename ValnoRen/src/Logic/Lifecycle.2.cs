using ValnoRen.Strings;

namespace ValnoRen.Logic;

/// <summary>
/// Текстовые помощники жизненного цикла блюда.
/// </summary>
public static class Lifecycle
{
    /// <summary>Причина возврата (wire-код) → человекочитаемый текст; неизвестный код — «Другое».</summary>
    public static string Reason(string? code) => code?.Trim() switch
    {
        "customer_unavailable" => KdsStrings.LifecycleReasonCustomerUnavailable,
        "refused" => KdsStrings.LifecycleReasonRefused,
        "courier_issue" => KdsStrings.LifecycleReasonCourierIssue,
        "dispatcher" => KdsStrings.LifecycleReasonDispatcher,
        "order_cancelled" => KdsStrings.LifecycleReasonOrderCancelled,
        _ => KdsStrings.LifecycleReasonOther,
    };

    /// <summary>Код ошибки <c>{error:code}</c> операции жизненного цикла → подсказка в диалоге; неизвестный код — общий текст.</summary>
    public static string Reject(string code) => code switch
    {
        "stale_assignment" => KdsStrings.LifecycleRejStale,
        "order_closed" => KdsStrings.LifecycleRejClosed,
        "no_open_return" => KdsStrings.LifecycleRejNoOpenReturn,
        "self_receive" => KdsStrings.LifecycleSelfReceive,
        "unauthorized" or "write_forbidden" => KdsStrings.LifecycleRejForbidden,
        "no_credentials" => KdsStrings.LifecycleRejNoSession,
        "changed" => KdsStrings.LifecycleDialogStale,
        "read" => KdsStrings.LifecycleReadError,
        _ => KdsStrings.LifecycleRejGeneric,
    };
}
