using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace CylaLio.Svg.Models;

/// <summary>
/// Editor-friendly SVG element model (flattened, common attributes in a dictionary).
/// Complex visual attributes (gradient defs, filters, CSS) are preserved as raw attribute strings.
/// </summary>
public sealed class SvgElementModel
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Type { get; set; } = "rect"; // rect circle ellipse line polyline polygon path text image g
    private string? _displayName;
    public string DisplayName
    {
        get => _displayName ?? $"{Type}_{Id[..6]}";
        set => _displayName = value;
    }

    public bool Visible { get; set; } = true;
    public bool Locked { get; set; }

    /// <summary>Unified style + geometry attribute bag.</summary>
    public Dictionary<string, string> Attributes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Child nodes for groups (g / svg).</summary>
    public List<SvgElementModel> Children { get; set; } = [];

    public SvgElementModel Clone(bool newIds = false) => new()
    {
        Id = newIds ? Guid.NewGuid().ToString("N") : Id,
        Type = Type,
        Visible = Visible,
        Locked = Locked,
        _displayName = _displayName,
        Attributes = new Dictionary<string, string>(Attributes, StringComparer.OrdinalIgnoreCase),
        Children = Children.Select(c => c.Clone(newIds)).ToList(),
    };

    public string GetAttr(string key, string defaultValue = "")
        => Attributes.TryGetValue(key, out var v) ? v : defaultValue;

    public double GetDouble(string key, double defaultValue = 0)
        => ParseLength(GetAttr(key, ""), defaultValue);

    public static double ParseLength(string? s, double defaultValue = 0)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return defaultValue;
        }

        s = s.Trim();

        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
        {
            return v;
        }

        // Strip trailing units (px, mm, etc.)
        int end = 0;
        if (end < s.Length && (s[end] == '+' || s[end] == '-'))
        {
            end++;
        }

        while (end < s.Length && (char.IsDigit(s[end]) || s[end] == '.'))
        {
            end++;
        }

        if (!double.TryParse(s[..end], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
        {
            return defaultValue;
        }

        return v;
    }

    public void SetAttr(string key, string value) => Attributes[key] = value;

    public void SetDouble(string key, double value) => Attributes[key] = value.ToString(CultureInfo.InvariantCulture);
}
