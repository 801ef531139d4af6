// The start: does the Godot engine's part for the scene that holds midiHandler, and no more.
using Godot;
using System;

/// <summary>
/// Hangs the five nodes midiHandler expects under one root, fills its fields through Set, runs
/// _Ready and then placeMidi, and Main prints every note and char placed.
/// </summary>
public static class Scene
{
    //build the scene, ready midiHandler and place the map; returns the scene's root
    public static Node placeMap(string midiDir, float speedFactor)
    {
        var root = new Node();
        var playSettings = new Node { Name = "playSettings" };
        var handler = new midiHandler { Name = "midiHandler" };
        var notes = new Node { Name = "notes" };
        var chars = new Node2D { Name = "chars" };
        var charMarker = new Node2D { Name = "charMarker" };
        foreach (var child in new Node[] { playSettings, handler, notes, chars, charMarker })
        {
            root.AddChild(child);
        }

        playSettings.Set("speedFactor", speedFactor);
        handler.Set("midiDir", midiDir);
        handler.Set("notes", notes);
        handler.Set("chars", chars);
        handler.Set("charMarker", charMarker);
        handler._Ready();
        handler.placeMidi();
        return root;
    }

    //arguments: [map path] [speed factor]
    public static void Main(string[] args)
    {
        string midiDir = args.Length > 0 ? args[0] : new midiHandler().midiDir;
        float speedFactor = args.Length > 1 ? float.Parse(args[1]) : 1;
        var root = placeMap(midiDir, speedFactor);

        foreach (Node2D note in root.GetNode("notes").GetChildren())
        {
            Console.WriteLine($"note {note.Get("noteID")} at {note.Position} bpm {note.Get("bpm")} speedFactor {note.Get("speedFactor")}");
        }
        foreach (Node2D char_ in root.GetNode("chars").GetChildren())
        {
            string charOverride = char_.Get("char_") is string text ? $" char_ '{text}'" : "";
            Console.WriteLine($"char {char_.Get("noteID")} at {char_.Position} span {char_.Get("TSNumerator")}/{char_.Get("TSDenominator")}{charOverride}");
        }
    }
}
