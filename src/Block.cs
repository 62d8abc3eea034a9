/*
 * Loads block types once from blocks.json into a static array and a name lookup, then serves them
 * by index or name. GetAll parses and caches on its first call, and both Get overloads go through
 * it, so whichever runs first triggers the load. Each Block keeps a transparency flag and six
 * texture-atlas indices, one per face, which GetFaceIndex returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

public class Block
{
    private static Block[] _sBlocks;
    private static Dictionary<string, Block> _sNamedBlocks;

    public string Name { get; private set; } // The name of the block, eg "air"
    public int Index { get; private set; } // Index from blocks.json

    public bool Transparent { get; private set; } // Whether the block is transparent. Always true for air.

    private readonly int[] _faceIndices; // Indexed by Face (XMin, XMax, etc.)

    /// <summary>
    /// Creates a new block from the given JSON
    /// </summary>
    private Block(JToken obj, int index)
    {
        Name = (string)obj["name"];
        Index = index;
        // A missing "transparent" key means the block is opaque.
        Transparent = obj["transparent"] != null && (bool)obj["transparent"];
        _faceIndices = new int[6];
        
        // "faces" is either an array of at least six indices in face order, or a single number
        // that is used for all six faces.
        var faces = obj["faces"] as JArray;
        if (faces != null)
            for (var i = 0; i < 6; i++)
                _faceIndices[i] = (int)faces[i];
        else
        {
            var val = (int)obj["faces"];
            for (var i = 0; i < 6; i++)
                _faceIndices[i] = val;
        }
    }

    /// <summary>
    /// Returns an array of every block
    /// </summary>
    public static Block[] GetAll()
    {
        if (_sBlocks != null)
            return _sBlocks;

        var json = JObject.Parse(File.ReadAllText("blocks.json"));
        var index = 0;
        // index++ runs inside the lambda, and ToArray enumerates in order, so each block's Index
        // equals its position in the array.
        _sBlocks = ((JArray)json["blocks"]).Select(x => new Block(x, index++)).ToArray();
        // ToDictionary throws on duplicate keys, so block names must be unique.
        _sNamedBlocks = _sBlocks.ToDictionary(x => x.Name, x => x);
        return _sBlocks;
    }

    /// <summary>
    /// Gets the block at the given index
    /// </summary>
    public static Block Get(int index)
    {
        return GetAll()[index];
    }

    /// <summary>
    /// Gets the block of the given name
    /// </summary>
    public static Block Get(string name)
    {
        GetAll();
        Block block;
        // An unknown name leaves block null, and null is returned.
        _sNamedBlocks.TryGetValue(name, out block);
        return block;
    }

    /// <summary>
    /// Returns the index into the texture atlas for the given face
    /// </summary>
    public int GetFaceIndex(Octree.Face face)
    {
        return _faceIndices[(int)face];
    }
}
