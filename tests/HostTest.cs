// The base of every test: the plug-in loaded once per process (Host.Start), a new game for each
// test (xunit makes the test class anew for each test, so the constructor runs each time).
using Example;

namespace DetectiveRoutine.Tests
{
    public abstract class HostTest
    {
        protected HostTest(int seed = 1)
        {
            Host.Start(quiet: true);
            Player = Host.NewGame(seed);
        }

        protected Player Player { get; }
    }
}
