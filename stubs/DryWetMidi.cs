// A replacement for Melanchall.DryWetMidi, which no registry here serves: only the members that
// midiHandler calls, handing the reading and the tempo work to NAudio.Midi.
using NAudio.Midi;
using NAudio.Sequencing;
using System.Collections.Generic;
using System.Linq;

namespace Melanchall.DryWetMidi.Common
{
    /// <summary>
    /// Rescales ticks with MusicalTime.RescaleFromPpq before asking NAudio's tempo map for a bpm or
    /// seconds. SevenBitNumber takes any byte here, while the library's throws on values above 127.
    /// </summary>
    public record struct SevenBitNumber(byte Value)
    {
        public static implicit operator byte(SevenBitNumber number) => number.Value;
    }
}

namespace Melanchall.DryWetMidi.Core
{
    public class MidiFile
    {
        internal NAudio.Midi.MidiFile File;

        public static MidiFile Read(string filePath) => new MidiFile { File = new NAudio.Midi.MidiFile(filePath, false) };
    }
}

namespace Melanchall.DryWetMidi.Interaction
{
    using Melanchall.DryWetMidi.Common;

    public enum ObjectType { TimedEvent }

    //time in the file's own ticks
    public interface ITimedObject
    {
        long Time { get; }
    }

    public record TimedEvent(MidiEvent Event) : ITimedObject
    {
        public long Time => Event.AbsoluteTime;

        //a pitch bend shows its 14-bit value in parentheses, any other event its command
        public override string ToString() =>
            Event is PitchWheelChangeEvent bend ? $"Pitch Bend ({bend.Pitch})" : Event.CommandCode.ToString();
    }

    public record Note(SevenBitNumber NoteNumber, SevenBitNumber Velocity = default, long Time = 0) : ITimedObject;

    public record Tempo(double BeatsPerMinute);

    public record MidiTimeSpan(long Ticks);

    public record MetricTimeSpan(double TotalMilliseconds);

    //a fraction of a whole note, in lowest terms
    public class MusicalTimeSpan
    {
        public MusicalTimeSpan(long numerator, long denominator)
        {
            long divisor = System.Math.Abs(gcd(numerator, denominator));
            Numerator = numerator / divisor;
            Denominator = denominator / divisor;
        }

        public long Numerator { get; }
        public long Denominator { get; }

        public static MusicalTimeSpan operator -(MusicalTimeSpan a, MusicalTimeSpan b) =>
            new MusicalTimeSpan(a.Numerator * b.Denominator - b.Numerator * a.Denominator, a.Denominator * b.Denominator);

        private static long gcd(long a, long b) => b == 0 ? a : gcd(b, a % b);
    }

    public record TempoMap(ITempoMap Map, int TicksPerQuarterNote)
    {
        internal long Canonical(long ticks) => MusicalTime.RescaleFromPpq(ticks, TicksPerQuarterNote);

        public Tempo GetTempoAtTime(MidiTimeSpan time) => new Tempo(Map.BpmAtTicks(Canonical(time.Ticks)));
    }

    public static class MidiFileExtensions
    {
        public static TempoMap GetTempoMap(this Core.MidiFile midiFile) =>
            new TempoMap(MidiFileSequence.FromMidiFile(midiFile.File).TempoMap, midiFile.File.DeltaTicksPerQuarterNote);

        //every event of every track, in ascending time across the tracks
        public static IEnumerable<TimedEvent> GetObjects(this Core.MidiFile midiFile, ObjectType objectType) =>
            midiFile.File.Events.SelectMany(track => track).OrderBy(midiEvent => midiEvent.AbsoluteTime).Select(midiEvent => new TimedEvent(midiEvent));

        //one note per note-on with a velocity above 0
        public static IEnumerable<Note> GetNotes(this Core.MidiFile midiFile) =>
            midiFile.GetObjects(ObjectType.TimedEvent).Select(timedEvent => timedEvent.Event).Where(MidiEvent.IsNoteOn).Cast<NoteEvent>()
                .Select(noteOn => new Note(new SevenBitNumber((byte)noteOn.NoteNumber), new SevenBitNumber((byte)noteOn.Velocity), noteOn.AbsoluteTime));

        public static T TimeAs<T>(this ITimedObject timedObject, TempoMap tempoMap)
        {
            long ticks = timedObject.Time;
            if (typeof(T) == typeof(MetricTimeSpan))
            {
                return (T)(object)new MetricTimeSpan(tempoMap.Map.SecondsFromTicks(tempoMap.Canonical(ticks)) * 1000);
            }
            if (typeof(T) == typeof(MidiTimeSpan))
            {
                return (T)(object)new MidiTimeSpan(ticks);
            }
            // Any T other than the two above gets a MusicalTimeSpan here, whereas the library
            // converts to whichever time span type is asked for.
            return (T)(object)new MusicalTimeSpan(ticks, 4 * tempoMap.TicksPerQuarterNote);
        }
    }
}
