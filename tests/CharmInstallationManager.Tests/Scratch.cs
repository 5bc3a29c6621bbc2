using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.CSharp;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CharmInstallationManager.Tests
{
    /// <summary>
    /// A scratch folder that cim runs in, as a user runs it: mono cim.exe from that folder. The Mono
    /// registry of this test process and its children is a temporary folder, emptied for each scratch.
    /// </summary>
    public sealed class Scratch : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string RegistryRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cim-tests-registry-" + Process.GetCurrentProcess().Id);
        readonly List<Process> _started = new List<Process>();

        static Scratch()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryRoot);
        }

        public Scratch()
        {
            if (Directory.Exists(RegistryRoot)) Directory.Delete(RegistryRoot, true);
            Folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cim-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        public string Folder { get; }

        public string Path(string name) => System.IO.Path.Combine(Folder, name);

        public string ExtraPath { get; set; }

        public (int Code, string Output) Cim(string args)
        {
            var process = Start(System.IO.Path.Combine(Bin, "cim.exe"), args, false);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(180000), "cim " + args + " did not end");
            return (process.ExitCode, output + error.Result);
        }

        /// <summary>
        /// Starts a managed program under mono in the scratch folder; kept ones end with the scratch.
        /// </summary>
        public Process Start(string exe, string args, bool keep)
        {
            var info = new ProcessStartInfo("mono", $"\"{exe}\" {args}")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = !keep,
                RedirectStandardError = !keep
            };
            if (ExtraPath != null) info.EnvironmentVariables["PATH"] = ExtraPath + ":" + Environment.GetEnvironmentVariable("PATH");
            var process = Process.Start(info);
            if (keep) _started.Add(process);
            return process;
        }

        public JObject Config => JObject.Parse(File.ReadAllText(Path("charmconfig.json")));

        /// <summary>
        /// Writes the config that a set-up store has: an api key, the install type and the server's
        /// address on this machine.
        /// </summary>
        public void SetUp(string installType, string serverIpAddress = "127.0.0.1")
        {
            File.WriteAllText(Path("charmconfig.json"), new JObject
            {
                ["ApiKey"] = "KEY1",
                ["InstallType"] = installType == "server" ? 1 : 0,
                ["ServerIpAddress"] = serverIpAddress
            }.ToString());
        }

        public static void SetRegistry(string key, string name, object value)
        {
            using (var handle = Registry.LocalMachine.CreateSubKey(key))
            {
                handle.SetValue(name, value);
            }
        }

        public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{FFD469DD-871F-4E45-B521-2D8C2CBC19AF}_is1";

        /// <summary>
        /// Compiles a small program, as the stand-in for an installer that can't be had here.
        /// </summary>
        public static void Compile(string exePath, string source)
        {
            var results = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = exePath }, source);
            Assert.False(results.Errors.HasErrors, string.Join("\n", results.Errors.Cast<CompilerError>()));
        }

        /// <summary>
        /// Starts the SQL Server stand-in in this folder and waits until it takes connections.
        /// </summary>
        public void StartSqlServer()
        {
            Start(System.IO.Path.Combine(Bin, "SqlServerStandIn.exe"), "--data db.json", true);
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 10174)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("The SQL Server stand-in did not start");
        }

        public void Dispose()
        {
            foreach (var process in _started.Where(p => !p.HasExited))
            {
                process.Kill();
                process.WaitForExit();
            }
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// A static web server on 127.0.0.1, standing in for the Charm server's ports.
    /// </summary>
    public sealed class StaticWeb : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();

        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();

        public StaticWeb(params int[] ports)
        {
            foreach (var port in ports) _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Add(string path, string text) => Files[path] = Encoding.UTF8.GetBytes(text);

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var path = Regex.Replace(context.Request.Url.AbsolutePath, "/+", "/");
                if (Files.TryGetValue(path, out var body))
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            _listener.Close();
        }
    }
}
