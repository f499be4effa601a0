// Stand-in for the driver's hidden string store. kn(n) never gives the hidden text: it gives a
// placeholder made from the id, so one id always reads the same and two ids never read alike. The
// ids the driver formats carry one {i} slot per argument their callers pass.
using System.Collections.Generic;
using System.Linq;

#pragma warning disable CS8981      // the driver's files call it by this lower-case name
public static class ap
{
    static readonly Dictionary<int, int> slots = new Dictionary<int, int>
    {
        { 1550878525, 2 }, { 1550878696, 1 }, { 1550878231, 1 }, { 1550878429, 1 },
        { 1550877974, 1 }, { 1550877954, 3 }, { 1550878039, 2 }, { 1550877770, 10 }
    };

    public static string kn(int n)
    {
        int count;
        slots.TryGetValue(n, out count);
        return "ap" + n + string.Concat(Enumerable.Range(0, count).Select(i => " {" + i + "}"));
    }
}
