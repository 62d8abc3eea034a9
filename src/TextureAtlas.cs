/*
 * Turns tile sheets from Resources into 3D textures with one tile per depth slice, built on first
 * access and cached.
 */
using System;

using UnityEngine;

public static class TextureAtlas {
  private const string TilesPath = "Textures/tiles";
  private const string ParticlesPath = "Textures/particles";

  private static Texture3D _sTiles, _sParticles;
  public static Texture3D Tiles => _sTiles ?? (_sTiles = Generate(Resources.Load<Texture2D>(TilesPath), 16, 16));
  public static Texture3D Particles => _sParticles ?? (_sParticles = Generate(Resources.Load<Texture2D>(ParticlesPath), 8, 8));

  public static Texture3D Generate(Texture2D texture, int tileWidth, int tileHeight) {
    var tilesWide = texture.width / tileWidth;
    var tilesHigh = texture.height / tileHeight;
    var tileCount = tilesWide * tilesHigh;
    var tileSize = tileWidth * tileHeight;

    var original = texture.GetPixels();
    var pixels = new Color[tileCount * tileSize];
    for (var t = 0; t < tileCount; ++t) {
      var xOffset = (t % tilesWide) * tileWidth;
      // Tiles count row by row from the top, while GetPixels rows start at the bottom: with 16×16
      // tiles on a 64×32 sheet, tile 5 starts at x 16, y 0.
      var yOffset = (tilesHigh - t/tilesWide - 1) * tileHeight;
      for (var y = 0; y < tileHeight; ++y) {
        var offset = xOffset + (yOffset + y) * texture.width;
        Array.Copy(original, offset, pixels, t * tileSize + y * tileWidth, tileWidth);
      }
    }

    var tex3d = new Texture3D(tileWidth, tileHeight, tileCount, TextureFormat.ARGB32, false);
    tex3d.wrapMode = TextureWrapMode.Clamp;
    // Point filtering with no mipmaps means texels, and neighbouring slices, are never blended.
    tex3d.filterMode = FilterMode.Point;
    tex3d.SetPixels(pixels);
    tex3d.Apply(false);
    return tex3d;
  }
}
