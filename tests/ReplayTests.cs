/*
 * Builds small replays in memory, writes them to temporary files and checks that
 * RocketLeagueReplay loads, reads, changes and saves them, and reports damaged input. Str, Head
 * and Every lay out the header byte by byte, and Replay wraps it with a size, a fixed CRC and a
 * short body. Boxes runs a call while closing and recording any form it opens. Every load that
 * should succeed goes through LoadShowingNoBox, which fails the test if a box appears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using RocketLeagueReplayManager;
using Xunit;

public class ReplayTests
{
    static readonly byte[] Body = { 9, 8, 7, 6, 5 };

    /// <summary>
    /// The 32-bit count includes the closing zero byte, so "Ann" is written as 4, then A, n, n,
    /// then 0.
    /// </summary>
    static void Str(BinaryWriter w, string s)
    {
        w.Write(s.Length + 1);
        w.Write(Encoding.GetEncoding(1252).GetBytes(s));
        w.Write((byte)0);
    }

    /// <summary>
    /// The head holds the name, the type, then the 32-bit values 4 and 0; the caller writes the
    /// value itself after it.
    /// </summary>
    static void Head(BinaryWriter w, string name, string type)
    {
        Str(w, name);
        Str(w, type);
        w.Write(4u);
        w.Write(0u);
    }

    // One property of every kind that DecodeProperty reads.
    static void Every(BinaryWriter w)
    {
        Head(w, "TeamSize", "IntProperty"); w.Write(3);
        // The zero characters around Final check that GetStringProperty strips them.
        Head(w, "ReplayName", "StrProperty"); Str(w, "\0Final\0");
        Head(w, "RecordFPS", "FloatProperty"); w.Write(30f);
        Head(w, "MapName", "NameProperty"); Str(w, "Park_P");
        Head(w, "bUnfair", "BoolProperty"); w.Write((byte)255);
        Head(w, "Id", "QWordProperty"); w.Write(1L << 40);
        Head(w, "Platform", "ByteProperty"); Str(w, "Kind"); Str(w, "Kind_Steam");
        // The array is a count of 2, then each element as a property list closed by None.
        Head(w, "Goals", "ArrayProperty"); w.Write(2u);
        Head(w, "PlayerName", "StrProperty"); Str(w, "Ann"); Str(w, "None");
        Head(w, "PlayerName", "StrProperty"); Str(w, "Bob"); Str(w, "None");
        Head(w, "Extra", "StructProperty"); w.Write(new byte[] { 1, 2, 3, 4 });
        Str(w, "None");
    }

    /// <summary>
    /// extraSize makes the stored header size larger than the bytes actually written, which Decode
    /// must treat as corrupt.
    /// </summary>
    static byte[] Replay(Action<BinaryWriter> properties, int extraSize = 0)
    {
        var header = new MemoryStream();
        var w = new BinaryWriter(header);
        w.Write(868u);
        w.Write(12u);
        Str(w, "TAGame.Replay_Soccer_TA");
        properties(w);
        var file = new MemoryStream();
        var f = new BinaryWriter(file);
        // The layout is header size, CRC, header, then body, so header_size equals the file length
        // minus 8 minus 5.
        f.Write((uint)header.Length + (uint)extraSize);
        // This CRC is fixed and not computed; loading still succeeds and keeps it as read.
        f.Write(0x12345678u);
        f.Write(header.ToArray());
        f.Write(Body);
        return file.ToArray();
    }

    static string Write(byte[] data)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, data);
        return path;
    }

    // Runs action, closing each message box it shows; gives their captions.
    static List<string> Boxes(Action action)
    {
        var captions = new List<string>();
        // A Windows Forms timer ticks on the thread's message loop, which a modal window keeps
        // running. Each tick therefore closes every open form while action is blocked in it, and
        // disposing the timer stops the ticks once action returns.
        using (var timer = new Timer { Interval = 50 })
        {
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    captions.Add(form.Text);
                    form.Close();
                }
            };
            timer.Start();
            action();
        }
        return captions;
    }

    static RocketLeagueReplay LoadShowingNoBox(string path)
    {
        RocketLeagueReplay replay = null;
        Assert.Empty(Boxes(() => replay = RocketLeagueReplay.Load(path)));
        return replay;
    }

    static void AssertOthers(Dictionary<string, RocketLeagueReplay.Property> p)
    {
        Assert.Equal(3, p.GetIntProperty("TeamSize"));
        Assert.Equal(30f, p.GetFloatProperty("RecordFPS"));
        Assert.True(p.GetBoolProperty("bUnfair"));
        Assert.Equal(1L << 40, p["Id"].data);
        Assert.Equal(Tuple.Create("Kind", "Kind_Steam"), p["Platform"].data);
        Assert.Equal(new[] { "Ann", "Bob" }, p.GetArrayProperty("Goals").Select(e => e.GetStringProperty("PlayerName")));
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, p["Extra"].data);
    }

    [Fact]
    public void LoadReadsHeaderAndEveryKind()
    {
        byte[] data = Replay(Every);
        string path = Write(data);
        var replay = LoadShowingNoBox(path);

        Assert.Equal((uint)(data.Length - 8 - Body.Length), replay.header_size);
        Assert.Equal(0x12345678u, replay.header_crc);
        Assert.Equal(868u, replay.version_major);
        Assert.Equal(12u, replay.version_minor);
        Assert.Equal("TAGame.Replay_Soccer_TA", replay.replay_soccer_ta);
        Assert.Equal("Park_P", replay.properties.GetStringProperty("MapName"));
        AssertOthers(replay.properties);

        // A missing file gives null without any box.
        Assert.Null(LoadShowingNoBox(Path.Combine(Path.GetTempPath(), "absent.replay")));

        // Another program reading the replay lets others read it, not write it.
        using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            Assert.Equal(868u, LoadShowingNoBox(path).version_major);
    }

    [Fact]
    public void GettersFollowTheirRules()
    {
        var p = LoadShowingNoBox(Write(Replay(Every))).properties;
        Assert.Equal("Final", p.GetStringProperty("ReplayName"));
        Assert.True(p.ContainsProperty("Goals"));
        Assert.False(p.ContainsProperty("Absent"));

        // The getters also accept a null dictionary and give an empty string, zero, false or null,
        // the same as for a missing name.
        foreach (var source in new[] { p, null })
        {
            Assert.Equal("", source.GetStringProperty("Absent"));
            Assert.Equal(0, source.GetIntProperty("Absent"));
            Assert.Equal(0f, source.GetFloatProperty("Absent"));
            Assert.False(source.GetBoolProperty("Absent"));
            Assert.Null(source.GetArrayProperty("Absent"));
        }
        Assert.False(((Dictionary<string, RocketLeagueReplay.Property>)null).ContainsProperty("Goals"));
    }

    [Fact]
    public void SaveWritesNewHeaderAndKeepsBody()
    {
        string path = Write(Replay(Every));
        string copy = Path.GetTempFileName();
        var replay = LoadShowingNoBox(path);
        Assert.True(replay.properties.SetProperty("ReplayName", "A much longer replay name"));
        Assert.True(replay.properties.SetProperty("MapName", ""));
        Assert.True(replay.properties.SetProperty("Comment", "Created", true));
        // Without the third argument an unknown name is refused and nothing is added.
        Assert.False(replay.properties.SetProperty("Absent", "x"));

        using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            replay.SaveModifications(path, copy);
        // Saving over the input itself must produce the same bytes as saving to another file.
        replay.SaveModifications(path, path);

        byte[] saved = File.ReadAllBytes(copy);
        Assert.Equal(saved, File.ReadAllBytes(path));
        var reloaded = LoadShowingNoBox(copy);
        Assert.Equal((uint)(saved.Length - 8 - Body.Length), reloaded.header_size);
        // The stored CRC is recomputed over the new header, which starts at byte 8 and now has a
        // different length.
        Assert.Equal(CRC32.CalculateCrc(saved, 8, (int)reloaded.header_size), reloaded.header_crc);
        Assert.Equal(Body, saved.Skip(saved.Length - Body.Length));
        Assert.Equal("A much longer replay name", reloaded.properties.GetStringProperty("ReplayName"));
        Assert.Equal("", reloaded.properties.GetStringProperty("MapName"));
        Assert.Equal("Created", reloaded.properties.GetStringProperty("Comment"));
        AssertOthers(reloaded.properties);

        string output = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // A missing input is reported by exactly one box and leaves no output file.
        Assert.Single(Boxes(() => replay.SaveModifications(output + ".missing", output)));
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void CorruptInputIsReported()
    {
        byte[] tooLong = Replay(Every, 100);
        // Decode alone throws, and Load turns this into one box captioned Failed to load replay
        // and returns null.
        Assert.Throws<InvalidDataException>(() => RocketLeagueReplay.Decode(new BinaryReader(new MemoryStream(tooLong))));
        RocketLeagueReplay replay = null;
        Assert.Equal(new[] { "Failed to load replay" }, Boxes(() => replay = RocketLeagueReplay.Load(Write(tooLong))));
        Assert.Null(replay);

        // The string's length runs past the end of the file.
        byte[] cut = Replay(w => { Head(w, "TeamSize", "IntProperty"); w.Write(3); Head(w, "ReplayName", "StrProperty"); w.Write(1000); });
        // Dropping the body makes the 1000-byte length run past the end; Load reports it yet keeps
        // the properties read before the failure.
        cut = cut.Take(cut.Length - Body.Length).ToArray();
        Assert.NotEmpty(Boxes(() => replay = RocketLeagueReplay.Load(Write(cut))));
        Assert.Equal(3, replay.properties.GetIntProperty("TeamSize"));
    }
}
