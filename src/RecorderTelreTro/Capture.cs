/*
 * Records a call as two separate 16 kHz 16-bit mono WAV files: one from the audio of the chosen
 * process tree (the client), one from a microphone (the closer). It can also record a video of
 * that process's window. Targets and Microphones list the choices the caller passes to Start.
 * Start opens one AudioTrack per stream and starts both against a shared stopwatch. Each track
 * stores the delay before its first buffer arrived, so the two files can be aligned later. Stop
 * must follow every Start, including a failed one. It stops and closes everything, then returns
 * those per-track offsets together with any warnings.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using ScreenRecorderLib;

namespace RecorderTelreTro;

/// <summary>
/// ProcessId selects whose audio is captured, and Window is that process's main window handle,
/// which video capture records.
/// </summary>
internal sealed record CaptureTarget( int ProcessId, string Name, nint Window );
/// <summary>
/// Id is the endpoint ID that Start later passes back to GetDevice.
/// </summary>
internal sealed record Microphone( string Id, string Name );

// Both PCM streams, optional local window capture
internal sealed class WindowsCapture
{
   /// <summary>
   /// Lists processes with a main window that can be recorded, excluding this process itself.
   /// </summary>
   internal static List<CaptureTarget> Targets()
   {
      var output = new List<CaptureTarget>();
      foreach( var item in Process.GetProcesses() )
         using( item )
            try
            {
               if( item.Id == Environment.ProcessId || item.MainWindowHandle == 0 )
                  continue;
               // A WhatsApp process is always labelled "WhatsApp", whatever its window title;
               // other processes use their trimmed title, and a blank title drops the entry.
               string name = item.ProcessName.Equals( "WhatsApp", StringComparison.OrdinalIgnoreCase ) ? "WhatsApp" : item.MainWindowTitle.Trim();
               if( name.Length > 0 )
                  output.Add( new CaptureTarget( item.Id, name, item.MainWindowHandle ) );
            }
            // System and other-user processes don't allow reading a window title
            catch( InvalidOperationException )
            {
            }
            catch( System.ComponentModel.Win32Exception )
            {
            }
      // Sorted by display name ignoring case, so duplicate names stay in the list side by side.
      return output.OrderBy( item => item.Name, StringComparer.CurrentCultureIgnoreCase ).ToList();
   }

   internal static List<Microphone> Microphones()
   {
      using var enumerator = new MMDeviceEnumerator();
      var output = new List<Microphone>();
      // Only active capture endpoints are listed, and each device object is disposed once its ID
      // and name are copied.
      foreach( var device in enumerator.EnumerateAudioEndPoints( DataFlow.Capture, DeviceState.Active ) )
         using( device )
            output.Add( new Microphone( device.ID, device.FriendlyName ) );
      return output.OrderBy( item => item.Name, StringComparer.CurrentCultureIgnoreCase ).ToList();
   }

   /// <summary>
   /// Shared by both tracks so their offsets are measured from the same instant; Start restarts it
   /// just before recording begins.
   /// </summary>
   private readonly Stopwatch clock = Stopwatch.StartNew();
   private AudioTrack closer, client;
   private Recorder video;
   /// <summary>
   /// Holds null when the video ends normally, or a warning text when it fails.
   /// </summary>
   private TaskCompletionSource<string> videoFinished;
   private MMDeviceEnumerator devices;
   private MMDevice microphone;
   // 16-bit mono
   private static readonly WaveFormat Format = new WaveFormat( 16_000, 16, 1 );

   // Live audio levels (0..1)
   internal (double Closer, double Client) Levels => ( closer?.Level ?? 0, client?.Level ?? 0 );

   /// <summary>
   /// True once either track has stopped on its own or hit a write error, even though Stop has not
   /// been called.
   /// </summary>
   internal bool AudioInterrupted => closer?.Ended == true || client?.Ended == true;

   /// <summary>
   /// An empty mic string picks the default communications capture device. On any failure, Stop
   /// releases whatever was already opened and the exception is rethrown.
   /// </summary>
   internal async Task Start( CaptureTarget target, string mic, Call call, CallStore store, bool recordVideo )
   {
      try
      {
         devices = new MMDeviceEnumerator();
         microphone = mic.Length == 0 ? devices.GetDefaultAudioEndpoint( DataFlow.Capture, Role.Communications ) : devices.GetDevice( mic );
         var loopback = await new WasapiRecorderBuilder().WithProcessLoopback( (uint)target.ProcessId, ProcessLoopbackMode.IncludeTargetProcessTree ).WithFormat( Format ).BuildAsync();
         client = new AudioTrack( loopback, store.Track( call.Id, "client" ), clock );
         closer = new AudioTrack( new WasapiRecorderBuilder().WithDevice( microphone ).WithFormat( Format ).Build(), store.Track( call.Id, "closer" ), clock );
         // Restarted after both recorders are built, so setup time is not counted in either
         // track's offset.
         clock.Restart();
         client.Start();
         closer.Start();
         // Video failure does not stop the audio recording; it only sets a warning on the call.
         if( recordVideo )
            try
            {
               StartVideo( target, store.Movie( call.Id ) );
            }
            catch( Exception error )
            {
               call.Warning = "L’image de la visio est indisponible. " + error.Message;
            }
      }
      catch
      {
         await Stop();
         throw;
      }
   }

   private void StartVideo( CaptureTarget target, string path )
   {
      // Continuations run asynchronously, so code awaiting the task does not resume on the
      // recorder's event thread.
      videoFinished = new TaskCompletionSource<string>( TaskCreationOptions.RunContinuationsAsynchronously );
      // Records the same process audio and the same microphone as the audio tracks into one movie
      // file; StartVideo relies on Start having already set microphone.
      video = Recorder.CreateRecorder( new RecorderOptions
      {
         SourceOptions = new SourceOptions
         {
            RecordingSources =
            [
               new WindowRecordingSource( target.Window )
               {
                  IsCursorCaptureEnabled = false
               }
            ]
         },
         AudioOptions = new AudioOptions
         {
            IsAudioEnabled = true,
            AudioSources =
            [
               new ProcessAudioSource { ProcessId = target.ProcessId },
               new CaptureAudioSource( microphone.ID )
            ]
         }
      } );
      // TrySetResult lets either event arrive first or more than once without throwing.
      video.OnRecordingComplete += ( _, _ ) => videoFinished.TrySetResult( null );
      video.OnRecordingFailed += ( _, failure ) => videoFinished.TrySetResult( "Vidéo · " + failure.Error );
      video.Record( path );
   }

   /// <summary>
   /// Safe to call when nothing, or only part, was started, because every field is checked for
   /// null. Warnings are joined with line breaks, and the warning is null if there are none.
   /// </summary>
   internal async Task<(Dictionary<string, int> Offsets, string Warning)> Stop()
   {
      List<string> warnings = [];
      Dictionary<string, int> offsets = [];
      // Snapshotted before the fields are cleared; index 0 is closer and index 1 is client, which
      // the naming below depends on.
      AudioTrack[] tracks = [ closer, client ];
      // Both audio recorders are asked to stop before the video is stopped or awaited.
      foreach( var track in tracks )
         track?.Stop();
      if( video != null )
         try
         {
            // Stop is skipped when the video already completed or failed on its own.
            if( !videoFinished.Task.IsCompleted )
               video.Stop();
            // After 30 seconds WaitAsync throws a TimeoutException, which is recorded as a video
            // warning while the recorder is still disposed.
            var videoError = await videoFinished.Task.WaitAsync( TimeSpan.FromSeconds( 30 ) );
            if( videoError != null )
               warnings.Add( videoError );
         }
         catch( Exception error )
         {
            warnings.Add( "Vidéo · " + error.Message );
         }
         finally
         {
            video.Dispose();
            video = null;
         }
      for( int i = 0; i < tracks.Length; i++ )
         if( tracks[ i ] is { } track )
         {
            string name = i == 0 ? "closer" : "client";
            try
            {
               // Each track is finished even if an earlier one threw, so every file gets its
               // header and is closed.
               await track.Finish();
            }
            catch( Exception error )
            {
               warnings.Add( name + " · " + error.Message );
            }
            finally
            {
               // The offset is reported even when Finish fails, so a partial file can still be
               // aligned.
               offsets[ name ] = track.Offset;
            }
         }
      closer = client = null;
      microphone?.Dispose();
      devices?.Dispose();
      microphone = null;
      devices = null;
      return ( offsets, warnings.Count == 0 ? null : string.Join( "\n", warnings ) );
   }

   // Records one stream at a time
   private sealed class AudioTrack
   {
      private readonly WasapiRecorder recorder;
      private readonly FileStream stream;
      private readonly Stopwatch clock;
      /// <summary>
      /// Completed with the exception reported when recording stops, or null if there was none;
      /// Stop also completes it when StopRecording throws.
      /// </summary>
      private readonly TaskCompletionSource<Exception> ended = new( TaskCreationOptions.RunContinuationsAsynchronously );
      private bool started;
      /// <summary>
      /// offset stays -1 until the first buffer arrives; peak is the loudest sample of the most
      /// recent buffer only.
      /// </summary>
      private int offset = -1, peak;
      private Exception writeError;

      /// <summary>
      /// The track takes ownership of the recorder and disposes it if the file cannot be set up.
      /// </summary>
      internal AudioTrack( WasapiRecorder recorder, string path, Stopwatch clock )
      {
         this.recorder = recorder;
         this.clock = clock;
         try
         {
            // CreateNew throws if the file already exists, so a previous recording is never
            // overwritten.
            stream = new FileStream( path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 65_536 );
            // Reserves 44 zero bytes for the WAV header, which CompleteWave fills in once the data
            // length is known.
            stream.Write( new byte[ 44 ] );
            recorder.DataAvailable += Write;
            recorder.RecordingStopped += ( _, result ) => ended.TrySetResult( result.Exception );
         }
         catch
         {
            recorder.Dispose();
            throw;
         }
      }

      // 0 silence - 1 from a peak of 14 000
      internal double Level => Math.Min( 1, Volatile.Read( ref peak ) / 14_000.0 );

      /// <summary>
      /// A track that never received audio reports 0 rather than -1.
      /// </summary>
      internal int Offset => Math.Max( 0, offset );

      /// <summary>
      /// A track that was never started is never reported as ended.
      /// </summary>
      internal bool Ended => started && ( ended.Task.IsCompleted || Volatile.Read( ref writeError ) != null );

      internal void Start()
      {
         recorder.StartRecording();
         started = true;
      }

      internal void Stop()
      {
         if( started && !ended.Task.IsCompleted )
            try
            {
               recorder.StopRecording();
            }
            catch( Exception error )
            {
               ended.TrySetResult( error );
            }
      }

      /// <summary>
      /// Waits up to 8 seconds for the recorder to stop; a timeout throws, but the finally block
      /// still disposes the recorder and writes the header. A write error is rethrown in preference
      /// to a recording failure.
      /// </summary>
      internal async Task Finish()
      {
         Exception failure = null;
         try
         {
            if( started )
               failure = await ended.Task.WaitAsync( TimeSpan.FromSeconds( 8 ) );
         }
         finally
         {
            await recorder.DisposeAsync();
            try
            {
               CompleteWave();
            }
            finally
            {
               await stream.DisposeAsync();
            }
         }
         if( writeError != null )
            throw writeError;
         if( failure != null )
            throw failure;
      }

      /// <summary>
      /// Called for every captured buffer. After the first write error, all later audio is dropped
      /// so the file keeps only the data written before it.
      /// </summary>
      private void Write( ReadOnlySpan<byte> audio, AudioClientBufferFlags _, long __, long ___ )
      {
         if( writeError != null )
            return;
         try
         {
            // The first buffer's own duration is subtracted to estimate when it started. For
            // example, 3,200 bytes at 32,000 bytes per second is 100 ms; arriving at 500 ms gives
            // an offset of 400.
            if( offset < 0 )
               offset = Math.Max( 0, (int)clock.ElapsedMilliseconds - audio.Length * 1000 / Format.AverageBytesPerSecond );
            stream.Write( audio );
            int loudest = 0;
            // Reads little-endian 16-bit samples in pairs; an odd trailing byte is skipped.
            for( int index = 0; index + 1 < audio.Length; index += 2 )
               loudest = Math.Max( loudest, Math.Abs( (int)BinaryPrimitives.ReadInt16LittleEndian( audio.Slice( index, 2 ) ) ) );
            Volatile.Write( ref peak, loudest );
         }
         catch( Exception error )
         {
            Volatile.Write( ref writeError, error );
         }
      }

      /// <summary>
      /// Rewrites the placeholder as a standard 44-byte PCM WAV header describing the bytes written
      /// after it.
      /// </summary>
      private void CompleteWave()
      {
         int length = (int)stream.Length - 44;
         stream.Position = 0;
         using var header = new BinaryWriter( stream, System.Text.Encoding.ASCII, true );
         header.Write( "RIFF"u8 );
         // The RIFF size covers the 36 header bytes after this field plus the data; for example,
         // 32,000 data bytes give 32,036.
         header.Write( length + 36 );
         header.Write( "WAVEfmt "u8 );
         // 16 is the fmt chunk size and the 1 that follows marks uncompressed PCM.
         header.Write( 16 );
         header.Write( (short)1 );
         header.Write( (short)Format.Channels );
         header.Write( Format.SampleRate );
         header.Write( Format.AverageBytesPerSecond );
         header.Write( (short)Format.BlockAlign );
         header.Write( (short)Format.BitsPerSample );
         header.Write( "data"u8 );
         header.Write( length );
      }
   }
}
