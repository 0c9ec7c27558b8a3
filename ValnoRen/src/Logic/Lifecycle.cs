/*
 * Maps short server codes to localized labels: Reason handles return-reason codes and Reject
 * handles server rejection codes, and each falls back to a generic label for unknown codes or
 * null.
 */
using ValnoRen.Strings;
namespace ValnoRen.Logic;

/// <summary>Подписи: причина возврата и отказ сервера.</summary>
public static class Lifecycle
{
    /// <summary>
    /// The code is trimmed before matching, so padded values still match; a null code stays null
    /// through ?. and hits the default label.
    /// </summary>
    public static string Reason(string? code) => code?.Trim() switch
    {
        "customer_unavailable" => KdsStrings.LifecycleReasonCustomerUnavailable,
        "refused" => KdsStrings.LifecycleReasonRefused,
        "courier_issue" => KdsStrings.LifecycleReasonCourierIssue,
        "dispatcher" => KdsStrings.LifecycleReasonDispatcher,
        "order_cancelled" => KdsStrings.LifecycleReasonOrderCancelled,
        _ => KdsStrings.LifecycleReasonOther,
    };

    /// <summary>
    /// Unlike Reason, this matches the raw code with no trimming, and "unauthorized" and
    /// "write_forbidden" share one label.
    /// </summary>
    public static string Reject(string? code) => code switch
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
