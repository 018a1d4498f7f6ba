/*
 * Decides whether a call on a type and method may run. It classifies the call through the policy,
 * then applies the read-only switch, the approval requirement and, for destructive calls, the
 * exact confirmation word, in that order. Each denial carries PermissionDenied or InvalidArgument
 * with both a technical message and a user-facing message. An allowed result hands the
 * classification back to the caller.
 */
using Synapse.Core.Policy;
using Synapse.Core.Protocol;

namespace Synapse.Core.Runtime;

public static class PolicyEnforcer
{
    public static EnforcementResult Enforce(
        string typeName,
        string method,
        bool readOnly,
        Approval? approval = null)
    {
        // Blank or whitespace-only names are rejected before any classification is attempted.
        if (string.IsNullOrWhiteSpace(typeName) || string.IsNullOrWhiteSpace(method))
        {
            return EnforcementResult.Deny(
                ErrorCodes.InvalidArgument,
                "typeName and method are required.",
                ErrorUserMessages.For(ErrorCodes.InvalidArgument));
        }

        var classification = AutoCountPolicy.Classify(typeName, method, false);
        if (classification.Kind == "blocked")
        {
            return EnforcementResult.Deny(ErrorCodes.PermissionDenied, classification.Reason, ErrorUserMessages.For(ErrorCodes.PermissionDenied));
        }

        // The pattern binds to Kind, so this reads readOnly && (Kind is write or destructive), and
        // read-only mode denies even when an approval was supplied.
        if (readOnly && classification.Kind is "write" or "destructive")
        {
            return EnforcementResult.Deny(
                ErrorCodes.PermissionDenied,
                $"Read-only mode blocked {typeName}.{method}: {classification.Reason}",
                ReadOnlyUserMessage);
        }

        if (classification.Kind is "write" or "destructive")
        {
            // Also catches a null approval, because the property pattern fails on null.
            if (approval is not { Approved: true })
            {
                return EnforcementResult.Deny(
                    ErrorCodes.PermissionDenied,
                    $"Approval is required for {typeName}.{method}: {classification.Reason}",
                    ApprovalUserMessage);
            }

            // Confirmation is compared ordinally, so a word in a different case or with
            // surrounding spaces is still denied.
            if (classification.Kind == "destructive"
                && !string.Equals(approval.Confirmation, AutoCountPolicy.ConfirmationWord, StringComparison.Ordinal))
            {
                return EnforcementResult.Deny(
                    ErrorCodes.PermissionDenied,
                    $"Destructive {typeName}.{method} requires confirmation '{AutoCountPolicy.ConfirmationWord}'.",
                    ConfirmationUserMessage);
            }
        }

        return EnforcementResult.Allow(classification);
    }

    private const string ReadOnlyUserMessage =
        "This connector is read-only. Enable changes in Synapse before making this request.";

    private const string ApprovalUserMessage =
        "This change needs approval in VelmeVex before it can run.";

    private const string ConfirmationUserMessage =
        "This destructive change requires the DELETE confirmation.";
}
