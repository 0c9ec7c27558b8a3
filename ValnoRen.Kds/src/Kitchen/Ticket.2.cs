using System.Collections.Generic;
using Garvora.Core.Orders;

namespace ValnoRen.Kitchen;

/// <summary>One KDS ticket — a single order awaiting preparation.</summary>
public sealed record Ticket
{
    /// <summary>Order id.</summary>
    public required string OrderId { get; init; }
    /// <summary>Location id.</summary>
    public required string LocationId { get; init; }
    /// <summary>Order domain e.g. RMS/FTS.</summary>
    public required string Domain { get; init; }
    /// <summary>Display header number.</summary>
    public required string HeaderNo { get; init; }
    /// <summary>Table or identifier.</summary>
    public string? TableName { get; init; }
    /// <summary>Responsible waiter, held separately from the table.</summary>
    public string? WaiterName { get; init; }
    /// <summary>Order type code.</summary>
    public string OrderType { get; init; } = "dine-in";
    /// <summary>Human-readable order type.</summary>
    public string? OrderTypeName { get; init; }
    /// <summary>Source channel.</summary>
    public string? Source { get; init; }
    /// <summary>ISO created timestamp (ageing fallback).</summary>
    public string? CreatedAt { get; init; }
    /// <summary>Free text notes.</summary>
    public string? Notes { get; init; }
    /// <summary>Workflow status.</summary>
    public string Status { get; init; } = "new";
    /// <summary>Line items.</summary>
    public IReadOnlyList<TicketItem> Items { get; init; } = System.Array.Empty<TicketItem>();
    /// <summary>Loading flag.</summary>
    public bool Loading { get; init; }

    /// <summary>Placed-at ISO timestamp; the preferred ageing anchor.</summary>
    public string? PlacedAt { get; init; }
    /// <summary>Deadline UTC ms.</summary>
    public long? DeadlineMs { get; init; }
    /// <summary>Anchor timestamp epoch ms.</summary>
    public long? AnchorMs { get; init; }
    /// <summary>Rush flag.</summary>
    public bool Rush { get; init; }
    /// <summary>VIP priority.</summary>
    public int Priority { get; init; }
    /// <summary>Pinned flag.</summary>
    public bool Pinned { get; init; }

    /// <summary>Hold-release UTC ms (null = working now, #43).</summary>
    public long? HoldReleaseMs { get; init; }
    /// <summary>Course → fire-time UTC ms (#43).</summary>
    public IReadOnlyDictionary<int, long> FireAt { get; init; } = new Dictionary<int, long>();
    /// <summary>Reprint UTC ms.</summary>
    public long? ReprintAtMs { get; init; }

    /// <summary>Pickup / curbside / ready-to-move intake.</summary>
    public OrderHandoffExtras Handoff { get; init; } = OrderHandoffExtras.Empty;

    /// <summary>The intake instant the ticket ages from (placed, falling back to created).</summary>
    public string? AnchorAt => PlacedAt ?? CreatedAt;
    /// <summary><see cref="AnchorMs"/>, falling back to <see cref="AnchorAt"/> as epoch ms.</summary>
    public long? AgeAnchorMs => AnchorMs ?? KitchenLogic.ParseIsoMillis(AnchorAt);
}
