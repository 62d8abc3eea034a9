/*
 * Fractal gradient noise, written for this project from what Sandbox.GenerateWorld calls: octave k is
 * sampled at frequency x lacunarity^k with amplitude persistence^k; the seed picks the field.
 */
using System;

namespace LibNoise.Unity.Generator
{
    public class Perlin(double frequency, double lacunarity, double persistence, int octaves, int seed, QualityMode quality)
    {
        public double GetValue(double x, double y, double z)
        {
            double value = 0, amplitude = 1, f = frequency;
            for (var k = 0; k < octaves; k++, f *= lacunarity, amplitude *= persistence)
                value += GradientNoise(x * f, y * f, z * f, seed + k) * amplitude;
            return value;
        }

        // One octave: the eight corner gradients of the lattice cell, dotted with the offset and blended.
        private double GradientNoise(double x, double y, double z, int octaveSeed)
        {
            var x0 = (int)Math.Floor(x);
            var y0 = (int)Math.Floor(y);
            var z0 = (int)Math.Floor(z);
            double fx = x - x0, fy = y - y0, fz = z - z0;
            double sx = Blend(fx), sy = Blend(fy), sz = Blend(fz);

            var result = 0.0;
            for (var corner = 0; corner < 8; corner++)
            {
                int i = corner & 1, j = (corner >> 1) & 1, k = (corner >> 2) & 1;
                var weight = (i == 0 ? 1 - sx : sx) * (j == 0 ? 1 - sy : sy) * (k == 0 ? 1 - sz : sz);
                result += weight * Gradient(x0 + i, y0 + j, z0 + k, octaveSeed, fx - i, fy - j, fz - k);
            }
            return result;
        }

        private double Blend(double t) =>
            quality == QualityMode.Low ? t : quality == QualityMode.Medium ? t * t * (3 - 2 * t) : t * t * t * (t * (t * 6 - 15) + 10);

        // Dots the offset with the point's gradient, one of twelve cube edge directions picked by a hash.
        private static double Gradient(int x, int y, int z, int seed, double dx, double dy, double dz)
        {
            unchecked
            {
                var h = (uint)seed * 0x9E3779B1u ^ (uint)x * 0x85EBCA77u ^ (uint)y * 0xC2B2AE3Du ^ (uint)z * 0x27D4EB2Fu;
                h ^= h >> 15;
                h *= 0x2C1B3C6Du;
                h ^= h >> 13;
                // 0-3: dx and dy, 4-7: dx and dz, 8-11: dy and dz; bit 0 flips the first, bit 1 the second.
                var g = h % 12;
                double first = g < 8 ? dx : dy, second = g < 4 ? dy : dz;
                return ((g & 1) == 0 ? first : -first) + ((g & 2) == 0 ? second : -second);
            }
        }
    }
}
