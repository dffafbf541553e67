using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using FormsHost;
using Xunit;

namespace GptMate.Tests
{
    static class Built
    {
        /// <summary>The built program of a project under stubs/, of this build's configuration.</summary>
        public static string Program(string project)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            var configuration = typeof(Built).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>().Configuration;
            return Path.Combine(dir.FullName, "stubs", project, "bin", configuration, "net10.0", project + ".dll");
        }

        public static Process Start(string project, IEnumerable<string> arguments, List<string> lines, params (string name, string value)[] environment)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            start.ArgumentList.Add(Program(project));
            foreach (var argument in arguments)
                start.ArgumentList.Add(argument);
            foreach (var (name, value) in environment)
                start.Environment[name] = value;
            var process = Process.Start(start);
            DataReceivedEventHandler keep = (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.OutputDataReceived += keep;
            process.ErrorDataReceived += keep;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }
    }

    /// <summary>The backend stand-in, run as its own process on a free port of this machine.</summary>
    public class Backend : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();

        public Backend(params string[] options)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            process = Built.Start("Backend", new[] { "--urls", Url }.Concat(options), lines);
            var waited = Stopwatch.StartNew();
            while (true)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) when (waited.Elapsed < TimeSpan.FromSeconds(30)) { Thread.Sleep(100); }
            }
        }

        public string Url { get; }

        /// <summary>What the backend printed so far.</summary>
        public List<string> Lines { get { lock (lines) return lines.ToList(); } }

        /// <summary>The last code the backend 'mailed' to an address.</summary>
        public string MailedCode(string email) =>
            Lines.Last(l => l.StartsWith($"[mail] to {email}:")).Split(' ').Last();

        /// <summary>The billing stand-in's test call: a renewal code good once for some tokens.</summary>
        public void RegisterRenewalCode(string code, int tokens)
        {
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Utility.GetTempToken_GPT("test").Result);
            client.PostAsJsonAsync(Url + "/test/RegisterRenewalCode", new { code, tokens }).Result.EnsureSuccessStatusCode();
        }

        public void Dispose() => process.Kill(true);
    }

    /// <summary>The backend that the tests of the "app" collection share.</summary>
    public sealed class SharedBackend : Backend { }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<SharedBackend> { }

    /// <summary>
    /// The app started in the host stand-in against a backend, on a phone of its own (a new
    /// device folder) unless it is given one to start again on.
    /// </summary>
    public sealed class RunningApp : IDisposable
    {
        public readonly Queue<string> Choices = new Queue<string>();

        public RunningApp(Backend backend, string deviceFolder = null)
        {
            DeviceFolder = deviceFolder ?? Directory.CreateTempSubdirectory("device").FullName;
            Environment.SetEnvironmentVariable("ESSENTIALS_DEVICE_DIR", DeviceFolder);
            Environment.SetEnvironmentVariable("GPTMATE_BACKEND", backend.Url);
            Host = new AppHost(TextWriter.Null, () => Choices.Count > 0 ? Choices.Dequeue() : null);
            StartOutput = Host.Start();
        }

        public string DeviceFolder { get; }
        public AppHost Host { get; }
        public string StartOutput { get; }

        public string Do(string line) => Host.Do(line);

        public string Do(params string[] lines) => string.Concat(lines.Select(Host.Do));

        /// <summary>Signs up on the login page as a person does; the login page closes.</summary>
        public string SignUp(Backend backend, string email, string password = "secret123")
        {
            Do("tap btnGoToSignUpFromLogin", "type edtSignUpUserName annie", "type edtSignUpEmail " + email,
                "type edtSignUpPassword1 " + password, "type edtSignUpPassword2 " + password, "tap btnSignRequestCode");
            return Do("type edtSignUpCode " + backend.MailedCode(email), "tap checkBoxTerms", "tap btnSign");
        }

        public string LogIn(string email, string password) =>
            Do("type edtLoginEmail " + email, "type edtLoginPassword " + password, "tap btnLogin");

        /// <summary>Recharges a code good for these tokens on My Account, as a person does.</summary>
        public string Recharge(Backend backend, int tokens)
        {
            var code = "RC-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            backend.RegisterRenewalCode(code, tokens);
            return Do("tab Settings", "tap My Account", "type edtRechargeCode " + code, "tap btnRecharge", "back");
        }

        public static string NewEmail() => Guid.NewGuid().ToString("N").Substring(0, 10) + "@mail.example";

        public void Dispose() => Host.Dispose();
    }
}
