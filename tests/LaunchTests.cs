/*
 * Checks that serving the identity pipe ends by itself, both when a client connects and leaves and
 * when the pipe is disposed before any client comes.
 */
using System;
using System.IO.Pipes;
using System.Threading.Tasks;
using Xunit;

public class LaunchTests
{
    private static NamedPipeServerStream Server(string name)
    {
        // It allows a single instance, and its async option lets waits on the pipe be cancelled by
        // disposing it.
        return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    private static async Task Ended(Task served)
    {
        // The task must finish within five seconds. Awaiting it afterwards also passes on any
        // exception, so a faulted end fails the test.
        Assert.Same(served, await Task.WhenAny(served, Task.Delay(5000)));
        await served;
    }

    [Fact]
    public async Task ServeIdentityEndsWhenTheClientLeaves()
    {
        string name = "avpn-setup-" + Guid.NewGuid().ToString("N");
        using (NamedPipeServerStream server = Server(name))
        {
            Task served = Bootstrap.ServeIdentity(server);
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", name, PipeDirection.InOut))
            {
                client.Connect(5000);
            }
            await Ended(served);
        }
    }

    [Fact]
    public async Task ServeIdentityEndsWhenItsPipeIsDisposedUnconnected()
    {
        Task served;
        using (NamedPipeServerStream server = Server("avpn-setup-" + Guid.NewGuid().ToString("N")))
        {
            // The pipe is disposed as soon as serving starts, so no client ever connects.
            served = Bootstrap.ServeIdentity(server);
        }
        await Ended(served);
    }
}
