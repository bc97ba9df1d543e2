using System;
using Xunit;

// Starts the music services stand-in (stubs/Services) in-process on a free port and points the
// clients' Http at it. Use with [Collection("services")] and a ServicesFixture constructor argument.
public sealed class ServicesFixture : IDisposable
{
    public readonly Server Server = Server.Start(0);

    public ServicesFixture() { Environment.SetEnvironmentVariable("MUSIC_SERVER", Server.Url); }

    public void Dispose() { Server.Dispose(); }
}

[CollectionDefinition("services")]
public sealed class ServicesCollection : ICollectionFixture<ServicesFixture> { }
