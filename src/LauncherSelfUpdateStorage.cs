/*
 * Carries out a self-update of the launcher, with path and trust checks at each step. The storage
 * helpers require every path to be an absolute local folder below a given root, with no links in
 * it. They find the installed copy in the current user's uninstall registry and keep a per-install
 * folder of JSON state that is read with size limits and written atomically. Trust records are
 * replaced only under a lock file, after checks for replay and downgrade, and files are checked
 * against a SHA-256 hash. The worker entry reads a request file, builds options and hands off to
 * RunCoreAsync. The runtime checks that the parent process is the expected one, runs the silent
 * installer and starts the launcher again.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
namespace QuaviNo.Launcher
{
    internal static class LauncherSelfUpdateStorage
    {
        internal const string LauncherName = "AionForeverLauncher.exe", WorkerName = "AionForeverLauncher.Update.exe";
        internal const string RegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{7A7CB458-58BF-4D94-BD39-0BFCA9C55732}_is1";
        /// <summary>
        /// Throws on relative paths, CR, LF, quotes and paths starting with two backslashes. It
        /// then rejects a drive root, any colon after the drive prefix (such as a stream name in
        /// "C:\a\b:s") and "\\?\" forms. For example, "C:\Games\Aion\" becomes "C:\Games\Aion",
        /// while "C:\" stays "C:\" after trimming, matches its own root and is rejected.
        /// </summary>
        internal static string Canonical(string path)
        {
            if (!Path.IsPathFullyQualified(path) || path.IndexOfAny(['\r','\n','"']) >= 0 || path.StartsWith(@"\\", StringComparison.Ordinal)) throw new InvalidDataException("The launcher update path must be an absolute local path.");
            var result = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); if (string.Equals(result, Path.GetPathRoot(result), StringComparison.OrdinalIgnoreCase) || result[2..].Contains(':') || result.StartsWith(@"\\?\", StringComparison.Ordinal)) throw new InvalidDataException("The launcher update path cannot be a drive root."); return result;
        }
        /// <summary>
        /// Walks from the full path up through each parent until GetDirectoryName returns null past
        /// the root. Parts that do not exist yet are skipped, so this can run before files or
        /// folders are created.
        /// </summary>
        internal static void NoReparse(string path){for(var current=Path.GetFullPath(path);!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Launcher update paths cannot contain links or reparse points.");}
        internal static string Child(string root,string name){var canonical=Canonical(root);var child=Canonical(Path.Combine(canonical,name));if(!child.StartsWith(canonical+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The launcher update path escaped its staging directory.");NoReparse(child);return child;}
        /// <summary>
        /// Tries the 64-bit and then the 32-bit view of the current user's hive. A match needs an
        /// equal canonical location and an accepted display name. A stored location that Canonical
        /// refuses throws instead of being skipped.
        /// </summary>
        internal static bool Registered(string root)
        {
            if(!OperatingSystem.IsWindows())return false;
            root=Canonical(root);NoReparse(root);
            foreach(var view in new[]{RegistryView.Registry64,RegistryView.Registry32})
            {
                using var hive=RegistryKeyOpen(view);using var install=hive.OpenSubKey(RegistryKey,false);
                // Prefers the "Inno Setup: App Path" value and falls back to "InstallLocation".
                var installLocation=install?.GetValue("Inno Setup: App Path") as string ?? install?.GetValue("InstallLocation") as string; if(string.IsNullOrWhiteSpace(installLocation)||!string.Equals(Canonical(installLocation),root,StringComparison.OrdinalIgnoreCase)||!ExpectedRegistrationName(install!.GetValue("DisplayName") as string,install.GetValue("DisplayVersion") as string))continue;return true;
            }
            return false;
        }
        /// <summary>
        /// Accepts the bare name, or the name followed by a DisplayVersion that parses. For
        /// example, "Aion Forever Launcher 1.2.3" passes with version "1.2.3" but fails with
        /// "1.2.4".
        /// </summary>
        internal static bool ExpectedRegistrationName(string? name,string? version){if(name=="Aion Forever Launcher")return true;if(version==null)return false;try{LauncherSelfUpdateFeed.ParseVersion(version);}catch(InvalidDataException){return false;}return string.Equals(name,$"Aion Forever Launcher {version}",StringComparison.Ordinal);}
        private static Microsoft.Win32.RegistryKey RegistryKeyOpen(RegistryView view)=>Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,view);
        /// <summary>
        /// The folder name is the 64-character lowercase hex SHA-256 of the upper-cased canonical
        /// root, so roots that differ only in letter case share one state folder.
        /// </summary>
        internal static string Home(string root,string? updatesRoot=null){string identity=Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Canonical(root).ToUpperInvariant()))); string parent=updatesRoot??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AionForever","LauncherUpdates"); NoReparse(parent); return Child(parent,identity);}
        /// <summary>
        /// The round trip through ToString("N") accepts only 32 lowercase hex digits, so an
        /// upper-case id fails even though TryParseExact accepts it.
        /// </summary>
        internal static string Stage(string home,string id){if(!Guid.TryParseExact(id,"N",out var guid)||guid.ToString("N")!=id)throw new InvalidDataException("The launcher update stage identity is invalid.");return Child(home,id);}
        /// <summary>
        /// Allows only sizes from 1 to max bytes. The extra ReadByte detects a file that grew after
        /// its length was taken.
        /// </summary>
        internal static byte[] ReadBounded(string path,int max){NoReparse(path);using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(stream.Length<1||stream.Length>max)throw new InvalidDataException("The launcher update file has an invalid size.");var result=new byte[(int)stream.Length];stream.ReadExactly(result);if(stream.ReadByte()!=-1)throw new InvalidDataException("The launcher update file changed while reading.");return result;}
        /// <summary>
        /// Property names must match exactly in case, and any JSON member the target type lacks
        /// fails deserialisation.
        /// </summary>
        internal static readonly System.Text.Json.JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=false,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
        /// <summary>
        /// Parses once with a depth limit of 4 to require an object root with no repeated top-level
        /// names, then deserialises the same bytes. Repeated names inside nested objects are not
        /// counted.
        /// </summary>
        internal static T ReadJson<T>(string path,int max=16384){byte[] bytes=ReadBounded(path,max);using var document=System.Text.Json.JsonDocument.Parse(bytes,new System.Text.Json.JsonDocumentOptions{MaxDepth=4});if(document.RootElement.ValueKind!=System.Text.Json.JsonValueKind.Object||document.RootElement.EnumerateObject().Select(p=>p.Name).Distinct(StringComparer.Ordinal).Count()!=document.RootElement.EnumerateObject().Count())throw new InvalidDataException("The launcher update state has duplicate or malformed fields.");return System.Text.Json.JsonSerializer.Deserialize<T>(bytes,Json)??throw new InvalidDataException("The launcher update state is empty.");}
        /// <summary>
        /// Writes to a unique temporary sibling, forces it to disk, checks for links again, then
        /// replaces the target in one move. The finally block removes the temporary file if the
        /// move never happened.
        /// </summary>
        internal static void AtomicJson<T>(string path,T value){NoReparse(path);string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){System.Text.Json.JsonSerializer.Serialize(stream,value,Json);stream.Flush(true);}NoReparse(path);File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
        /// <summary>
        /// With no stored record, any release is accepted. A stored record must have a sequence
        /// from 1 to 2^53−1 and a 64-digit lowercase hex hash. For example, if the trusted record
        /// is sequence 5 with hash H at 1.2.0, then sequence 5 with H passes, 5 with another hash
        /// fails, 4 fails, and 6 at version 1.1.0 fails.
        /// </summary>
        internal static void CheckReplay(LauncherSelfUpdateTrust? trusted,LauncherSelfUpdateRelease release){if(trusted==null)return;if(trusted.Sequence<1||trusted.Sequence>LauncherSelfUpdateFeed.MaxSequence||trusted.PayloadHash?.Length!=64||trusted.PayloadHash.Any(c=>!(c is >= '0' and <= '9' or >= 'a' and <= 'f')))throw new InvalidDataException("The launcher update trust record is invalid.");if(release.Sequence<trusted.Sequence||(release.Sequence==trusted.Sequence&&release.PayloadHash!=trusted.PayloadHash))throw new InvalidDataException("The launcher feed tried to replay or replace an already trusted release.");if(LauncherSelfUpdateFeed.ParseVersion(release.Version)<LauncherSelfUpdateFeed.ParseVersion(trusted.Version))throw new InvalidDataException("The launcher feed tried to downgrade an already trusted release.");}
        /// <summary>
        /// FileShare.None on trust.lock serialises concurrent writers. An IOException is retried
        /// every 100 ms until ten seconds pass or the caller cancels, which surfaces as
        /// OperationCanceledException. The read, check and write all happen while the lock is held,
        /// and the lock file is left in place.
        /// </summary>
        internal static async Task TrustAsync(string home,LauncherSelfUpdateRelease release,CancellationToken cancellationToken){Directory.CreateDirectory(home);string lockPath=Child(home,"trust.lock");using var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);deadline.CancelAfter(TimeSpan.FromSeconds(10));FileStream? held=null;while(held==null){deadline.Token.ThrowIfCancellationRequested();NoReparse(lockPath);try{held=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){await Task.Delay(100,deadline.Token);}}using(held){string path=Child(home,"trusted.json");LauncherSelfUpdateTrust? current=File.Exists(path)?ReadJson<LauncherSelfUpdateTrust>(path):null;CheckReplay(current,release);AtomicJson(path,new LauncherSelfUpdateTrust(release.Sequence,release.PayloadHash,release.Version));}}
        /// <summary>
        /// The length check applies only when a length is given. The hash is compared as lowercase
        /// hex, so an upper-case expected hash never matches.
        /// </summary>
        internal static async Task VerifyFileAsync(string path,long? length,string hash,CancellationToken cancellationToken){NoReparse(path);using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(length.HasValue&&file.Length!=length.Value||Convert.ToHexStringLower(await SHA256.HashDataAsync(file,cancellationToken))!=hash)throw new InvalidDataException("The launcher update file did not match its authenticated SHA-256 hash.");}
    }
    /// <summary>
    /// A JSON record with no Version field takes the parameter default "0.0.0".
    /// </summary>
    internal sealed record LauncherSelfUpdateTrust(long Sequence,string PayloadHash,string Version="0.0.0");
    internal static partial class LauncherSelfUpdateWorker
    {
        internal static bool IsWorkerInvocation(string[] args)=>args.Length>0&&args[0]=="--launcher-update-worker";
        internal static async Task<int> RunAsync(string[] args)
        {
            if(args.Length!=2)return 2;
            try{var request=LauncherSelfUpdateStorage.ReadJson<LauncherSelfUpdateRequest>(args[1]);var productVersion=typeof(LauncherSelfUpdateWorker).Assembly.GetName().Version!;var currentVersion=new Version(productVersion.Major,productVersion.Minor,productVersion.Build);var options=request.Recovery?LauncherSelfUpdateRecovery.Options(request.ParentLauncherPath??"",currentVersion,LauncherSelfUpdateService.EmbeddedKey()):new LauncherSelfUpdateOptions(request.InstallRoot,LauncherSelfUpdateStorage.Child(request.InstallRoot,LauncherSelfUpdateStorage.LauncherName),currentVersion,LauncherSelfUpdateService.EmbeddedKey());return await RunCoreAsync(args[1],options,Environment.ProcessPath!,new LauncherSelfUpdateRuntime(),CancellationToken.None);}
            catch{return 2;}
        }
        /// <summary>
        /// Silent Inno Setup switches. Because Canonical rejects quotes and line breaks, the /DIR
        /// value stays a single argument.
        /// </summary>
        internal static string[] InstallerArguments(string root)=>["/VERYSILENT","/SUPPRESSMSGBOXES","/NORESTART","/SP-","/DIR="+LauncherSelfUpdateStorage.Canonical(root)];
        /// <summary>
        /// Does nothing if cancelled.json is absent. If it exists, a matching nonce cancels the
        /// handoff, and a different nonce is treated as invalid data.
        /// </summary>
        private static void CheckCancelled(string stage,string nonce){string path=LauncherSelfUpdateStorage.Child(stage,"cancelled.json");if(!File.Exists(path))return;if(LauncherSelfUpdateStorage.ReadJson<LauncherSelfUpdateReady>(path).Nonce!=nonce)throw new InvalidDataException("The launcher update cancellation identity is invalid.");throw new OperationCanceledException("The launcher cancelled this update handoff.");}
        /// <summary>
        /// Records the outcome as last-result.json in the install's state folder, using the atomic
        /// write.
        /// </summary>
        private static void SaveResult(string home,LauncherSelfUpdateResult result){LauncherSelfUpdateStorage.NoReparse(home);Directory.CreateDirectory(home);LauncherSelfUpdateStorage.AtomicJson(LauncherSelfUpdateStorage.Child(home,"last-result.json"),result);}
    }
    internal sealed class LauncherSelfUpdateRuntime:ILauncherSelfUpdateRuntime
    {
        public TimeSpan ParentExitTimeout=>TimeSpan.FromMinutes(2);
        public TimeSpan InstallerTimeout=>TimeSpan.FromMinutes(5);
        /// <summary>
        /// Reading Handle opens the process early. The start time and module path must then match
        /// the request, so a reused process id fails the check. On failure the Process is disposed
        /// before the exception is rethrown.
        /// </summary>
        public ILauncherSelfUpdateParent CaptureParent(LauncherSelfUpdateRequest request,string expectedPath)
        {
            var process=Process.GetProcessById(request.ParentPid);
            try{_=process.Handle;if(process.HasExited||process.StartTime.ToUniversalTime().Ticks!=request.ParentStartUtcTicks||!string.Equals(process.MainModule?.FileName,expectedPath,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The launcher parent process identity does not match the restart request.");return new Parent(process);}
            catch{process.Dispose();throw;}
        }
        /// <summary>
        /// ArgumentList passes each switch as its own argument without a shell. Cancelling ends
        /// only the wait; it does not stop the installer.
        /// </summary>
        public async Task<int> RunInstallerAsync(string installer,string[] arguments,string workingDirectory,CancellationToken cancellationToken)
        {
            var info=new ProcessStartInfo(installer){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=workingDirectory};
            foreach(var argument in arguments)info.ArgumentList.Add(argument);
            using var process=Process.Start(info)??throw new IOException("Could not start the verified launcher installer.");
            await process.WaitForExitAsync(cancellationToken);return process.ExitCode;
        }
        /// <summary>
        /// Starts the launcher without waiting for it and releases the process handle at once.
        /// </summary>
        public void StartLauncher(string executable,string workingDirectory)
        {
            var info=new ProcessStartInfo(executable){UseShellExecute=false,WorkingDirectory=workingDirectory};
            using var process=Process.Start(info)??throw new IOException("The verified launcher could not restart.");
        }
        /// <summary>
        /// Takes ownership of the captured Process, which is disposed along with this wrapper.
        /// </summary>
        private sealed class Parent:ILauncherSelfUpdateParent,IDisposable
        {
            private readonly Process process;
            public Parent(Process process){this.process=process;}
            public Task WaitForExitAsync(CancellationToken cancellationToken)=>process.WaitForExitAsync(cancellationToken);
            public void Dispose()=>process.Dispose();
        }
    }
}
