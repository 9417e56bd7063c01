/*
 * Runs the worker without `--elevate` or a parent: both an unknown flag and an empty argument list
 * must end with exit code 2.
 */
using Xunit;

namespace InstallWorker.Tests
{
    public class StartTests
    {
        [Fact]
        public void ProdBuildRefusesAFlagOutsideTheSpawnContract()
        {
            string output;
            Assert.Equal(2, Worker.Run("--foo", out output));
            Assert.Contains("[config] refusing argument \"--foo\"", output);
        }

        [Fact]
        public void StartWithoutAParentExits2()
        {
            string output;
            Assert.Equal(2, Worker.Run("", out output));
        }
    }
}
