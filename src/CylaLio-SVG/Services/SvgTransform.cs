/*
 * Turns an SVG transform attribute into one WPF Matrix, and null or blank input gives identity.
 * For each function call the regex finds, ParseNumbers reads the arguments and BuildMatrix builds
 * a matrix for it. Each part is then prepended, so the rightmost function applies to points first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace CylaLio.Svg.Services;

/// <summary>Parses the most common SVG <c>transform</c> functions.</summary>
public static class SvgTransform
{
    private static readonly Regex FuncRegex = new(
        @"(matrix|translate|scale|rotate|skewX|skewY)\s*\(([^)]*)\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static Matrix Parse(string? transform)
    {
        var result = Matrix.Identity;
        if (string.IsNullOrWhiteSpace(transform))
        {
            return result;
        }

        foreach (Match m in FuncRegex.Matches(transform!))
        {
            var name = m.Groups[1].Value.ToLowerInvariant();
            var args = ParseNumbers(m.Groups[2].Value);
            var part = BuildMatrix(name, args);
            // For translate(10) scale(2) the result is scale then translate, so point (1,0)
            // becomes (2,0) and then (12,0).
            result.Prepend(part);
        }

        return result;
    }

    /// <summary>
    /// Missing arguments default to 0, or to 1 for scale, and a single scale value serves both
    /// axes. Matrix with fewer than six numbers gives identity.
    /// </summary>
    private static Matrix BuildMatrix(string name, double[] a) => name switch
    {
        "translate" => new Matrix(1, 0, 0, 1, Get(a, 0), Get(a, 1)),
        "scale" => new Matrix(Get(a, 0, 1), 0, 0, a.Length > 1 ? a[1] : Get(a, 0, 1), 0, 0),
        "rotate" => CreateRotate(a),
        "skewx" => new Matrix(1, 0, Math.Tan(Get(a, 0) * Math.PI / 180), 1, 0, 0),
        "skewy" => new Matrix(1, Math.Tan(Get(a, 0) * Math.PI / 180), 0, 1, 0, 0),
        "matrix" when a.Length >= 6 => new Matrix(a[0], a[1], a[2], a[3], a[4], a[5]),
        _ => Matrix.Identity,
    };

    /// <summary>
    /// With three or more numbers the rotation is about (cx, cy); otherwise it is about the origin.
    /// </summary>
    private static Matrix CreateRotate(double[] a)
    {
        var m = Matrix.Identity;
        if (a.Length >= 3)
        {
            m.RotateAt(Get(a, 0), a[1], a[2]);
        }
        else
        {
            m.Rotate(Get(a, 0));
        }

        return m;
    }

    private static double Get(double[] a, int i, double def = 0) => i < a.Length ? a[i] : def;

    /// <summary>
    /// Tokens that fail to parse are dropped, which shifts later values to lower indices.
    /// </summary>
    private static double[] ParseNumbers(string s)
    {
        var parts = s.Split(new[] { ' ', ',', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        var list = new List<double>(parts.Length);
        foreach (var p in parts)
        {
            if (double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            {
                list.Add(v);
            }
        }

        return list.ToArray();
    }
}
