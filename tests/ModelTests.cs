/*
 * Checks the model types on their own: temperature values and recipe ranges follow the static unit
 * setting, comment times are read as milliseconds since the epoch, and a probe graph copes with a
 * single reading and no air sensor. The constructor points MELDERIO_DATA at a new temporary folder
 * for every test.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using SkiaSharp;
using Xunit;

namespace Melderio.Tests
{
    public class ModelTests
    {
        public ModelTests()
        {
            Environment.SetEnvironmentVariable("MELDERIO_DATA", Path.Combine(Path.GetTempPath(), "melderio-tests-" + Guid.NewGuid()));
        }

        [Theory]
        [InlineData(Settings.UnitsValue.Metric, 100.0, "100°C", "100°C-120°C")]
        [InlineData(Settings.UnitsValue.Imperial, 212.0, "212°F", "212°F-248°F")]
        public void ValuesFollowTheUserUnits(Settings.UnitsValue units, double shown, string text, string range)
        {
            // Settings.Units is static, so each case sets it before any value is read.
            Settings.Units = units;
            var value = new MelderioValue { Timestamp = 1, ValueC = 100 };

            // In the imperial case 100°C shows as 100 × 9/5 + 32 = 212, and the range end 120°C
            // shows as 248. ConvertToC maps the shown number back to 100.
            Assert.Equal(shown, value.Value, 6);
            Assert.Equal(text, value.ToString());
            Assert.Equal(100, MelderioValue.ConvertToC(shown), 6);
            Assert.Equal(range, new MelderioRecipe { MinCookingTemp = 100, MaxCookingTemp = 120 }.CookingTempRange);
        }

        [Fact]
        public void CommentTimeIsMillisecondsSinceEpoch()
        {
            var comment = JsonConvert.DeserializeObject<MelderioComment>("{\"cid\":\"c1\",\"comment\":\"hi\",\"uid\":\"u1\",\"ts\":1500000000123}");

            Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1500000000123).LocalDateTime, comment.Date);
        }

        [Fact]
        public void ProbeGraphOfOneReadingWithoutAnAirSensorIsScaledAndLookedUp()
        {
            var main = new MelderioSensor { ID = 0, Data = new[] { new MelderioValue { Timestamp = 1500000000000, ValueC = 50 } } };
            var graph = new ProbeGraph(main, null, new SKRect(0, 0, 100, 100));

            Assert.Equal(0, graph.MainPoints[0, 0]);
            // With a null air sensor, both air lookups return 0 instead of failing.
            Assert.Equal((0.0, 0.0), (graph.LookupAirTemp(50), graph.LookupYAir(50)));
        }
    }
}
