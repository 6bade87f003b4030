/*
 * Tests the parts one at a time: loading a world's file with its backups, the RoadStore,
 * TableWire, RoadMerge and TableStore formats, erased ranges and undo, RoadNetwork and
 * RoadRecorder, dashes and the minimap clip, and the refusals of table sharing. Most facts build
 * RoadData directly with Session.Roads, which gives one line of two points, and call static
 * methods on it. The loading, drawing and sharing facts go through a Session and its host, as
 * JobTests does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SimpleRoadMap;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Loading a world's file, with its backups.</summary>
    public class LoadingTests
    {
        /// <summary>
        /// 5.json holds only a version 1 header with no lines, so loading falls back to 5.json.bak,
        /// keeps the old file as 5.json.legacy, and within six seconds writes the lines back into
        /// 5.json.
        /// </summary>
        [Fact]
        public void LegacyFileUsesAGoodBackupAndKeepsALegacyCopy()
        {
            using (Session s = new Session(0))
            {
                s.Write("5.json.bak", Session.Roads(5, RoadModel.Dirt, 0, 0, 5, 0));
                File.WriteAllText(s.File("5.json"), "{\"version\":1,\"world\":5}");
                s.Host.World(5);
                Assert.Single(s.Data.lines);
                Assert.True(File.Exists(s.File("5.json.legacy")));
                s.Host.Wait(6);
                Assert.Contains("\"lines\"", File.ReadAllText(s.File("5.json")));
            }
        }

        /// <summary>
        /// Unreadable JSON is replaced from the backup, and the broken file is kept under a name
        /// starting with 5.json.corrupt-.
        /// </summary>
        [Fact]
        public void CorruptFileIsRecoveredFromTheBackupAndKeptAside()
        {
            using (Session s = new Session(0))
            {
                s.Write("5.json.bak", Session.Roads(5, RoadModel.Dirt, 0, 0, 5, 0));
                File.WriteAllText(s.File("5.json"), "{ broken");
                s.Host.World(5);
                Assert.Single(s.Data.lines);
                Assert.Single(Directory.GetFiles(Path.GetDirectoryName(s.File("5.json")), "5.json.corrupt-*"));
            }
        }

        /// <summary>
        /// With no backup to fall back on, nothing is recorded, and the broken file is left exactly
        /// as written.
        /// </summary>
        [Fact]
        public void CorruptFileWithoutBackupDisablesRecordingAndStaysUntouched()
        {
            using (Session s = new Session(0))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(s.File("5.json")));
                File.WriteAllText(s.File("5.json"), "{ broken");
                s.Host.World(5);
                s.Host.Place("path", 0, 0);
                Assert.Empty(s.Data.lines);
                Assert.Equal("{ broken", File.ReadAllText(s.File("5.json")));
                Assert.Contains("recording disabled", s.Output);
            }
        }
    }

    /// <summary>RoadStore, RoadMerge, TableWire and TableStore.</summary>
    public class StorageTests
    {
        /// <summary>
        /// Each case breaks one rule for world 5: the wrong world, version 4, line kind 2, a point
        /// at x 20001, and two lines sharing the id a.
        /// </summary>
        [Theory]
        [InlineData("{'version':3,'world':6,'lines':[]}")]
        [InlineData("{'version':4,'world':5,'lines':[]}")]
        [InlineData("{'version':3,'world':5,'lines':[{'kind':2,'points':[]}]}")]
        [InlineData("{'version':3,'world':5,'lines':[{'kind':0,'points':[{'x':20001,'z':0}]}]}")]
        [InlineData("{'version':3,'world':5,'lines':[{'id':'a','kind':0,'points':[]},{'id':'a','kind':0,'points':[]}]}")]
        public void ReadRefusesInvalidData(string json)
        {
            string path = Path.GetTempFileName();
            // The cases use single quotes to stay readable, and these become JSON double quotes
            // here.
            File.WriteAllText(path, json.Replace('\'', '"'));
            bool legacy;
            Assert.Throws<InvalidDataException>(() => RoadStore.Read(path, 5, out legacy));
        }

        /// <summary>
        /// Builds the one two-point dirt line and, for each id, an erasure of its first half (0 to
        /// .5), a restored entry and a paved paint of the whole line, all under that id.
        /// </summary>
        static RoadData Edited(params string[] ids)
        {
            RoadData data = Session.Roads(5, RoadModel.Dirt, 0, 0, 5, 0);
            foreach (string id in ids)
            {
                data.erasures.Add(new RoadErase { id = id, stroke = "s", line = data.lines[0].id, from = 0, to = .5 });
                data.restored.Add(id);
                data.paints.Add(new RoadPaint { id = id, line = data.lines[0].id, from = 0, to = 1, kind = RoadModel.Paved, time = 1 });
            }
            return data;
        }

        /// <summary>
        /// Save then Read, and Encode then Decode, must each keep the paint kind, the erasure's end
        /// and the restored id.
        /// </summary>
        [Fact]
        public void SaveAndTransferKeepEveryField()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "5.json");
            RoadStore.Save(path, Edited("a"));
            bool legacy;
            RoadData read = RoadStore.Read(path, 5, out legacy);
            RoadData wired = TableWire.Decode(TableWire.Encode(Edited("a")), 5);
            foreach (RoadData data in new[] { read, wired })
            {
                Assert.Equal(RoadModel.Paved, data.paints.Single().kind);
                Assert.Equal(.5, data.erasures.Single().to);
                Assert.Equal("a", data.restored.Single());
            }
            // A payload one byte over MaxCompressed is refused.
            Assert.Throws<InvalidDataException>(() => TableWire.Decode(new byte[TableWire.MaxCompressed + 1], 5));
        }

        [Fact]
        public void MergeExtendsSharedLinesUnionsEditsAndRefusesConflicts()
        {
            // incoming shares line and edit a with target and adds edit b and a third point at (9,
            // 0), so Merge reports 1 added point, unions the edits by id to two of each, and
            // leaves target's own line at two points.
            RoadData target = Edited("a"), incoming = Edited("a", "b");
            incoming.lines[0].points.Add(new RoadPoint(9, 0));
            int added;
            RoadData merged = RoadMerge.Merge(target, incoming, out added);
            Assert.Equal(1, added);
            Assert.Equal(3, merged.lines.Single().points.Count);
            Assert.Equal(new[] { 2, 2, 2 }, new[] { merged.erasures.Count, merged.restored.Count, merged.paints.Count });
            Assert.Equal(2, target.lines[0].points.Count);

            // The same line with another kind, or with its second point moved from x 5 to 6, is a
            // conflict that Merge refuses.
            RoadData kind = Edited(), point = Edited();
            kind.lines[0].kind = RoadModel.Paved;
            point.lines[0].points[1].x = 6;
            Assert.Throws<InvalidDataException>(() => RoadMerge.Merge(target, kind, out added));
            Assert.Throws<InvalidDataException>(() => RoadMerge.Merge(target, point, out added));
        }

        [Fact]
        public void EnsureIdsGivesTheSameLegacyLineTheSameId()
        {
            // Two separately built lines with the same kind and points, both without ids, get the
            // same id; a second identical line in a gets that id with -2 appended.
            RoadData a = Session.Roads(5, RoadModel.Dirt, 1, 2, 3, 4), b = Session.Roads(5, RoadModel.Dirt, 1, 2, 3, 4);
            a.lines[0].id = b.lines[0].id = null;
            a.lines.Add(new RoadLine { kind = RoadModel.Dirt, points = { new RoadPoint(1, 2), new RoadPoint(3, 4) } });
            Assert.True(RoadMerge.EnsureIds(a) && RoadMerge.EnsureIds(b));
            Assert.Equal(a.lines[0].id, b.lines[0].id);
            Assert.Equal(a.lines[0].id + "-2", a.lines[1].id);
        }

        [Fact]
        public void TableStoreReadsOlderVersionsAndRefusesIncompleteFiles()
        {
            string path = Path.GetTempFileName();
            // A version 2 file is read and reported as version 3, while a version 3 file without
            // tables is refused.
            File.WriteAllText(path, "{\"world\":5,\"version\":2,\"tables\":{}}");
            Assert.Equal(3, TableStore.Read(path, 5).version);
            File.WriteAllText(path, "{\"world\":5,\"version\":3}");
            Assert.Throws<InvalidDataException>(() => TableStore.Read(path, 5));
        }
    }

    /// <summary>Erased ranges, erasing, undo and compaction.</summary>
    public class EditingTests
    {
        static RoadData Line() => Session.Roads(5, RoadModel.Dirt, 0, 0, 10, 0);
        /// <summary>
        /// Erases around a point on z 0 with 1 passed as the size, points mapped to themselves, and
        /// a check on an int that is true for every value unless one is given.
        /// </summary>
        static bool Erase(RoadData data, string stroke, float x, Func<int, bool> visible = null) =>
            RoadEditing.Erase(data, stroke, new RoadPoint(x, 0), 1, p => p, visible ?? (k => true), p => true);

        [Fact]
        public void VisibleLeavesOutMergedErasedRanges()
        {
            RoadData data = Line();
            // from and to are fractions of the line: 4 to 6 lies past its end and hides nothing,
            // while .1 to .2 and .15 to .3 overlap into .1 to .3, which leaves 0 to .1 and .3 to 1
            // visible.
            foreach (double[] r in new[] { new[] { 4d, 6d }, new[] { .1, .2 }, new[] { .15, .3 } })
                data.erasures.Add(new RoadErase { id = "e" + r[0], stroke = "s", line = data.lines[0].id, from = r[0], to = r[1] });
            List<RoadInterval> visible = new RoadEraseIndex(data).Visible(data.lines[0].id, 0, 1);
            Assert.Equal(new[] { 0, .1, .3, 1 }, visible.SelectMany(v => new[] { v.from, v.to }));
        }

        [Fact]
        public void EraseRecordsOnlyVisiblePartsAndUndoRestoresAStrokeOnce()
        {
            RoadData data = Line();
            // Nothing is recorded where the check hides the line. Stroke first records around x 5
            // and again around 5.5, while second at 5.2 finds nothing visible left. Compaction
            // leaves first as one erasure starting near .4 and ending near .65, and Undo restores
            // it once.
            Assert.False(Erase(data, "hidden", 5, k => false));
            Assert.True(Erase(data, "first", 5));
            Assert.True(Erase(data, "first", 5.5f));
            Assert.False(Erase(data, "second", 5.2f));
            RoadEditing.CompactUnpublishedStroke(data, "first");
            RoadErase erase = data.erasures.Single();
            Assert.InRange(erase.from, .35, .45);
            Assert.InRange(erase.to, .6, .7);
            Assert.Equal(1, RoadEditing.Undo(data, "first"));
            Assert.Equal(0, RoadEditing.Undo(data, "first"));
        }
    }

    /// <summary>RoadNetwork and RoadRecorder.</summary>
    public class NetworkTests
    {
        [Fact]
        public void NearestIgnoresAnErasedWinner()
        {
            // A point 1 from the line lies within 3, but once the whole line from 0 to 1 is
            // erased, Nearest finds nothing.
            RoadData data = Session.Roads(5, RoadModel.Dirt, 0, 0, 10, 0);
            Assert.NotNull(new RoadNetwork(data, 3).Nearest(new RoadPoint(5, 1)));
            data.erasures.Add(new RoadErase { id = "e", stroke = "s", line = data.lines[0].id, from = 0, to = 1 });
            Assert.Null(new RoadNetwork(data, 3).Nearest(new RoadPoint(5, 1)));
        }

        [Fact]
        public void ResolveGivesAParallelOverlapToOneLineAndTheNewestPaintsKind()
        {
            // A paved line from x 5 to 15 runs 0.5 beside the dirt line from 0 to 20, so at x 10
            // they overlap: the long line resolves there with the paved kind and the shorter one
            // gives false.
            RoadData data = Session.Roads(5, RoadModel.Dirt, 0, 0, 20, 0);
            RoadLine shorter = Session.Roads(5, RoadModel.Paved, 5, .5f, 15, .5f).lines[0];
            data.lines.Add(shorter);
            int kind;
            Assert.True(new RoadNetwork(data, 3).Resolve(data.lines[0], .5, new RoadPoint(10, 0), 1, 0, out kind));
            Assert.Equal(RoadModel.Paved, kind);
            Assert.False(new RoadNetwork(data, 3).Resolve(shorter, .5, new RoadPoint(10, .5f), 1, 0, out kind));
            // A dirt paint over .4 to .6 of the long line, x 8 to 12, then decides the kind at x
            // 10.
            data.paints.Add(new RoadPaint { id = "p", line = data.lines[0].id, from = .4, to = .6, kind = RoadModel.Dirt, time = 1 });
            new RoadNetwork(data, 3).Resolve(data.lines[0], .5, new RoadPoint(10, 0), 1, 0, out kind);
            Assert.Equal(RoadModel.Dirt, kind);
        }

        [Fact]
        public void PaintAddsOnlyPiecesOfAnotherKind()
        {
            // Painting dirt over a dirt line adds nothing, and painting paved adds paints; a
            // second paved paint inside that painted range adds none.
            RoadData data = Session.Roads(5, RoadModel.Dirt, 0, 0, 10, 0);
            Assert.False(new RoadNetwork(data, 3).Paint(new RoadPoint(5, 0), 2, RoadModel.Dirt));
            Assert.True(new RoadNetwork(data, 3).Paint(new RoadPoint(5, 0), 2, RoadModel.Paved));
            int paints = data.paints.Count;
            Assert.False(new RoadNetwork(data, 3).Paint(new RoadPoint(5, 0), 1, RoadModel.Paved));
            Assert.Equal(paints, data.paints.Count);
        }

        [Fact]
        public void RecorderJoinsWithinReachStartsAnewPastItAndFromTheAnchorAfterARoute()
        {
            // With 6 passed in, points at x 0 and 5 join into one line, and x 20, 15 further on,
            // starts another.
            RoadData data = new RoadData { world = 5 };
            RoadRecorder recorder = new RoadRecorder();
            foreach (float x in new[] { 0f, 5f, 20f }) recorder.Record(data, new RoadPoint(x, 0), RoadModel.Dirt, 6, 3);
            Assert.Equal(new[] { 2, 1 }, data.lines.Select(l => l.points.Count));

            // After Reset, a point 1 from the first line is not stored itself; the next point
            // starts a branch at (2, 0) on that line, running to (2, 6).
            recorder.Reset();
            recorder.Record(data, new RoadPoint(2, 1), RoadModel.Dirt, 6, 3);
            recorder.Record(data, new RoadPoint(2, 6), RoadModel.Dirt, 6, 3);
            RoadLine branch = data.lines.Last();
            Assert.Equal(3, data.lines.Count);
            Assert.Equal(new[] { 2f, 0f, 2f, 6f }, branch.points.SelectMany(p => new[] { p.x, (float)Math.Round(p.z, 3) }));
        }
    }

    /// <summary>Dashes and the minimap's circular clip.</summary>
    public class DrawingTests
    {
        [Fact]
        public void DashPhaseCarriesAcrossParts()
        {
            // 13 is the distance already dashed and 20 is this part's length, with 6 drawn and 4
            // skipped. Since 13 falls 3 into a dash, the first dash ends at 3; a gap then leads to
            // the dash from 7 to 13, and the last one runs from 17 to the end at 20.
            RoadDash dash = new RoadDash(13, 20, 6, 4);
            List<double> ends = new List<double>();
            while (dash.MoveNext()) ends.AddRange(new[] { dash.Current.from, dash.Current.to });
            Assert.Equal(new double[] { 0, 3, 7, 13, 17, 20 }, ends);
        }

        [Fact]
        public void MinimapDrawsNothingOutsideItsCircle()
        {
            using (Session s = new Session(0))
            {
                // The line from (40, 40) to (48, 48) is explored by walking there; back at the
                // origin it is drawn on the large map but lies outside the minimap's circle.
                s.Write("5.json", Session.Roads(5, RoadModel.Dirt, 40, 40, 48, 48));
                s.Host.World(5);
                s.Host.Move(44, 44);
                s.Host.Move(0, 0);
                s.Host.OpenMap(true);
                Assert.True(s.Quads(true, Session.Dirt) > 0);
                Assert.Equal(0, s.Quads(false, Session.Dirt));
            }
        }
    }

    /// <summary>TableSharing's refusals and its pending request.</summary>
    public class SharingTests
    {
        /// <summary>
        /// The failure message shown for every refused share.
        /// </summary>
        const string Failed = "message: Sdílení cest selhalo.";

        [Fact]
        public void RequestsFromTooFarOrForAnotherObjectAreRefused()
        {
            using (Session s = new Session())
            {
                s.Host.Place("path", 0, 0);
                // A write from 30 away is refused.
                s.Host.Table(true, new Vector3(30, 0, 0));
                Assert.Contains(Failed, s.Output);
                GameObject chest = new GameObject("piece_chest");
                chest.AddComponent<ZNetView>();
                // A MapTable on an object named piece_chest is refused as well once three seconds
                // of frames have run, so the message appears twice and no server file is written.
                chest.AddComponent<MapTable>().OnWrite(null, Player.m_localPlayer, null);
                s.Host.Frame(3);
                Assert.Equal(2, s.Output.Split(Failed).Length - 1);
                Assert.False(File.Exists(s.File("server/5.tables.json")));
            }
        }

        [Fact]
        public void RequestForAnotherWorldIsRefused()
        {
            using (Session s = new Session())
            {
                // The request is built by hand with road data encoded for world 6 and sent for
                // world 5's table; the answer is Wrong world, and nothing is stored.
                MapTable table = s.Host.Table(false);
                ZPackage request = new ZPackage();
                request.Write(3); request.Write(9); request.Write(6L);
                request.Write(table.GetComponent<ZNetView>().GetZDO().m_uid); request.Write(true);
                request.Write(TableWire.Encode(Session.Roads(6, RoadModel.Dirt, 0, 0, 5, 0)));
                ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(), "SimpleRoadMap.TableRequest.v3", request);
                s.Host.Frame(3);
                Assert.Contains("Wrong world", s.Output);
                Assert.False(File.Exists(s.File("server/5.tables.json")));
            }
        }

        [Fact]
        public void ASecondUseWaitsAndAnUnansweredRequestClearsAfter15Seconds()
        {
            using (Session s = new Session())
            {
                // A handler that does nothing takes the request, so it stays pending: a second use
                // is told to wait, after 15 seconds the no-answer message appears, and a third use
                // is not told to wait again.
                ZRoutedRpc.instance.Register<ZPackage>("SimpleRoadMap.TableRequest.v3", (sender, package) => { });
                s.Host.Table(false);
                s.Host.Table(false);
                Assert.Contains("počkej na dokončení předchozího přenosu", s.Output);
                s.Host.Wait(15);
                Assert.Contains("server neodpověděl", s.Output);
                s.Host.Table(false);
                Assert.Single(s.Output.Split('\n'), l => l.Contains("počkej"));
            }
        }
    }
}
