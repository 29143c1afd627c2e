/*
 * Records for card and resolve command inputs and the payment-type catalog; when serialized,
 * CardInput omits its payment type, expected revision and reference fields if they are null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Restaurant.Domain
{
    // ---- Командные входы ----

    public record CardInput(Guid CommandId, string Scenario, long? AmountMinor = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? PaymentTypeId = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? ExpectedCatalogRevision = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Reference = null);

    public record ResolveInput(Guid CommandId, bool Approved, string? Rrn);

    // ---- Каталог ----

    public record PaymentTypeDefinition(
        Guid Id, string Name, string Method, string Provider,
        Guid? DeviceId = null, bool Enabled = true, int Sort = 0);

    /// <summary>
    /// Reduced form of PaymentTypeDefinition that keeps Id, Name, Provider and DeviceId and drops
    /// Method, Enabled and Sort.
    /// </summary>
    public record PaymentTypeSnapshot(
        Guid Id, string Name, string Provider, Guid? DeviceId);

    public record PaymentCatalogView(
        long Revision, List<PaymentTypeDefinition> Types, Guid? LocalTerminalId = null);

    /// <summary>
    /// Pairs a list of types with the revision the caller expects, the same kind of number that
    /// PaymentCatalogView.Revision holds.
    /// </summary>
    public record PaymentCatalogInput(long ExpectedRevision, List<PaymentTypeDefinition> Types);
}
