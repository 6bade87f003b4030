/*
 * Runs the plug-in end to end through a Session, which every fact disposes with using, and checks
 * what the host leaves behind: console output, the config file, the world's JSON file, the loaded
 * RoadData in s.Data and the count of drawn quads of each kind. Quads(true, …) counts the large
 * map and Quads(false, …) the minimap, as MinimapDrawsNothingOutsideItsCircle shows by expecting
 * only the latter to be empty. Erased builds the shared starting state of the erase and undo
 * facts.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SimpleRoadMap;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>One test a job, through the plug-in as the example's host runs it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Loading must log the version line and write the config with the dirt layer on, and a
        /// placed path piece must be recorded.
        /// </summary>
        [Fact]
        public void LoadsBindsSettingsAndPatchesPlacing()
        {
            using (Session s = new Session())
            {
                Assert.Contains("Simple Road Map 0.5.3 loaded", s.Output);
                Assert.Contains("ShowDirtRoads = True", File.ReadAllText(Path.Combine(s.Folder, Plugin.Guid + ".cfg")));
                s.Host.Place("path", 0, 0);
                Assert.Single(s.Data.lines);
            }
        }

        [Fact]
        public void RecordsLinesByKindAndPaintsTheOtherKindsRoute()
        {
            using (Session s = new Session())
            {
                s.Host.Place("path", 0, 0);
                s.Host.Place("path_v2", 5, 0);
                s.Host.Place("paved_road", 0, 20);
                s.Host.Place("paved_road_v2", 5, 20);
                s.Host.Place("stone_wall", 0, 40);
                GameObject piece = new GameObject("path", typeof(Piece));
                // A piece placed through a Player other than the one the host drives is not
                // recorded, and neither is the stone wall, so neither shows in the count below.
                new GameObject("Other").AddComponent<Player>().PlacePiece(piece.GetComponent<Piece>(), new Vector3(0, 0, 60), Quaternion.identity, true, true);
                // The path and path_v2 pieces 5 apart join into one kind 0 line of two points, and
                // the two paved pieces into one kind 1 line, so the _v2 variants count as their
                // base kind.
                Assert.Equal(new[] { "0:2", "1:2" }, s.Data.lines.Select(l => l.kind + ":" + l.points.Count));
                Assert.Empty(s.Data.paints);

                // A paved piece 1 from the dirt line between (0, 0) and (5, 0) starts no new line
                // and instead adds paved paints over that dirt route.
                s.Host.Place("paved_road", 3, 1);
                Assert.Equal(2, s.Data.lines.Count);
                Assert.All(s.Data.paints, p => Assert.Equal(RoadModel.Paved, p.kind));
                Assert.NotEmpty(s.Data.paints);
            }
        }

        [Fact]
        public void SavesPerWorldAndLoadsAgain()
        {
            using (Session s = new Session(77))
            {
                s.Host.Place("path", 0, 0);
                s.Host.Place("path", 5, 0);
                s.Host.Leave();
                JObject saved = JObject.Parse(File.ReadAllText(s.File("77.json")));
                Assert.Equal(2, saved["lines"][0]["points"].Count());
                Assert.Null(s.Data);
                s.Host.World(77);
                Assert.Equal(2, s.Data.lines[0].points.Count);
            }
        }

        [Fact]
        public void DrawsEachKindOnBothMapsOnlyOnExploredGround()
        {
            using (Session s = new Session(0))
            {
                // The third line, dirt from x 70 to 90 at z -20, is the one left unexplored until
                // the player walks there.
                RoadData data = Session.Roads(5, RoadModel.Dirt, 0, 0, 20, 0);
                data.lines.Add(Session.Roads(5, RoadModel.Paved, 0, 10, 20, 10).lines[0]);
                data.lines.Add(Session.Roads(5, RoadModel.Dirt, 70, -20, 90, -20).lines[0]);
                s.Write("5.json", data);
                s.Host.World(5);
                s.Host.OpenMap(true);
                int near = s.Quads(true, Session.Dirt);
                Assert.True(near > 0 && s.Quads(true, Session.Paved) > 0);
                Assert.True(s.Quads(false, Session.Dirt) > 0 && s.Quads(false, Session.Paved) > 0);

                // Visiting (80, -20) explores the far line, so back at the start the large map
                // draws more dirt quads than before.
                s.Host.Move(80, -20);
                s.Host.Move(0, 0);
                Assert.True(s.Quads(true, Session.Dirt) > near);
            }
        }

        [Fact]
        public void DirtLayerOffDrawsNoDirtAndWritesTheSettingBack()
        {
            using (Session s = new Session())
            {
                s.Host.Place("path", 0, 0);
                s.Host.Place("path", 5, 0);
                s.Host.OpenMap(true);
                Assert.True(s.Quads(true, Session.Dirt) > 0);
                s.Host.Layer("dirt", false);
                Assert.Equal(0, s.Quads(true, Session.Dirt));
                Assert.Equal(0, s.Quads(false, Session.Dirt));
                Assert.Contains("ShowDirtRoads = False", File.ReadAllText(Path.Combine(s.Folder, Plugin.Guid + ".cfg")));
            }
        }

        /// <summary>
        /// Lays dirt points at x 0, 5, 10 and 15 on z 0, then erases with a polygon spanning x 6 to
        /// 9 and z -5 to 5, which cuts only between 5 and 10. before is the large map's dirt count
        /// ahead of the erase, and the session is returned open for the caller to dispose.
        /// </summary>
        static Session Erased(out int before)
        {
            Session s = new Session();
            s.Host.Place("path", 0, 0);
            s.Host.Place("path", 5, 0);
            s.Host.Place("path", 10, 0);
            s.Host.Place("path", 15, 0);
            s.Host.OpenMap(true);
            before = s.Quads(true, Session.Dirt);
            s.Host.Layer("eraser", true);
            s.Host.Erase(new[] { new Vector2(6, -5), new Vector2(6, 5), new Vector2(9, 5), new Vector2(9, -5) });
            return s;
        }

        [Fact]
        public void ErasingHidesTheStrokeAndBlocksMapClicks()
        {
            int before;
            using (Session s = Erased(out before))
            {
                Assert.NotEmpty(s.Data.erasures);
                // Some dirt stays but less than before; while the eraser is on, a map click adds
                // no pin, and with it off the same click adds one.
                Assert.InRange(s.Quads(true, Session.Dirt), 1, before - 1);
                Assert.True(s.Host.EraserRingShown);
                s.Host.Click(30, 30);
                Assert.Empty(Minimap.instance.m_pins);
                s.Host.Layer("eraser", false);
                s.Host.Click(30, 30);
                Assert.Single(Minimap.instance.m_pins);
            }
        }

        [Fact]
        public void UndoRestoresTheLastStrokeOnce()
        {
            int before;
            using (Session s = Erased(out before))
            {
                // Undo keeps the erasures and lists each of their ids in restored, bringing the
                // quad count back; a second Undo adds nothing, and restored is already saved in
                // 5.json.
                s.Host.Undo();
                Assert.Equal(s.Data.erasures.Select(e => e.id), s.Data.restored);
                Assert.Equal(before, s.Quads(true, Session.Dirt));
                int restored = s.Data.restored.Count;
                s.Host.Undo();
                Assert.Equal(restored, s.Data.restored.Count);
                Assert.Contains("\"restored\"", File.ReadAllText(s.File("5.json")));
            }
        }

        [Fact]
        public void TableWriteStoresRoadsOnTheServerAndAReadMergesThem()
        {
            string server;
            using (Session s = new Session())
            {
                s.Host.Place("path", 0, 0);
                s.Host.Place("path", 5, 0);
                s.Host.Place("paved_road", 5, 10);
                s.Host.Table(true);
                Assert.Contains("message: Změny cest včetně mazání zapsány do stolu: 3 nových bodů.", s.Output);
                server = s.File("server/5.tables.json");
                Assert.True(File.Exists(server));
            }
            // A fresh session with only the server file copied in reads the table and gains the
            // same three points, as the path line and the paved line.
            using (Session s = new Session(0))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(s.File("server/5.tables.json")));
                File.Copy(server, s.File("server/5.tables.json"));
                s.Host.World(5);
                s.Host.Move(5, 10);
                s.Host.Table(false);
                Assert.Contains("message: Změny cest včetně mazání načteny ze stolu: 3 nových bodů.", s.Output);
                Assert.Equal(2, s.Data.lines.Count);
            }
        }
    }
}
