using System.Windows.Media;
using PeldeNor.Shared;

namespace PeldeNor.Account;

/// <summary>
/// Glyph + tint + text payload for the notch entitlement capsule.
/// </summary>
public sealed record EntitlementBadgeProjection(
    string Glyph,
    Color Tint,
    string PlanName,
    string BillingText)
{
    /// <summary>Pure projection keyed off the normalized billing state, NOT the plan
    /// name (a paid Free plan still shows <c>♛</c>).</summary>
    public static EntitlementBadgeProjection From(AccountEntitlementDisplayModel displayModel)
    {
        // Only the exact lowercase strings "paid" and "trialing" are matched; any other state,
        // including empty, gets the neutral info badge.
        var (glyph, tint) = displayModel.NormalizedBillingState switch
        {
            "paid" => ("♛", DesktopSurfacePalette.Positive),
            "trialing" => ("✦", DesktopSurfacePalette.Warning),
            _ => ("◉", DesktopSurfacePalette.Info),
        };

        return new EntitlementBadgeProjection(glyph, tint, displayModel.PlanName, displayModel.BillingText);
    }

    /// <summary>
    /// An empty billing text hides the secondary line instead of rendering a blank one.
    /// </summary>
    public bool ShowBillingText => BillingText.Length > 0;

    /// <summary>Capsule composite "{glyph} {plan}".</summary>
    public string CapsuleText => $"{Glyph} {PlanName}";
}
