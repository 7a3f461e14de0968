using ControlPanelBackend;
using Microsoft.AspNetCore.Builder;

namespace ControlPanel.Tests;

/// <summary>
/// The stand-in backend, started once in the test process on 127.0.0.1 at a free port.
/// </summary>
public class Backend : IAsyncLifetime
{
    public WebApplication App { get; private set; }
    public string Url { get; private set; }

    public async Task InitializeAsync()
    {
        App = StandIn.Create(new[] { "--urls", "http://127.0.0.1:0" });
        await App.StartAsync();
        Url = App.Urls.First();
    }

    public async Task DisposeAsync() => await App.DisposeAsync();
}

[CollectionDefinition("backend")]
public class BackendCollection : ICollectionFixture<Backend>
{
}
