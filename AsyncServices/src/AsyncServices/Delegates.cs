/*
 * Delegate signatures that AsyncService calls when a worker finishes: one response callback per
 * request kind, with or without the caller's parameters object, and matching exception handlers.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace AsyncServices
{
    public delegate void OrgRequestCallback(OrganizationResponse Response);
    public delegate void DiscoveryRequestCallback(Microsoft.Xrm.Sdk.Discovery.DiscoveryResponse Response);
    public delegate void OrgRequestParameteredCallback(OrganizationResponse Response, object Parameters);
    public delegate void DiscoveryRequestParameteredCallback(Microsoft.Xrm.Sdk.Discovery.DiscoveryResponse Response, object Parameters);

    public delegate void ExceptionHandler(Exception exception);
    public delegate void ExceptionParameteredHandler(Exception exception, object parameters);
}
