/*
 * Runs Baixador end to end against a local HTTP server. A static constructor picks a free loopback
 * port and points Baixador at it through environment variables, along with the expected SHA-256
 * hashes. It also starts an HttpListener and an STA thread that runs queued actions. Each test
 * calls Start, which sets the shared served and held state, queues Baixador's Main and waits until
 * the held file is requested. The test then releases, cancels or fails the run and checks the
 * result with AssertClosed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Each test starts Baixador through its own Main on one shared STA thread, against a download host
// that the test serves from 127.0.0.1 and the stand-in installer built from stubs/.
public class BaixadorTests : IDisposable
{
    private const string SetupName = "ValmeTro-Instalador.exe", DataName = "ValmeTro-Instalador-1.bin";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Read from the test output folder; its hash becomes VALMETRO_SETUP_SHA256, so Baixador
    /// accepts exactly these bytes.
    /// </summary>
    private static readonly byte[] Setup = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SetupName));
    /// <summary>
    /// 1 &lt;&lt; 20 gives 1,048,576 bytes, which is large enough for the progress bar to move
    /// while half the file is held.
    /// </summary>
    private static readonly byte[] Data = new byte[1 << 20];
    /// <summary>
    /// A unique folder per test run; XDG_DATA_HOME points at it, so on Unix LocalApplicationData
    /// resolves here and the installer copies into Installed.
    /// </summary>
    private static readonly string AppData = Path.Combine(Path.GetTempPath(), "baixador-tests-" + Guid.NewGuid().ToString("N"));
    private static readonly string Installed = Path.Combine(AppData, "ValmeTro", DataName);
    private static readonly BlockingCollection<Action> UiThread = new BlockingCollection<Action>();
    /// <summary>
    /// Serve sets Requested when the held file is asked for; Release lets that response finish.
    /// </summary>
    private static readonly ManualResetEventSlim Requested = new ManualResetEventSlim(), Release = new ManualResetEventSlim();
    private static Dictionary<string, byte[]> served;
    private static string held;
    private static string[] tempFolders;

    static BaixadorTests()
    {
        // The fixed seed makes Data identical on every run.
        new Random(1).NextBytes(Data);
        // Port 0 lets the OS choose a free port; the listener stops at once so HttpListener can
        // take that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        Environment.SetEnvironmentVariable("VALMETRO_BASE_URL", url);
        Environment.SetEnvironmentVariable("VALMETRO_SETUP_SHA256", Sha256(Setup));
        Environment.SetEnvironmentVariable("VALMETRO_DATA_SHA256", Sha256(Data));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
        // Writes to a client that has cancelled its download then do not throw inside Serve.
        var listener = new HttpListener { IgnoreWriteExceptions = true };
        listener.Prefixes.Add(url);
        listener.Start();
        // Each request runs on a pool thread, so a held response does not block later requests.
        new Thread(() => { while (true) { var context = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(context)); } }) { IsBackground = true }.Start();
        // WinForms needs an STA thread. Main's message loop runs inside the queued action, so
        // window.Invoke from the test thread works.
        var ui = new Thread(() => { foreach (var action in UiThread.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    public BaixadorTests() => Directory.CreateDirectory(AppData);

    public void Dispose() => Directory.Delete(AppData, true);

    // The held file is answered halfway, or not at all when it isn't served, until Release is set.
    private static void Serve(HttpListenerContext context)
    {
        var name = context.Request.Url.AbsolutePath.TrimStart('/');
        served.TryGetValue(name, out var bytes);
        // For a held 1,048,576-byte file, 524,288 bytes go first; other files are sent whole;
        // unknown names send 0.
        int sent = bytes == null ? 0 : name == held ? bytes.Length / 2 : bytes.Length;
        // The full length is announced before the partial write, so the client sees an unfinished
        // download.
        if (bytes != null) { context.Response.ContentLength64 = bytes.Length; context.Response.OutputStream.Write(bytes, 0, sent); context.Response.OutputStream.Flush(); }
        if (name == held) { Requested.Set(); Release.Wait(); }
        // Nothing has been written for a missing file, so the 404 status can still be set.
        if (bytes == null) context.Response.StatusCode = 404;
        else context.Response.OutputStream.Write(bytes, sent, bytes.Length - sent);
        context.Response.Close();
    }

    private static string Sha256(byte[] bytes)
    {
        // Produces lowercase hex without dashes, the form put into the hash variables.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    private static Dictionary<string, byte[]> Files(byte[] setup, byte[] data) => new Dictionary<string, byte[]> { { SetupName, setup }, { DataName, data } };

    private static string[] TempFolders() => Directory.GetDirectories(Path.GetTempPath(), "ValmeTro-*");

    // Starts Main, which must open its window and ask for the held file with no input.
    private static Task Start(Dictionary<string, byte[]> files, string hold, out Form window)
    {
        served = files;
        held = hold;
        // Snapshot of ValmeTro-* temp folders, compared after the run to show that none were left
        // behind.
        tempFolders = TempFolders();
        Requested.Reset();
        Release.Reset();
        var done = new TaskCompletionSource<bool>();
        // Main is non-public, so it is found through reflection by its assembly-qualified type
        // name.
        var main = Type.GetType("Baixador, Baixador").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        // An exception from Main faults the task, so AssertClosed's Wait rethrows it.
        UiThread.Add(() => { try { main.Invoke(null, null); done.SetResult(true); } catch (Exception e) { done.SetException(e); } });
        Assert.True(Requested.Wait(Timeout));
        // Single fails unless exactly one form is open.
        window = Application.OpenForms.Cast<Form>().Single();
        Assert.Equal("Instalar ValmeTro", window.Text);
        return done.Task;
    }

    // The window has closed, the data file is installed or not, and no download folder is left.
    private static void AssertClosed(Task run, bool installed)
    {
        // After a cancel the held response is still waiting; setting Release lets Serve finish.
        Assert.True(run.Wait(Timeout));
        Release.Set();
        if (installed) Assert.Equal(Data, File.ReadAllBytes(Installed));
        else Assert.False(File.Exists(Installed));
        Assert.Equal(tempFolders, TempFolders());
    }

    private static T OnUi<T>(Form window, Func<T> read) => (T)window.Invoke(read);

    private static void WaitFor(Func<bool> condition)
    {
        var end = DateTime.UtcNow + Timeout;
        // Polls every 50 ms and fails once Timeout has passed.
        while (!condition()) { Assert.True(DateTime.UtcNow < end); Thread.Sleep(50); }
    }

    /// <summary>
    /// Only the window's direct child controls are searched.
    /// </summary>
    private static bool Shows(Form window, string text) => OnUi(window, () => window.Controls.Cast<Control>().Any(c => c.Text == text));

    private static Form MessageBoxOf(Form window) => OnUi(window, () => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "ValmeTro"));

    /// <summary>
    /// Assumes the window has exactly one button.
    /// </summary>
    private static void Press(Form window) => window.Invoke((MethodInvoker)(() => window.Controls.OfType<Button>().Single().PerformClick()));

    [Fact]
    public void InstallDownloadsChecksRunsTheInstallerAndCloses()
    {
        var run = Start(Files(Setup, Data), SetupName, out _);
        // Releasing at once lets the setup download complete.
        Release.Set();
        AssertClosed(run, true);
    }

    [Fact]
    public void CancelDuringTheDownloadsCleansUpAndCloses()
    {
        // Cancels two ways: by pressing the window's button and by closing the window.
        foreach (var cancel in new Action<Form>[] { Press, window => window.Invoke((MethodInvoker)window.Close) })
        {
            // Holding the data file leaves the setup downloaded and the data half sent.
            var run = Start(Files(Setup, Data), DataName, out var window);
            WaitFor(() => Shows(window, "Baixando arquivos do jogo...") && OnUi(window, () => window.Controls.OfType<ProgressBar>().Single().Value > 0));
            cancel(window);
            AssertClosed(run, false);
        }
    }

    [Fact]
    public void FailuresLeaveTheWindowOpenToBeClosed()
    {
        var wrongData = (byte[])Data.Clone();
        // Flipping one bit makes the data's hash differ from VALMETRO_DATA_SHA256.
        wrongData[0] ^= 1;
        // The cases are a missing setup (404), data with a wrong hash, and an installer that fails
        // without a message box.
        var cases = new[]
        {
            new { Files = Files(null, Data), MessageBox = true },
            new { Files = Files(Setup, wrongData), MessageBox = true },
            new { Files = Files(Setup, Data), MessageBox = false },
        };
        foreach (var failure in cases)
        {
            // The installer case: a file where the install folder goes makes the stand-in installer fail.
            if (!failure.MessageBox) File.WriteAllText(Path.Combine(AppData, "ValmeTro"), "");
            var run = Start(failure.Files, SetupName, out var window);
            Release.Set();
            if (failure.MessageBox)
            {
                WaitFor(() => MessageBoxOf(window) != null);
                window.Invoke((MethodInvoker)(() => MessageBoxOf(window).Close()));
            }
            WaitFor(() => Shows(window, "Instalação não concluída.") && Shows(window, "Fechar"));
            // The message box must be gone before the window's Fechar button is pressed.
            Assert.Null(MessageBoxOf(window));
            Press(window);
            AssertClosed(run, false);
        }
    }
}
