/*
 * Builds small MIDI files with NAudio, writes each to a temporary file and runs the whole
 * placement through Scene.placeMap, then checks each placed note's ID, x and bpm and each char's
 * position, span and text.
 */
using Godot;
using NAudio.Midi;
using System;
using System.IO;
using System.Linq;
using Xunit;

public class PlaceMidiTests
{
    //write a map of these tracks at 480 ticks a quarter note and place it as the program does
    private static Node place(float speedFactor, params MidiEvent[][] tracks)
    {
        // Type 1 with 480 ticks per quarter note, which all tick figures below assume; each array
        // becomes one track.
        var events = new MidiEventCollection(1, 480);
        foreach (var track in tracks)
        {
            events.AddTrack(track);
        }
        events.PrepareForExport();
        string path = Path.GetTempFileName();
        NAudio.Midi.MidiFile.Export(path, events);
        return Scene.placeMap(path, speedFactor);
    }

    private static MidiEvent note(long ticks, int number, int velocity = 100) => new NoteOnEvent(ticks, 1, number, velocity, 240);

    /// <summary>
    /// AddChild appends, so the index follows placement order.
    /// </summary>
    private static Node2D[] placed(Node root, string name) => root.GetNode(name).GetChildren().Cast<Node2D>().ToArray();

    private static void assertChar(Node2D char_, float x, float y, long numerator, long denominator)
    {
        Assert.Equal(new Vector2(x, y), char_.Position);
        Assert.Equal((numerator, denominator), ((long)char_.Get("TSNumerator"), (long)char_.Get("TSDenominator")));
    }

    [Fact]
    public void placesANotePerNoteAndACharPerNote()
    {
        // 500000 µs per quarter is 120 bpm, so the notes fall at 0, 500 and 1000 ms; with
        // speedFactor 2 the second lands at -500·120·2/1000 = -120.
        var root = place(2, new[] { new TempoEvent(500000, 0), note(0, 60), note(480, 62), note(960, 64) });

        var notes = placed(root, "notes");
        Assert.Equal(new object[] { 0, 1, 2 }, notes.Select(n => n.Get("noteID")));
        // x = -ms * bpm * speedFactor / 1000
        Assert.Equal(new float[] { 0, -120, -240 }, notes.Select(n => n.Position.X));
        Assert.All(notes, n => Assert.Equal(120f, n.Get("bpm")));

        var chars = placed(root, "chars");
        Assert.Equal(new object[] { 0, 1, 2 }, chars.Select(c => c.Get("noteID")));
        assertChar(chars[0], 0, 0, 0, 1);
        // 480 ticks over 4·480 reduce to 1/4, a quarter note, while the first char gets 0/1.
        assertChar(chars[1], 50, 0, 1, 4);
        assertChar(chars[2], 100, 0, 1, 4);
        Assert.Null(root.GetNode("charMarker"));
    }

    [Fact]
    public void spacesGetNoNoteAndUnderscoresDo()
    {
        // Note 12 marks text: velocity 1 makes a space with a char but no note, so ID 1 is missing
        // from notes, and velocity 2 makes an underscore with both.
        var root = place(1, new[] { note(0, 60), note(480, 12, 1), note(960, 64), note(1440, 12, 2) });

        Assert.Equal(new object[] { 0, 2, 3 }, placed(root, "notes").Select(n => n.Get("noteID")));
        var chars = placed(root, "chars");
        Assert.Equal(new object[] { null, " ", null, "_" }, chars.Select(c => c.Get("char_")));
        assertChar(chars[1], 50, 0, 1, 4);
        // The space moves the marker down, and the next span counts from the note before it.
        assertChar(chars[2], 100, 90, 1, 2);
        assertChar(chars[3], 150, 90, 1, 4);
    }

    [Fact]
    public void pitchBendsScaleTheBpmOfLaterNotes()
    {
        // 12288 is 4096 above the centre 8192 and 4096 is 4096 below; the second track's bend
        // still reaches the note at 480 because events from all tracks are merged by time.
        var root = place(1,
            new[] { new TempoEvent(500000, 0), note(0, 60), note(480, 62), new PitchWheelChangeEvent(720, 1, 4096), note(960, 64) },
            new MidiEvent[] { new PitchWheelChangeEvent(240, 1, 12288) });

        var bpms = placed(root, "notes").Select(n => (float)n.Get("bpm")).ToArray();
        Assert.Equal(120f, bpms[0]);
        Assert.Equal(120 * Math.Pow(2, 0.5), bpms[1], 3);
        Assert.Equal(120 * Math.Pow(2, -0.5), bpms[2], 3);
    }

    [Fact]
    public void aTempoChangeSumsTheTimeAcrossBothTempos()
    {
        var root = place(1, new[] { new TempoEvent(500000, 0), new TempoEvent(1000000, 960), note(1440, 60) });

        var onlyNote = Assert.Single(placed(root, "notes"));
        // Tick 1440 lies after the 1000000 µs tempo, so the note reports 60 bpm.
        Assert.Equal(60f, onlyNote.Get("bpm"));
        // 1000 ms at 120 bpm and 1000 ms at 60 bpm
        Assert.Equal(-2000 * 60 / 1000f, onlyNote.Position.X);
    }
}
