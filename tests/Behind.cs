using System;
using System.IO;
using System.Linq;
using System.Reflection;

// The tests' own start (Tests.exe, never shipped): runs a licensed helper from just behind its
// licence gate, in a process of its own, so that a test can drive a helper whose jobs end the
// process (quit, its owner ending). Tests.exe <exe> <type> <method> <the helper's arguments…>,
// where the method is the one that the helper's Main calls once ProGate.Pass has let it start.
static class Behind
{
    static int Main(string[] args)
    {
        Type t = Assembly.LoadFrom(Path.Combine(Run.Dir, args[0])).GetType(args[1], true);
        MethodInfo m = t.GetMethod(args[2], BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        return (int)m.Invoke(null, new object[] { args.Skip(3).ToArray() });
    }
}
