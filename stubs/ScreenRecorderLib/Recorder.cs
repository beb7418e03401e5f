// Stand-in for ScreenRecorderLib, the Windows screen-recording library, which no registry here
// serves. It holds only the members Capture.cs uses and films nothing: Record begins nothing and
// Stop reports a failure, so a call recorded with video keeps its audio and gets a warning.
namespace ScreenRecorderLib;

public sealed class Recorder : IDisposable
{
    public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;
    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;

    public static Recorder CreateRecorder(RecorderOptions options) => new();

    public void Record(string path)
    {
    }

    public void Stop() =>
        OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs("Aucun enregistreur d’écran n’est présent."));

    public void Dispose()
    {
        OnRecordingComplete = null;
        OnRecordingFailed = null;
    }
}

public sealed class RecordingCompleteEventArgs : EventArgs;

public sealed class RecordingFailedEventArgs(string error) : EventArgs
{
    public string Error { get; } = error;
}

public sealed class RecorderOptions
{
    public SourceOptions? SourceOptions { get; set; }
    public AudioOptions? AudioOptions { get; set; }
}

public sealed class SourceOptions
{
    public List<RecordingSource> RecordingSources { get; set; } = [];
}

public abstract class RecordingSource;

public sealed class WindowRecordingSource(nint handle) : RecordingSource
{
    public nint Handle { get; } = handle;
    public bool IsCursorCaptureEnabled { get; set; } = true;
}

public sealed class AudioOptions
{
    public bool IsAudioEnabled { get; set; }
    public List<AudioSource> AudioSources { get; set; } = [];
}

public abstract class AudioSource;

public sealed class ProcessAudioSource : AudioSource
{
    public int ProcessId { get; set; }
}

public sealed class CaptureAudioSource(string deviceId) : AudioSource
{
    public string DeviceId { get; } = deviceId;
}
