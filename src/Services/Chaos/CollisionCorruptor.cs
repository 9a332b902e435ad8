/*
 * Rewrites one collision C source in place. Modes 7 and 8 move COL_VERTEX coordinates, and every
 * other mode changes the surface type in COL_TRI_INIT entries; each match is changed with
 * probability intensity / 100. Pushing surfaces are handled apart from the other surfaces so they
 * stay within the pushing set.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services.Chaos;

/// <summary>
/// Randomizes surface types and vertex positions in collision data files.
/// </summary>
internal sealed class CollisionCorruptor
{
    private readonly Random _random;

    public CollisionCorruptor(Random random) { _random = random; }

    /// <summary>
    /// Reads the current file rather than the backup, so repeated calls build on earlier changes.
    /// Any failure, including a coordinate too large for int, is wrapped in an IOException, and the
    /// file is then left unwritten.
    /// </summary>
    internal void CorruptCollisionFile(string filePath, double intensity, int mode)
    {
        try
        {
            // Backup with .bak
            string backupPath = filePath + ".bak";
            if (!File.Exists(backupPath))
            {
                File.Copy(filePath, backupPath);
            }

            string content = File.ReadAllText(filePath);
            double rate = intensity / 100.0;

            if (mode == 7 || mode == 8)
            {
                var regex = new Regex(@"COL_VERTEX\(\s*(-?\d+)\s*,\s*(-?\d+)\s*,\s*(-?\d+)\s*\)");
                content = regex.Replace(content, match =>
                {
                    if (_random.NextDouble() >= rate) return match.Value;
                    int x = int.Parse(match.Groups[1].Value);
                    int y = int.Parse(match.Groups[2].Value);
                    int z = int.Parse(match.Groups[3].Value);

                    // Mode 7 adds an offset from -150 to 150 to each axis. Mode 8 scales only the
                    // height and truncates the result: y = -101 becomes -252.
                    if (mode == 7) { x += _random.Next(-150, 151); y += _random.Next(-150, 151); z += _random.Next(-150, 151); }
                    else if (mode == 8) { y = (int)(y * 2.5); }

                    // Clamping keeps results within ±32500, so when mode 8 turns y = 20000 into
                    // 50000, the value written is 32500.
                    x = Math.Clamp(x, -32500, 32500);
                    y = Math.Clamp(y, -32500, 32500);
                    z = Math.Clamp(z, -32500, 32500);

                    // Changed vertices are rewritten with fixed spacing, even when their values
                    // come out the same.
                    return $"COL_VERTEX({x}, {y}, {z})";
                });
            }
            else
            {
                // Mode 9 picks from a curated subset of surface types.
                var regex = new Regex(@"COL_TRI_INIT\(\s*([A-Za-z0-9_]+)\s*,\s*(\d+)\s*\)");
                string[] chaosPool =
                {
                    "SURFACE_DEFAULT", "SURFACE_BURNING", "SURFACE_VERY_SLIPPERY",
                    "SURFACE_NOT_SLIPPERY", "SURFACE_DEATH_PLANE", "SURFACE_VERTICAL_WIND",
                    "SURFACE_ICE", "SURFACE_SHALLOW_QUICKSAND"
                };
                content = regex.Replace(content, match =>
                {
                    if (_random.NextDouble() >= rate) return match.Value;
                    string type = match.Groups[1].Value;
                    string vertices = match.Groups[2].Value;
                    string newType;
                    // A surface from the pushing set is swapped for another one from that set,
                    // never back to SURFACE_0004, whatever the mode, and it skips the mode switch.
                    if (IsPushingSurface(type))
                    {
                        string[] allowed = { "SURFACE_FLOWING_WATER", "SURFACE_DEEP_MOVING_QUICKSAND", "SURFACE_SHALLOW_MOVING_QUICKSAND", "SURFACE_MOVING_QUICKSAND", "SURFACE_HORIZONTAL_WIND", "SURFACE_INSTANT_MOVING_QUICKSAND" };
                        string changed = allowed[_random.Next(allowed.Length)];
                        return $"COL_TRI_INIT({changed}, {vertices})";
                    }
                    newType = type;
                    // Modes 0–6 force one type and mode 9 picks from chaosPool. Any other mode
                    // keeps the original type but still rewrites the macro with normalized
                    // spacing.
                    switch (mode)
                    {
                        case 0: newType = "SURFACE_VERY_SLIPPERY"; break;
                        case 1: newType = "SURFACE_BURNING"; break;
                        case 2: newType = "SURFACE_DEATH_PLANE"; break;
                        case 3: newType = "SURFACE_DEEP_QUICKSAND"; break;
                        case 4: newType = "SURFACE_NOT_SLIPPERY"; break;
                        case 5: newType = "SURFACE_VERTICAL_WIND"; break;
                        case 6: newType = "SURFACE_QUICKSAND"; break;
                        case 9: newType = chaosPool[_random.Next(chaosPool.Length)]; break;
                    }
                    return $"COL_TRI_INIT({newType}, {vertices})";
                });
            }

            File.WriteAllText(filePath, content);
        }
        catch (Exception ex)
        {
            throw new IOException("Error corrupting collision file " + filePath + ": " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Uses exact, case-sensitive comparison against the pushing surface names.
    /// </summary>
    internal static bool IsPushingSurface(string name)
    {
        return name == "SURFACE_0004" ||
               name == "SURFACE_FLOWING_WATER" ||
               name == "SURFACE_DEEP_MOVING_QUICKSAND" ||
               name == "SURFACE_SHALLOW_MOVING_QUICKSAND" ||
               name == "SURFACE_MOVING_QUICKSAND" ||
               name == "SURFACE_HORIZONTAL_WIND" ||
               name == "SURFACE_INSTANT_MOVING_QUICKSAND";
    }
}
