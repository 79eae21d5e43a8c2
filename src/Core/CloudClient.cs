/*
 * Data types for the cloud backend: a typed exception carrying an error code and optional JSON
 * payload, monthly quota figures, and account state whose field initialisers describe a free,
 * active plan with two devices.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace OldSnap.Core;

/// <summary>A typed error from the cloud backend.</summary>
public sealed class CloudException : Exception
{
    public string Code { get; }
    public JsonElement Data { get; }
    /// <summary>
    /// When no data is passed, Data is a default JsonElement whose ValueKind is Undefined.
    /// </summary>
    public CloudException(string code, string message, JsonElement data = default)
        : base(message) { Code = code; Data = data; }
}

/// <summary>The monthly AI quota.</summary>
public sealed class Quota
{
    /// <summary>
    /// Amounts are held as whole micro-units in long, so they stay exact.
    /// </summary>
    public long LimitMicro, UsedMicro, CreditsMicro;
    public int ApproxLeft;
    public double Percent;
    public DateTime PeriodEnd;
}

/// <summary>The account state after sign-in or sign-up.</summary>
public sealed class Account
{
    public string Email = "";
    public string Plan = "free";
    public string PlanName = "Free";
    public string Status = "active";
    public DateTime? PlanExpires;
    public int MaxDevices = 2;
    public Quota Quota = new();
    public List<(long Id, string Name, bool Current, string LastSeen)> Devices = new();
    public bool ProModel;
    public string? Announcement;
    /// <summary>
    /// Any plan string other than exactly "free" counts as paid, including unrecognised or
    /// differently cased values.
    /// </summary>
    public bool IsPaid => Plan != "free";
}
