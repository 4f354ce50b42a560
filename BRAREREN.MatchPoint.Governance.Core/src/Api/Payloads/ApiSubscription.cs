/*
 * API payload describing a tenant's subscription: type, manager, tenant ID, an integer Features
 * value and expiry.
 */
using System;
using BRAREREN.MatchPoint.Common.Database;

namespace BRAREREN.MatchPoint.Governance.Core.Api.Payloads;

public class ApiSubscription
{
    public SubscriptionType SubscriptionType { get; set; }
    public string? SubscriptionManager { get; set; }

    public string TenantId;
    public int Features;
    public DateTime ValidUntil { get; set; }
}
