// PLACEHOLDER (issues 5 and 8): replaced by the real implementation.
namespace IxriTro.WebRTC;

public sealed class WebRTCController : IDisposable
{
    public bool ControlAllowed { get; set; } = true;
    public bool DisplaySwitchAllowed { get; set; } = true;
    public string? ActiveDisplayId { get; private set; }

    public event Action? DisplayChanged;
    public event Action<string>? OnLocalSdpReady;
    public event Action<string>? OnLocalIceCandidateReady;
    public event Action? OnConnectionClosed;

    public Task InitializeAsync() => throw new NotImplementedException();
    public Task<string> CreateOfferAsync() => throw new NotImplementedException();
    public Task SetRemoteDescriptionAsync(string json) => throw new NotImplementedException();
    public void AddIceCandidate(string json) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
