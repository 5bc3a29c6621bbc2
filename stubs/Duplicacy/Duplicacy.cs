// Stand-in for the duplicacy backup program (which can't be had here). It backs up the repository (the
// current folder) into a storage folder for real: content-addressed chunks and one snapshot file a
// revision. Commands: init -e <id> <storage>, backup, list, check, restore -r <rev> [--overwrite]
// [--stats], prune (drops the chunks no revision uses). The storage password comes from
// DUPLICACY_PASSWORD. Global options (-log -v -d -background) are taken and ignored. Exit code 100 on
// failure, 1 on a bad command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Duplicacy
{
    public static class Program
    {
        const string PreferencesPath = ".duplicacy/preferences";

        public static int Main(string[] args)
        {
            var arguments = args.SkipWhile(a => a == "-log" || a == "-v" || a == "-d" || a == "-background").ToList();
            if (arguments.Count == 0)
            {
                Console.Error.WriteLine("Usage: duplicacy [-log -v -d -background] init|backup|list|check|restore|prune ...");
                return 1;
            }

            try
            {
                switch (arguments[0])
                {
                    case "init":
                        // The -e flag is dropped and nothing is encrypted: chunks are plain file
                        // copies and the config holds only a SHA-256 hex of the password, whereas
                        // duplicacy's init -e encrypts the storage with it.
                        return Init(arguments.Skip(1).Where(a => a != "-e").ToList());
                    case "backup":
                        return Backup();
                    case "list":
                        return List();
                    case "check":
                        return Check();
                    case "restore":
                        var revision = arguments.IndexOf("-r");
                        if (revision < 0 || revision + 1 >= arguments.Count || !int.TryParse(arguments[revision + 1], out var number))
                        {
                            Console.Error.WriteLine("restore needs -r <revision>");
                            return 1;
                        }
                        return Restore(number, arguments.Contains("--overwrite"), arguments.Contains("--stats"));
                    case "prune":
                        return Prune();
                    default:
                        Console.Error.WriteLine("Unknown command " + arguments[0]);
                        return 1;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ERROR " + e.Message);
                return 100;
            }
        }

        static string PasswordHash => Hash(Encoding.UTF8.GetBytes(Environment.GetEnvironmentVariable("DUPLICACY_PASSWORD") ?? ""));

        static string Hash(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
            }
        }

        static int Init(List<string> arguments)
        {
            if (arguments.Count != 2)
            {
                Console.Error.WriteLine("init needs <snapshot id> <storage>");
                return 1;
            }
            var storage = arguments[1];
            var configPath = Path.Combine(storage, "config");
            if (File.Exists(configPath))
            {
                if (File.ReadAllText(configPath) != PasswordHash)
                {
                    throw new InvalidOperationException("The storage " + storage + " is set up with another password");
                }
            }
            else
            {
                Directory.CreateDirectory(Path.Combine(storage, "chunks"));
                File.WriteAllText(configPath, PasswordHash);
            }
            Directory.CreateDirectory(".duplicacy");
            File.WriteAllLines(PreferencesPath, new[] { arguments[0], storage });
            Console.WriteLine($"The storage {storage} is ready for snapshot {arguments[0]}");
            return 0;
        }

        /// <summary>
        /// Reads the snapshot id and storage from the preferences and checks the password.
        /// </summary>
        static (string id, string storage) Open()
        {
            if (!File.Exists(PreferencesPath))
            {
                throw new InvalidOperationException("The repository has not been initialized");
            }
            var preferences = File.ReadAllLines(PreferencesPath);
            var configPath = Path.Combine(preferences[1], "config");
            if (!File.Exists(configPath))
            {
                throw new InvalidOperationException("The storage " + preferences[1] + " has not been initialized");
            }
            if (File.ReadAllText(configPath) != PasswordHash)
            {
                throw new InvalidOperationException("The storage password is wrong");
            }
            return (preferences[0], preferences[1]);
        }

        static string SnapshotFolder(string storage, string id) => Path.Combine(storage, "snapshots", id);

        static List<int> Revisions(string storage, string id)
        {
            var folder = SnapshotFolder(storage, id);
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder).Select(f => int.Parse(Path.GetFileName(f))).OrderBy(r => r).ToList()
                : new List<int>();
        }

        /// <summary>
        /// A snapshot file holds one line a file: its chunk hash, then its path in the repository.
        /// </summary>
        static List<(string hash, string path)> ReadSnapshot(string storage, string id, int revision)
        {
            var file = Path.Combine(SnapshotFolder(storage, id), revision.ToString());
            if (!File.Exists(file))
            {
                throw new InvalidOperationException($"Snapshot {id} at revision {revision} does not exist");
            }
            return File.ReadAllLines(file).Where(l => l.Length > 0).Select(l => (l.Substring(0, 64), l.Substring(65))).ToList();
        }

        static int Backup()
        {
            var (id, storage) = Open();
            var entries = new List<string>();
            long uploaded = 0;
            // Each whole file becomes one chunk named by its SHA-256, unlike duplicacy, which
            // splits file contents into variable-size chunks.
            foreach (var file in Directory.GetFiles(".", "*", SearchOption.AllDirectories).Select(f => f.Substring(2)).OrderBy(f => f, StringComparer.Ordinal))
            {
                if (file.StartsWith(".duplicacy")) continue;
                var data = File.ReadAllBytes(file);
                var hash = Hash(data);
                var chunk = Path.Combine(storage, "chunks", hash);
                if (!File.Exists(chunk))
                {
                    File.WriteAllBytes(chunk, data);
                    uploaded += data.Length;
                }
                entries.Add(hash + " " + file);
            }
            var revision = Revisions(storage, id).DefaultIfEmpty(0).Max() + 1;
            Directory.CreateDirectory(SnapshotFolder(storage, id));
            File.WriteAllLines(Path.Combine(SnapshotFolder(storage, id), revision.ToString()), entries);
            Console.WriteLine($"Backup for snapshot {id} at revision {revision} completed: {entries.Count} files, {uploaded} bytes uploaded");
            return 0;
        }

        static int List()
        {
            var (id, storage) = Open();
            foreach (var revision in Revisions(storage, id))
            {
                var created = File.GetLastWriteTime(Path.Combine(SnapshotFolder(storage, id), revision.ToString()));
                Console.WriteLine($"Snapshot {id} revision {revision} created at {created:yyyy-MM-dd HH:mm}");
            }
            return 0;
        }

        static int Check()
        {
            var (id, storage) = Open();
            var failed = false;
            foreach (var revision in Revisions(storage, id))
            {
                var bad = ReadSnapshot(storage, id, revision).Where(e =>
                {
                    var chunk = Path.Combine(storage, "chunks", e.hash);
                    // Every chunk is read back and rehashed here, while duplicacy's check without
                    // options only checks that referenced chunks exist.
                    return !File.Exists(chunk) || Hash(File.ReadAllBytes(chunk)) != e.hash;
                }).ToList();
                foreach (var entry in bad)
                {
                    Console.Error.WriteLine($"Chunk {entry.hash} of {entry.path} in revision {revision} is missing or damaged");
                }
                if (bad.Count == 0)
                {
                    Console.WriteLine($"All chunks referenced by snapshot {id} at revision {revision} exist");
                }
                failed |= bad.Count > 0;
            }
            return failed ? 100 : 0;
        }

        static int Restore(int revision, bool overwrite, bool stats)
        {
            var (id, storage) = Open();
            int restored = 0, skipped = 0;
            foreach (var (hash, path) in ReadSnapshot(storage, id, revision))
            {
                if (File.Exists(path) && Hash(File.ReadAllBytes(path)) == hash)
                {
                    continue;
                }
                if (File.Exists(path) && !overwrite)
                {
                    Console.Error.WriteLine($"{path} differs from the backup and is kept (no --overwrite)");
                    skipped++;
                    continue;
                }
                var folder = Path.GetDirectoryName(path);
                if (folder != "") Directory.CreateDirectory(folder);
                File.WriteAllBytes(path, File.ReadAllBytes(Path.Combine(storage, "chunks", hash)));
                restored++;
            }
            if (stats)
            {
                Console.WriteLine($"Restored {id} to revision {revision}: {restored} files restored, {skipped} kept");
            }
            return skipped > 0 ? 100 : 0;
        }

        static int Prune()
        {
            var (id, storage) = Open();
            var used = new HashSet<string>();
            foreach (var snapshot in Directory.Exists(Path.Combine(storage, "snapshots")) ? Directory.GetDirectories(Path.Combine(storage, "snapshots")) : new string[0])
            {
                foreach (var revision in Revisions(storage, Path.GetFileName(snapshot)))
                {
                    used.UnionWith(ReadSnapshot(storage, Path.GetFileName(snapshot), revision).Select(e => e.hash));
                }
            }
            var removed = 0;
            // Unreferenced chunks are deleted at once, while duplicacy's prune removes chunks
            // through a two-step fossil collection.
            foreach (var chunk in Directory.GetFiles(Path.Combine(storage, "chunks")).Where(c => !used.Contains(Path.GetFileName(c))))
            {
                File.Delete(chunk);
                removed++;
            }
            Console.WriteLine($"Prune removed {removed} unreferenced chunks");
            return 0;
        }
    }
}
