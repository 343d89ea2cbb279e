/*
 * Guards the bundled content. Every public static string of AppResources must hold visible text,
 * and the meat catalogue must load in a fixed order with cuts whose default recipes name their own
 * meat and cut.
 */
using System.Linq;
using System.Reflection;
using Xunit;

namespace Melderio.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void EveryAppResourceHasText()
        {
            var names = typeof(AppResources).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string)).ToList();
            // The count is fixed, so adding or removing a resource string means changing this
            // number.
            Assert.Equal(258, names.Count);
            Assert.All(names, p => Assert.False(string.IsNullOrWhiteSpace((string)p.GetValue(null)), p.Name));
        }

        [Fact]
        public void MeatsLoadWithCutsAndDefaultRecipes()
        {
            Assert.Equal(new[] { "quickstart", "beef", "pork", "poultry", "lamb", "seafood" }, Meat.Meats.Select(m => m.Name));
            Assert.All(Meat.Meats, meat =>
            {
                Assert.NotNull(meat.Background);
                Assert.NotEmpty(meat.Cuts);
                Assert.All(meat.Cuts, cut => Assert.Equal((meat.Name, cut.Name), (cut.DefaultRecipe.Meat, cut.DefaultRecipe.Cut)));
            });
        }
    }
}
