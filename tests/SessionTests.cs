/*
 * Exercises MelderioSession and MelderioCache: how sensors pair into probes, how a session keeps
 * its JSON field names, and how it survives a save to the cache and a load back. It also checks
 * that clearing a feed from its first page drops later pages, and that incoming sensor readings
 * merge into existing ones. The cache tests set MELDERIO_DATA to a fresh temporary folder and
 * Barrel.ApplicationId before any cache call, so each starts from an empty store.
 */
using System;
using System.IO;
using System.Linq;
using MonkeyCache.LiteDB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melderio.Tests
{
    public class SessionTests
    {
        /// <summary>
        /// Builds a sensor whose Last reading is v °C at timestamp 1000, with v defaulting to 20.
        /// </summary>
        static MelderioSensor Sensor(byte id, double v = 20) =>
            new MelderioSensor { ID = id, Last = new MelderioValue { Timestamp = 1000, ValueC = v } };

        [Fact]
        public void ProbesPairEvenFoodSensorWithNextAsAir()
        {
            // Sensors are given out of order to show that probes follow ID, not array position.
            // Sensor 0 takes sensor 1 as its air sensor, while sensor 2 has no sensor 3 and so
            // gets a null Air.
            var session = new MelderioSession { Sensors = new[] { Sensor(1), Sensor(0), Sensor(2) } };

            var probes = session.Probes;

            Assert.Equal(new byte[] { 0, 2 }, probes.Select(p => p.Main.ID));
            Assert.Equal(1, probes[0].Air.ID);
            Assert.Null(probes[1].Air);
            Assert.All(probes, p => Assert.Same(session, p.Session));
        }

        [Fact]
        public void SessionRoundTripsThroughJsonAndCache()
        {
            Environment.SetEnvironmentVariable("MELDERIO_DATA", Path.Combine(Path.GetTempPath(), "melderio-tests-" + Guid.NewGuid()));
            Barrel.ApplicationId = "melderio";
            var session = new MelderioSession {
                SessionID = "s1", MelderioSerialNumber = "ABCDEF123456", Timestamp = 1500000000000, Title = "Brisket",
                Weight = 2.5, Quickstart = true, Public = true, Users = new[] { "u1" }, Likes = new[] { "u2" },
                Comments = new[] { new MelderioComment { CommentID = "c1", Comment = "yum", UserID = "u2", Timestamp = 1 } },
                Pictures = new[] { "http://127.0.0.1/p.jpg" }, Recipe = MelderioRecipe.QuickstartRecipe(), Sensors = new[] { Sensor(0, 71.5) },
            };

            var json = JObject.Parse(JsonConvert.SerializeObject(session));
            // These names and their order are the JSON contract, so renaming or reordering a
            // property breaks this assertion.
            Assert.Equal(new[] { "sid", "sn", "ts", "title", "notes", "meat", "cut", "weight", "thickness", "quickstart", "recipe", "public", "users", "likes", "comments", "pictures", "sensors" },
                json.Properties().Select(p => p.Name));
            // The session is rebuilt from the JSON before it is saved, so the cache round trip
            // also covers deserialisation.
            MelderioCache.SaveSession(JsonConvert.DeserializeObject<MelderioSession>(json.ToString()));
            var back = MelderioCache.GetSession("s1");

            Assert.Equal(("ABCDEF123456", 1500000000000L, "Brisket", 2.5, true, true), (back.MelderioSerialNumber, back.Timestamp, back.Title, back.Weight, back.Quickstart, back.Public));
            Assert.Equal(("u1", "u2", "c1", "http://127.0.0.1/p.jpg"), (back.Users.Single(), back.Likes.Single(), back.Comments.Single().CommentID, back.Pictures.Single()));
            Assert.Equal("Quickstart", back.Recipe.Title);
            Assert.Equal(71.5, back.Probes.Single().Main.Last.ValueC);
        }

        [Fact]
        public void ClearingFeedsFromTheStartClearsTheirLaterPages()
        {
            Environment.SetEnvironmentVariable("MELDERIO_DATA", Path.Combine(Path.GetTempPath(), "melderio-tests-" + Guid.NewGuid()));
            Barrel.ApplicationId = "melderio";
            // A sessions page and a recipes page are stored at skip 12, take 4. Both are then
            // cleared from skip 0 with the same other arguments, and both later pages must read
            // back as null.
            MelderioCache.SaveSessions(new[] { new MelderioSession { SessionID = "s1" } }, "u1", skip: 12);
            MelderioCache.SaveRecipes(new[] { MelderioRecipe.QuickstartRecipe() }, "u1", "Beef", "Brisket", 12, 4, false, false);

            MelderioCache.ClearSessions("u1", false, 0, 4, false, false);
            MelderioCache.ClearRecipes("u1", "Beef", "Brisket", 0, 4, false, false);

            Assert.Null(MelderioCache.GetSessions("u1", false, 12, 4, false, false));
            Assert.Null(MelderioCache.GetRecipes("u1", "Beef", "Brisket", 12, 4, false, false));
        }

        [Fact]
        public void UpdateSensorsMergesById()
        {
            var known = Sensor(0);
            var session = new MelderioSession { Sensors = new[] { known } };

            session.UpdateSensors(new[] { Sensor(0, 55), Sensor(1, 110) });

            // The existing sensor object with ID 0 is kept and updated in place to 55, while ID 1
            // is new and is appended.
            Assert.Same(known, session.Sensors[0]);
            Assert.Equal(new[] { 55.0, 110.0 }, session.Sensors.Select(s => s.Last.ValueC));
        }
    }
}
