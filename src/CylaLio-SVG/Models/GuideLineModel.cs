using System;

namespace CylaLio.Svg.Models;

/// <summary>A user-placed ruler guide line.</summary>
public sealed class GuideLineModel
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public bool Vertical { get; set; } // true = vertical line (moves on X)
    public double Position { get; set; }
}
