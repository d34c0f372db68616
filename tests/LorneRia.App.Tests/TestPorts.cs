/*
 * Socket test helpers: one picks a free loopback port by letting the system assign it, and the
 * other awaits a task with a ten-second cap.
 */
using System.Net;
using System.Net.Sockets;

namespace LorneRia.App.Tests;

internal static class TestPorts
{
    public static int FreeLoopbackPort()
    {
        // Port 0 asks the system for any free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task<T> Within<T>(Task<T> task)
    {
        // WaitAsync throws TimeoutException after ten seconds without cancelling the task itself.
        return await task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
