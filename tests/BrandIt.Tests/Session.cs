// One game session inside the test process, for tests that play another mod calling the kits: the
// host started through its own Start (Main's loading path), a save loaded once, and commands run
// through its Exec. Static state is process-wide, so those tests share this one session in one
// collection that never runs alongside another test.
using System.IO;
using MelonLoader;
using Xunit;

namespace BrandIt.Tests
{
    public sealed class Session
    {
        readonly StringWriter _out = new StringWriter();
        public MelonMod Mod { get; }

        public Session()
        {
            System.Console.SetOut(_out);
            MelonLogger.Out = _out;
            Mod = global::Host.Program.Start("--userdata", Path.Combine(Directory.CreateTempSubdirectory("brandit-").FullName, "UserData"));
            Run("load slot1; frame 5");
        }

        /// <summary>Runs the commands ("; " between them) and returns what was printed meanwhile.</summary>
        public string Run(string script)
        {
            int from = _out.GetStringBuilder().Length;
            foreach (string line in script.Split("; ")) global::Host.Program.Exec(line);
            return _out.GetStringBuilder().ToString(from, _out.GetStringBuilder().Length - from);
        }
    }

    [CollectionDefinition("Session", DisableParallelization = true)]
    public sealed class SessionCollection : ICollectionFixture<Session> { }
}
