/*
 * Checks that starting through the loader registers exactly one Core mod named Personify, sets the
 * project root to Personify/Projects under user data, and logs the ready line.
 */
using System.IO;
using System.Linq;
using MelonLoader;
using Personify.Project;
using Xunit;

namespace Personify.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoaderStartsCoreAndItsInitSetsTheProjectsRoot()
        {
            var game = TestGame.Game;

            var core = Assert.Single(MelonMod.RegisteredMelons.OfType<Core>());
            Assert.Equal("Personify", core.Info.Name);
            Assert.Equal(Path.Combine(game.UserData, "Personify", "Projects"), ProjectFiles.Root);
            Assert.Contains(TestGame.Log, l => l.Contains("Personify 2.1.3 ready"));
        }
    }
}
