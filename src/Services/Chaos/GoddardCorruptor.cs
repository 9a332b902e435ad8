/*
 * Rewrites brace-enclosed integer triples in a Goddard source file. Each triple is picked with
 * probability intensity/500, and its values are then moved by one of ten modes. A .bak copy is
 * made only when none exists, so it keeps the earliest contents. All randomness comes from the
 * Random given to the constructor.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services.Chaos
{
    internal sealed class GoddardCorruptor
    {
        private readonly Random _random;
        public GoddardCorruptor(Random random)
        {
            _random = random;
        }

        internal void CorruptGoddardFile(string filePath, double intensity, int goddardMode)
        {
            try
            {
                string backupPath = filePath + ".bak";
                if (!File.Exists(backupPath))
                {
                    File.Copy(filePath, backupPath);
                }

                string content = File.ReadAllText(filePath);
                // An intensity of 100 gives 0.2, about one triple in five; 500 or more picks every
                // triple.
                double rate = intensity / 500.0;

                Regex vtxRegex = new Regex(@"\{\s*(-?\d+),\s*(-?\d+),\s*(-?\d+)\s*\}");
                int vtxCounter = 0;

                string newContent = vtxRegex.Replace(content, m =>
                {
                    // Counts every matched triple, changed or not, so the position-based modes
                    // depend on where a triple sits in the file.
                    vtxCounter++;
                    if (_random.NextDouble() >= rate)
                        return m.Value;

                    int vx = int.Parse(m.Groups[1].Value);
                    int vy = int.Parse(m.Groups[2].Value);
                    int vz = int.Parse(m.Groups[3].Value);

                    switch (goddardMode)
                    {
                        case 0: // Joints Random Jitter
                            vx += _random.Next(-40, 41);
                            vy += _random.Next(-40, 41);
                            vz += _random.Next(-40, 41);
                            break;
                        case 1: // Vertical Elongation
                            vy = (int)(vy * (1.5 + _random.NextDouble() * 3.0));
                            break;
                        case 2: // Flatten Depth
                            // The counter modulo 7, minus 3, adds an offset from -3 to 3.
                            vz = (int)(vz * 0.1) + ((vtxCounter % 7) - 3);
                            break;
                        case 3: // Extreme Distortion
                            vx += _random.Next(-400, 401);
                            vy += _random.Next(-400, 401);
                            vz += _random.Next(-400, 401);
                            break;
                        case 4: // Mirror Spasms
                            vx = -vx;
                            break;
                        case 5: // Blocky Pixelation
                            // Integer division truncates toward zero, so 125 snaps to 120 and -125
                            // to -120 before the offset is added.
                            vx = (vx / 60) * 60 + ((vtxCounter % 7) - 3);
                            vy = (vy / 60) * 60 + (((vtxCounter / 7) % 7) - 3);
                            vz = (vz / 60) * 60 + (((vtxCounter / 49) % 7) - 3);
                            break;
                        case 6: // Space Chaos
                            vx = _random.Next(-1000, 1001);
                            vy = _random.Next(-1000, 1001);
                            vz = _random.Next(-1000, 1001);
                            break;
                        case 7: // Psychedelic Sway
                            if (Math.Abs(vz) > 500)
                                vz += _random.Next(-300, 301);
                            break;
                        case 8: // Outward Explosion
                            if (Math.Abs(vx) > 150) vx = (int)(vx * 2.2);
                            if (Math.Abs(vy) > 150) vy = (int)(vy * 2.2);
                            break;
                        case 9: // Mathematical Quantization
                            // The input values are discarded; the counter read in base 11 gives
                            // even values from -10 to 10 on each axis.
                            vx = ((vtxCounter % 11) - 5) * 2;
                            vy = (((vtxCounter / 11) % 11) - 5) * 2;
                            vz = (((vtxCounter / 121) % 11) - 5) * 2;
                            break;
                    }

                    // A changed triple is written with single spaces whatever its original
                    // formatting.
                    return $"{{ {vx}, {vy}, {vz} }}";
                });

                File.WriteAllText(filePath, newContent);
            }
            catch (Exception ex)
            {
                // Read, parse and write errors are all rethrown as IOException naming the file;
                // the .bak may already exist by then.
                throw new IOException($"Error corrupting Goddard file {filePath}: {ex.Message}", ex);
            }
        }
    }
}
