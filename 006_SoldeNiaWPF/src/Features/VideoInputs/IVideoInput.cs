namespace SoldeNia.WPF.Features.VideoInputs;

/// <summary>
/// A video source a VideoWindow shows.
/// </summary>
public interface IVideoInput : IAsyncDisposable
{
}
