/*
 * Fractal gradient noise, written for this project from what Sandbox.GenerateWorld calls: the octaves are
 * summed, octave k sampled at frequency x lacunarity^k with amplitude persistence^k. The seed picks the
 * field, and the quality picks the curve that blends between lattice points.
 */
using System;

namespace LibNoise.Unity.Generator
{
    public class Perlin
    {
        private readonly double _frequency;
        private readonly double _lacunarity;
        private readonly double _persistence;
        private readonly int _octaveCount;
        private readonly int _seed;
        private readonly QualityMode _quality;

        public Perlin(double frequency, double lacunarity, double persistence, int octaves, int seed, QualityMode quality)
        {
            _frequency = frequency;
            _lacunarity = lacunarity;
            _persistence = persistence;
            _octaveCount = octaves;
            _seed = seed;
            _quality = quality;
        }

        public double GetValue(double x, double y, double z)
        {
            var value = 0.0;
            var amplitude = 1.0;
            x *= _frequency;
            y *= _frequency;
            z *= _frequency;
            for (var k = 0; k < _octaveCount; k++)
            {
                value += GradientNoise(x, y, z, _seed + k) * amplitude;
                x *= _lacunarity;
                y *= _lacunarity;
                z *= _lacunarity;
                amplitude *= _persistence;
            }
            return value;
        }

        /// <summary>
        /// One octave: the gradients at the eight corners of the lattice cell around the point, each
        /// dotted with the offset to the point, blended along each axis.
        /// </summary>
        private double GradientNoise(double x, double y, double z, int seed)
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
                result += weight * Gradient(x0 + i, y0 + j, z0 + k, seed, fx - i, fy - j, fz - k);
            }
            return result;
        }

        private double Blend(double t)
        {
            switch (_quality)
            {
                case QualityMode.Low:
                    return t;
                case QualityMode.Medium:
                    return t * t * (3 - 2 * t);
                default:
                    return t * t * t * (t * (t * 6 - 15) + 10);
            }
        }

        /// <summary>
        /// Dots the offset with the lattice point's gradient, one of the twelve directions to the edges
        /// of a cube, picked by hashing the point with the seed.
        /// </summary>
        private static double Gradient(int x, int y, int z, int seed, double dx, double dy, double dz)
        {
            unchecked
            {
                var h = (uint)seed * 0x9E3779B1u ^ (uint)x * 0x85EBCA77u ^ (uint)y * 0xC2B2AE3Du ^ (uint)z * 0x27D4EB2Fu;
                h ^= h >> 15;
                h *= 0x2C1B3C6Du;
                h ^= h >> 13;
                switch (h % 12)
                {
                    case 0: return dx + dy;
                    case 1: return -dx + dy;
                    case 2: return dx - dy;
                    case 3: return -dx - dy;
                    case 4: return dx + dz;
                    case 5: return -dx + dz;
                    case 6: return dx - dz;
                    case 7: return -dx - dz;
                    case 8: return dy + dz;
                    case 9: return -dy + dz;
                    case 10: return dy - dz;
                    default: return -dy - dz;
                }
            }
        }
    }
}
