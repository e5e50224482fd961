// Stand-in for Gallio's test runner: loads a test assembly in an AppDomain whose ConfigurationFile
// is that assembly's .config, runs each [TestFixture]'s [FixtureSetUp] once, then its [Test]s.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using MbUnit.Framework;

public class Runner : MarshalByRefObject
{
    static int Main(string[] args)
    {
        string path = Path.GetFullPath(args[0]);
        AppDomainSetup setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(path), ConfigurationFile = path + ".config" };
        AppDomain domain = AppDomain.CreateDomain("tests", null, setup);
        Runner runner = (Runner)domain.CreateInstanceFromAndUnwrap(typeof(Runner).Assembly.Location, typeof(Runner).FullName);
        return runner.Run(path);
    }

    public int Run(string path)
    {
        // Mono's System.Web swaps in its web configuration system when HttpRuntime first loads, and
        // outside a web host that one has no appSettings; keep the test assembly's own, as .NET does.
        FieldInfo configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
        object ownConfigSystem = configSystem.GetValue(null);
        RuntimeHelpers.RunClassConstructor(typeof(HttpRuntime).TypeHandle);
        configSystem.SetValue(null, ownConfigSystem);

        int passed = 0, failed = 0;
        foreach (Type fixtureType in Assembly.LoadFrom(path).GetTypes().Where(t => t.IsDefined(typeof(TestFixtureAttribute), false)))
        {
            object fixture = Activator.CreateInstance(fixtureType);
            MethodInfo[] methods = fixtureType.GetMethods();
            try
            {
                foreach (MethodInfo m in methods.Where(m => m.IsDefined(typeof(FixtureSetUpAttribute), false)))
                    m.Invoke(fixture, null);
            }
            catch (TargetInvocationException e)
            {
                failed++;
                Console.WriteLine("FAILED " + fixtureType.Name + " set-up: " + e.InnerException);
                continue;
            }
            foreach (MethodInfo m in methods.Where(m => m.IsDefined(typeof(TestAttribute), false)))
            {
                try
                {
                    m.Invoke(fixture, null);
                    passed++;
                    Console.WriteLine("passed " + fixtureType.Name + "." + m.Name);
                }
                catch (TargetInvocationException e)
                {
                    failed++;
                    Console.WriteLine("FAILED " + fixtureType.Name + "." + m.Name + ": " +
                        (e.InnerException is AssertionException ? e.InnerException.Message : e.InnerException.ToString()));
                }
            }
        }
        Console.WriteLine(passed + " passed, " + failed + " failed");
        return failed > 0 || passed == 0 ? 1 : 0;
    }
}
