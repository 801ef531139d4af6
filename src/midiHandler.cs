using Godot;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;
using System;
using System.Collections.Generic;

public partial class midiHandler : Node
{
    [Export] private PackedScene note = GD.Load<PackedScene>("res://elements/note.tscn");
    [Export] private PackedScene char_ = GD.Load<PackedScene>("res://elements/char_2.tscn");
    [Export] public string midiDir = "user://song/map.mid";
    [Export] private Node notes;
    [Export] private Node2D chars;
    [Export] private Node2D charMarker;

    private string midiDirGlobal;
    private Node ps;
    private float speedFactor;

    public override void _Ready()
    {
        ps = GetParent().GetNode("playSettings");
        // Read once here, so later changes in playSettings do not reach notes placed afterwards.
        speedFactor = (float)ps.Get("speedFactor");
        midiDirGlobal = ProjectSettings.GlobalizePath(midiDir);
        GD.Print(midiDirGlobal);
    }

    public void placeMidi()
    {
        //load midi from midiDir
        MidiFile theMidi = Melanchall.DryWetMidi.Core.MidiFile.Read(midiDirGlobal);

        //get the tempo map
        TempoMap theTempo = theMidi.GetTempoMap();

        //get midi objects to read
        var theObjects = theMidi.GetObjects(ObjectType.TimedEvent);

        //get notes, which is a filtered IEnumerable of objects (Literally just notes)
        var theNotes = theMidi.GetNotes();

        
        int noteCtr = 0;

        // Dummy at time zero, so the first note's span is measured from the start of the file.
        Note prevTimeSpanSetter = new Note(new SevenBitNumber(1)); //make a dummy note for time span

        List<object[]> pbListing = new List<object[]>();

        //Read through midi file objects and collect the pitch bends from their text form.
        foreach (var arg in theObjects) //Read MIDI through arguments as strings
        {
            var theString = arg.ToString();
            if (theString.Contains("Pitch Bend")) //isolate pitch bends
            {
                char[] splitChar = new char[] { '(', ')' };
                var splitString = theString.Split(splitChar);
                // Takes the text between the first pair of parentheses. This depends on the
                // event's string form; int.Parse throws if that text is not a plain integer.
                int pbVal = int.Parse(splitString[1]);

                // Maps the 14-bit bend value to about -1..1 around the centre 8192, e.g. 12288
                // gives 0.5 and 0 gives -1.
                float pbAdjust = (float)pbVal / 8192 - 1;
                float pbSOFL = getSoflFromBend(pbAdjust);
                object[] pbList = {arg.TimeAs<MetricTimeSpan>(theTempo).TotalMilliseconds, pbSOFL};
                
                pbListing.Add(pbList);
            }
        }

        // Reversed so the bend with the latest time comes first; the search below then stops at
        // the latest bend at or before a note. This relies on timed events being read in ascending
        // time order.
        pbListing.Reverse();

        foreach (var curNote in theNotes)
        {
            double theTime = curNote.TimeAs<MetricTimeSpan>(theTempo).TotalMilliseconds; //Cast the object to a specific time measurement
            var timeSpanValue = curNote.TimeAs<MidiTimeSpan>(theTempo);
            var theTempoAtTime = theTempo.GetTempoAtTime(timeSpanValue);

            //set default values for the SOFLs and charOverride
            float curSOFL=1;
            bool hasOverride=false;
            string charOverride = null;

            //search through pitch bend list to see if there is an elevated SOFL
            foreach (var thePBitem in pbListing)
            {
                // The first match is the most recent bend before this note. With no earlier bend
                // the factor stays 1.
                if (theTime>=(double)thePBitem[0] )
                {
                    curSOFL=(float)thePBitem[1];
                    break;
                }
            }

            //check for space and underscore notes
            var theChar = (byte)curNote.NoteNumber;
            var theVelocity = (byte)curNote.Velocity;

            switch (theChar)
            {
                case 12:
                    // Pitch 12 with velocity 1 is a space that gets no note. Any other velocity
                    // shows an underscore but still gets a note.
                    switch (theVelocity)
                    {
                        case 1:
                            hasOverride=true;
                            charOverride = " ";
                        break;
                        default:
                            charOverride="_";
                        break;
                    }
                break;
                
            }

            MusicalTimeSpan curTimeSpan = curNote.TimeAs<MusicalTimeSpan>(theTempo) - prevTimeSpanSetter.TimeAs<MusicalTimeSpan>(theTempo);
            
            generateNewChar(noteCtr, curTimeSpan, charOverride);

            if (!hasOverride){generateNewNote((float)theTime, (float)theTempoAtTime.BeatsPerMinute*curSOFL,noteCtr, curTimeSpan);
             // Only notes that get a note scene become the reference point. Each char's span
             // therefore counts from the last note, not from a skipped space.
             prevTimeSpanSetter = curNote;
            }

            noteCtr+=1;


        }

        // The marker is only a position reference, so it is freed once every char has been placed.
        // Calling this method a second time would then use a freed node.
        charMarker.QueueFree();
    }

    private void generateNewNote(float ms, float bpm, int noteID, MusicalTimeSpan theTimeSpan) //generate a new note scene, offset it by ms amount in the future
    {

        var newNote = note.Instantiate() as Node2D;
        // Places the note to the left by distance = ms * bpm * speedFactor / 1000. For example,
        // 2000 ms at 120 bpm with a factor of 1 gives -240.
        newNote.Translate(new Vector2((-ms) * bpm * speedFactor / 1000, 0));

        //set values in the note template
        newNote.Set("noteID", noteID); //set the char id in the note
        newNote.Set("bpm", bpm); //give the note a bpm value
        newNote.Set("speedFactor", speedFactor);

        notes.AddChild(newNote); //add child to the given notes node
    }

    private void generateNewChar(int noteID, MusicalTimeSpan theTimeSpan, string charOverride=null) //generate new character scene, push it to the side after
    {

        var newChar = char_.Instantiate() as Node2D;
        newChar.Transform = charMarker.Transform;

        //set values in the char template
        newChar.Set("noteID", noteID); //set the char id in the note
        newChar.Set("TSDenominator", theTimeSpan.Denominator); //timeSpanDenominator for the note
        newChar.Set("TSNumerator", theTimeSpan.Numerator); //timeSpanNumerator for the note

        //if there is a char override
        if (charOverride=="_" || charOverride==" ")
        {
            newChar.Set("char_", charOverride);
            // Override chars also shift the marker down by 90 along with the usual 50 to the
            // right.
            charMarker.Translate(new Vector2(50,90));
        } else {
        
            //otherwise translate by a regular amount
            charMarker.Translate(new Vector2(50,0));
        }
        chars.AddChild(newChar); //add child to the given chars node
    }

    public float getSoflFromBend(float bend)
    {
        // Exponential scale: bend -1 halves the speed, 0 keeps it, 1 doubles it.
        return Mathf.Pow(2,bend);
    }
}
