using SmoothRunning.Example;
using Xunit;

namespace SmoothRunning.Tests
{
    public class AheadTests
    {
        [Fact]
        public void TheFirstFlightMakesTheListedMethodsReady()
        {
            Host.Start();
            Host.Launch();
            Host.Frames(4.5f);

            // Of the lists, the stand-in game and the loaded assemblies hold Motion.CentreOfMass,
            // Blending/Craft.Give and EventData<int>.Fire. The work is done once a process, by
            // whichever test flew first.
            Assert.Matches(@"^The first lift-off's code: 3 methods \(the game's and the mods'\) made ready ahead, in \d+\.\d ms spread over frames\.$",
                World.Line("The first lift-off's code: "));
        }
    }
}
