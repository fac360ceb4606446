using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using LordeTor.Helpers;
using LordeTor.Models;
using LordeTor.Services;
using LordeTor.Stubs.Phone;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LordeTor.Tests
{
    /// <summary>
    /// Each job test: a fresh server stand-in on 127.0.0.1, its own preferences and printer files,
    /// and the phone stand-in driven as a user would, by the numbers its screen shows.
    /// </summary>
    public abstract class JobTest : IDisposable
    {
        protected readonly string Folder = Directory.CreateTempSubdirectory("lordetor").FullName;
        protected readonly Process Server;
        protected Phone Phone;

        protected JobTest()
        {
            Environment.SetEnvironmentVariable("LORDETOR_PREFS", Path.Combine(Folder, "prefs.json"));
            Environment.SetEnvironmentVariable("LORDETOR_PRINTER_DIR", Folder);
            Environment.SetEnvironmentVariable("LORDETOR_LOCATION", "49.19,16.61");
            Environment.SetEnvironmentVariable("LORDETOR_PRINTERS", "ZQ520-Sklad=AC:3F:A4:10:20:30;ZQ630-Expedice=AC:3F:A4:40:50:60");
            // The server runs in its own process, so that its threads don't keep the phone from settling.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Server = Process.Start(new ProcessStartInfo("dotnet", Dll("Api") + " --urls http://127.0.0.1:" + port) { RedirectStandardOutput = true });
            Environment.SetEnvironmentVariable("LORDETOR_API", "http://127.0.0.1:" + port);
            for (var tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Dispose();
                    break;
                }
                catch (SocketException) when (tries < 200)
                {
                    Thread.Sleep(100);
                }
            }
            Settings.CultureName = "English";
        }

        public void Dispose()
        {
            Server.Kill();
            Server.Dispose();
        }

        static string Dll(string stub) => Path.Combine(AppContext.BaseDirectory, "LordeTor.Stubs." + stub + ".dll");

        protected string Screen => Phone.Screen();

        protected Phone Start() => Phone = Phone.Start();

        /// <summary>Starts the phone and logs in on the login page.</summary>
        protected void StartLoggedIn(string user = "novak", string password = "heslo1")
        {
            Start();
            Type("User name", user);
            Type("Password", password);
            Tap("Log in");
        }

        /// <summary>The number the screen gives the first element showing the quoted text.</summary>
        protected int Number(string text) => Find("[a-z ]+\"" + Regex.Escape(text) + "\"");

        /// <summary>The number of the first element whose line matches the pattern after its number.</summary>
        protected int Find(string pattern)
        {
            var screen = Screen;
            var match = Regex.Match(screen, "^(\\d+) " + pattern, RegexOptions.Multiline);
            Assert.True(match.Success, "no " + pattern + " on screen:\n" + screen);
            return int.Parse(match.Groups[1].Value);
        }

        protected void Select(string kind, int row) => Do("select " + Find(kind) + " " + row);

        protected string Do(string command)
        {
            var reply = Phone.Run(command);
            Assert.True(Phone.Errors.Count == 0, string.Join("\n", Phone.Errors));
            return reply;
        }

        protected void Tap(string text) => Do("tap " + Number(text));

        protected void Type(string placeholder, string value) => Do("type " + Number(placeholder) + " " + value);

        protected void Answer(string button) => Do("answer " + button);

        /// <summary>What the app writes to the console while the action runs (stand-ins report there).</summary>
        protected string Console(Action action)
        {
            var output = new StringWriter();
            var console = System.Console.Out;
            System.Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(console);
            }
            return output.ToString();
        }

        protected ApiServices Api => new ApiServices();

        /// <summary>A move made on the server as the logged-in user, with its barcodes.</summary>
        protected MoveItem NewMove(int idType, int idRoute, params string[] barcodes)
        {
            var move = new MoveItem { idMove = Guid.NewGuid(), idType = idType, idRoute = idRoute, descr = "Move " + idRoute };
            Api.PostNewMoveAsync(move, Settings.AccessToken).Wait();
            foreach (var barcode in barcodes)
            {
                Assert.True(Api.PostBarcodeAsync(new BarcodeReaded { barcode = barcode, idMove = move.idMove, Count = 1 }, Settings.AccessToken).Result.Success);
            }
            return move;
        }

        /// <summary>Runs the phone in its own process with piped commands, for jobs that end it.</summary>
        protected (int ExitCode, string Output) RunPhoneProcess(params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet", Dll("Phone"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(string.Join("\n", commands) + "\n");
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return (process.ExitCode, output + error.Result);
            }
        }
    }
}
