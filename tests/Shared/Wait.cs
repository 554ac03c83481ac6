using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

/// <summary>
/// Polls a condition every 100 ms; the test fails when it has not come true within the timeout.
/// Linked into the test projects that wait on stand-in devices.
/// </summary>
public static class Wait
{
    public static void For(Func<bool> condition, int timeoutMs = 15000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out");
            Thread.Sleep(100);
        }
    }
}
