/*
 * Supplies Velopack with release information and packages from an HTTPS update server. Before
 * anything is used, the feed is checked against an ECDSA signature and each package against its
 * declared size and SHA-256 hash. UpdateConfig reads the server address and base64 public key from
 * updates.json next to the executable. GetReleaseFeed verifies and filters the release index.
 * DownloadReleaseEntry then streams a chosen package to disk while checking it, and VerifyLocal
 * performs the same size and hash check on a file already present.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace RecorderTelreTro;

internal sealed record UpdateConfig(string BaseUrl, string PublicKey)
{
   internal static UpdateConfig Load()
   {
      string file = Path.Combine(AppContext.BaseDirectory, "updates.json");
      // Returns null when updates.json is absent.
      return File.Exists( file ) ? JsonSerializer.Deserialize<UpdateConfig>( File.ReadAllText( file ), CallStore.Json ) : null;
   }
}

// Manifest and package are verified before Velopack.
internal sealed class SignedUpdateSource : IUpdateSource
{
   private readonly Uri root;
   private readonly byte[] publicKey;
   /// <summary>
   /// Redirects are refused. The 1 MiB buffer limit applies to the buffered index and signature
   /// downloads, while package downloads are streamed.
   /// </summary>
   private static readonly HttpClient Http = new( new HttpClientHandler { AllowAutoRedirect = false } )
   {
      Timeout = TimeSpan.FromMinutes( 2 ),
      MaxResponseContentBufferSize = 1_048_576
   };

   public SignedUpdateSource( UpdateConfig config )
   {
      root = BaseUri( config.BaseUrl );
      publicKey = Convert.FromBase64String( config.PublicKey );
   }

   public async Task<VelopackAssetFeed> GetReleaseFeed( IVelopackLogger logger, string appId, string channel, Guid? stagingId = null, VelopackAsset latestLocalRelease = null )
   {
      // Only the win-x64 channel is accepted.
      if( channel != "win-x64" )
         throw new InvalidDataException( "Canal de mise à jour inconnu." );
      string index = "releases." + channel + ".json";
      // The index and its detached signature are fetched as releases.win-x64.json and
      // releases.win-x64.json.sig under the base address.
      byte[] data = await Http.GetByteArrayAsync( new Uri( root, index ) ), signature = await Http.GetByteArrayAsync( new Uri( root, index + ".sig" ) );
      using( var trust = ECDsa.Create() )
      {
         trust.ImportSubjectPublicKeyInfo( publicKey, out int read );
         // The key must parse completely, with no trailing bytes, and the signature must be a
         // DER-encoded ECDSA signature over SHA-256 of the exact downloaded bytes.
         if( read != publicKey.Length || !trust.VerifyData( data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence ) )
            throw new InvalidDataException( "La signature de la mise à jour est invalide." );
      }
      var feed = VelopackAssetFeed.FromJson( System.Text.Encoding.UTF8.GetString( data ) );
      // Keeps only full packages of this application that have a safe file name and a 64-character
      // hex SHA-256; any other entry is dropped.
      var assets = feed.Assets.Where( asset => asset.PackageId == "RecorderTelreTro" && asset.Type == VelopackAssetType.Full && SafeName( asset.FileName ) && asset.SHA256?.Length == 64 ).ToArray();
      return new VelopackAssetFeed { Assets = assets };
   }

   public async Task DownloadReleaseEntry( IVelopackLogger logger, VelopackAsset asset, string localFile, Action<int> progress, CancellationToken cancelToken )
   {
      // Size must be positive and at most 350,000,000 bytes before any download starts.
      if( !SafeName( asset.FileName ) || asset.Size is <= 0 or > 350_000_000 )
         throw new InvalidDataException( "Paquet de mise à jour invalide." );
      using var response = await Http.GetAsync( new Uri( root, asset.FileName ), HttpCompletionOption.ResponseHeadersRead, cancelToken );
      response.EnsureSuccessStatusCode();
      using var input = await response.Content.ReadAsStreamAsync( cancelToken );
      using var output = new FileStream( localFile, FileMode.Create, FileAccess.Write, FileShare.None );
      using IncrementalHash hash = IncrementalHash.CreateHash( HashAlgorithmName.SHA256 );
      byte[] buffer = new byte[ 262_144 ];
      long size = 0;
      int count;
      while( ( count = await input.ReadAsync( buffer, cancelToken ) ) != 0 )
      {
         size += count;
         // Aborts as soon as the server sends more than the declared size, rather than after the
         // whole body.
         if( size > asset.Size )
            throw new InvalidDataException( "Taille de la mise à jour invalide." );
         hash.AppendData( buffer, 0, count );
         await output.WriteAsync( buffer.AsMemory( 0, count ), cancelToken );
         // Percentage of the declared size; for example, 50,000,000 of 200,000,000 bytes reports
         // 25.
         progress.Invoke( (int)( size * 100 / asset.Size ) );
      }
      // A short download or a hash mismatch throws after the file has been written.
      if( size != asset.Size || !Convert.ToHexString( hash.GetHashAndReset() ).Equals( asset.SHA256, StringComparison.OrdinalIgnoreCase ) )
         throw new InvalidDataException( "L’intégrité de la mise à jour ne peut pas être vérifiée." );
   }

   /// <summary>
   /// Returns false for a missing directory, an unsafe name or a missing file instead of throwing.
   /// </summary>
   internal static bool VerifyLocal( VelopackAsset asset, string directory )
   {
      if( directory == null || !SafeName( asset.FileName ) )
         return false;
      string file = Path.Combine( directory, asset.FileName );
      if( !File.Exists( file ) )
         return false;
      using var reader = File.OpenRead( file );
      return reader.Length == asset.Size && Convert.ToHexString( SHA256.HashData( reader ) ).Equals( asset.SHA256, StringComparison.OrdinalIgnoreCase );
   }

   /// <summary>
   /// Allows only names starting with "RecorderTelreTro-" and ending in "-full.nupkg" that contain
   /// ASCII letters, digits, hyphens and dots, so no path separators can appear.
   /// </summary>
   private static bool SafeName( string name ) => name.StartsWith( "RecorderTelreTro-", StringComparison.Ordinal ) && name.EndsWith( "-full.nupkg", StringComparison.Ordinal ) && name.All( c => char.IsAsciiLetterOrDigit( c ) || c == '-' || c == '.' );

   private static Uri BaseUri( string address )
   {
      // A trailing slash is forced so relative file names resolve under the last path segment
      // instead of replacing it.
      var uri = new Uri( address.TrimEnd( '/' ) + "/", UriKind.Absolute );
      // Plain HTTP and addresses carrying user credentials are rejected.
      return uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0 ? throw new InvalidDataException( "Le canal des mises à jour doit utiliser HTTPS." ) : uri;
   }
}
