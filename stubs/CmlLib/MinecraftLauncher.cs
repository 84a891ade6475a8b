// Zamiennik CmlLib.Core (rejestr pakietów go nie udostępnia): tylko to, czego używa okno launchera; serwery pobierania gry nie są odtworzone.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CmlLib.Core.Auth;
using CmlLib.Core.ProcessBuilder;

namespace CmlLib.Core
{
    // Folder gry: %APPDATA%/.minecraft.
    public class MinecraftPath
    {
        public string BasePath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
        public string Versions => Path.Combine(BasePath, "versions");
    }

    public class MinecraftLauncher(MinecraftPath path)
    {
        // Niczego nie pobiera: sprawdza tylko, czy są pliki JSON wersji i wszystkich wersji, na których ona stoi.
        public Task InstallAsync(string version) => Task.Run(() => LoadChain(version));

        public Task<Process> CreateProcessAsync(string version, MLaunchOption option) => Task.Run(() =>
        {
            var chain = LoadChain(version);
            // All libraries go on the classpath; CmlLib filters them by their OS rules.
            var classpath = chain.SelectMany(v => v.Json["libraries"]?.AsArray() ?? [])
                                 .Select(library => LibraryPath((string)library!["name"]!))
                                 .Append(Path.Combine(path.Versions, chain[^1].Id, chain[^1].Id + ".jar"));
            string mainClass = chain.Select(v => (string?)v.Json["mainClass"]).First(c => c != null)!;

            var start = new ProcessStartInfo { FileName = option.JavaPath, WorkingDirectory = path.BasePath };
            // CmlLib builds arguments from the version JSON and the session token; this stub
            // passes a fixed list with token 0.
            foreach (var argument in new[] {
                $"-Xmx{option.MaximumRamMb}M", "-cp", string.Join(Path.PathSeparator, classpath), mainClass,
                "--username", option.Session.Username, "--version", version,
                "--gameDir", path.BasePath, "--accessToken", "0" })
            {
                start.ArgumentList.Add(argument);
            }
            return new Process { StartInfo = start };
        });

        // Wersja i jej przodkowie (inheritsFrom), od dziecka do wersji bazowej.
        private List<(string Id, JsonNode Json)> LoadChain(string version)
        {
            var chain = new List<(string Id, JsonNode Json)>();
            for (string? id = version; id != null; id = (string?)chain[^1].Json["inheritsFrom"])
            {
                string file = Path.Combine(path.Versions, id, id + ".json");
                if (!File.Exists(file))
                    throw new FileNotFoundException($"Brak plików wersji {id} ({file}). Ten launcher nie pobiera plików gry.", file);
                chain.Add((id, JsonNode.Parse(File.ReadAllText(file))!));
            }
            return chain;
        }

        // group:artifact:version[:classifier] -> libraries/group/artifact/version/artifact-version[-classifier].jar
        private string LibraryPath(string name)
        {
            var parts = name.Split(':');
            string file = $"{parts[1]}-{parts[2]}" + (parts.Length > 3 ? $"-{parts[3]}" : "") + ".jar";
            return Path.Combine([path.BasePath, "libraries", .. parts[0].Split('.'), parts[1], parts[2], file]);
        }
    }
}

namespace CmlLib.Core.Auth
{
    public class MSession
    {
        public string Username { get; private init; } = "";

        /// <summary>
        /// Sets only the username; CmlLib's offline session also has a UUID and access token.
        /// </summary>
        public static MSession CreateOfflineSession(string username) => new() { Username = username };
    }
}

namespace CmlLib.Core.ProcessBuilder
{
    public class MLaunchOption
    {
        public required MSession Session { get; set; }
        public int MaximumRamMb { get; set; }
        public string? JavaPath { get; set; }
    }
}
