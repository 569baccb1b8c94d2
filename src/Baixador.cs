/*
 * A small Windows Forms bootstrapper that downloads an installer executable and a data file into a
 * fresh temporary folder, checks each against an expected SHA-256 hex digest, and then runs the
 * installer and waits for it to finish. Showing the form starts ExecuteAsync, which calls
 * DownloadAsync twice in order and then hashes both files off the UI thread. The fields working,
 * cancelRequested and client are shared between that flow and the Cancel button and FormClosing
 * handlers, so closing during work becomes a cancellation instead of an abrupt exit. The finally
 * block tries to delete the downloads and then either closes the window or leaves it open for
 * another try.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class Baixador : Form
{
    /// <summary>
    /// File names are appended directly to BaseUrl, so an override through the environment variable
    /// must end with a slash.
    /// </summary>
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("VALMETRO_BASE_URL") ?? "https://installer-host.example/downloads/";
    private const string SetupName = "ValmeTro-Instalador.exe";
    private const string DataName = "ValmeTro-Instalador-1.bin";
    /// <summary>
    /// The expected digests are compared as exact strings with HashFile output, so an override must
    /// be 64 lowercase hex characters.
    /// </summary>
    private static readonly string SetupSha256 = Environment.GetEnvironmentVariable("VALMETRO_SETUP_SHA256") ?? "1a1880453921cfe7c1827acc5cfa7c193436574ae0868a81b5c8a2f68526f289";
    private static readonly string DataSha256 = Environment.GetEnvironmentVariable("VALMETRO_DATA_SHA256") ?? "0dab220b57e02deeb2a4a41b4e67da823d34b5a76f29b7a0985feb58db48bfc8";

    private readonly string temp;
    private readonly Label status;
    private readonly Label detail;
    private readonly ProgressBar progress;
    private readonly Button cancel;
    /// <summary>
    /// Holds the WebClient of the running download so the Cancel and closing handlers can cancel
    /// it.
    /// </summary>
    private WebClient client;
    private bool working;
    private bool cancelRequested;
    private bool installed;

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Baixador());
    }

    private Baixador()
    {
        // The GUID in "N" format gives each run its own folder, so two runs do not write over each
        // other's files.
        temp = Path.Combine(Path.GetTempPath(), "ValmeTro-" + Guid.NewGuid().ToString("N"));
        Text = "Instalar ValmeTro";
        Size = new Size(540, 295); MinimumSize = MaximumSize = Size;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(14,27,25); ForeColor = Color.FromArgb(243,234,215);
        Font = new Font("Segoe UI", 10);
        var title = new Label { Text="VALMETRO", Font=new Font("Georgia", 21, FontStyle.Bold), ForeColor=Color.FromArgb(225,190,126), Location=new Point(28,22), AutoSize=true };
        status = new Label { Text="Preparando sua aventura..." }; status.SetBounds(30,78,470,26);
        detail = new Label { Text="O jogo será baixado antes da instalação.", ForeColor=Color.FromArgb(181,192,183) }; detail.SetBounds(30,110,470,40);
        progress = new ProgressBar(); progress.SetBounds(30,158,465,20);
        cancel = new Button { Text="Cancelar", ForeColor=Color.White, BackColor=Color.FromArgb(40,56,48), FlatStyle=FlatStyle.Flat }; cancel.SetBounds(380,198,115,35);
        // When nothing is running, Cancel closes at once; otherwise it only flags and cancels, and
        // ExecuteAsync's finally block closes the form.
        cancel.Click += delegate { cancelRequested = true; if (client!=null) client.CancelAsync(); if(!working) Close(); };
        Controls.AddRange(new Control[]{title,status,detail,progress,cancel});
        // While working, a close is refused and turned into a cancellation; the later Close from
        // the finally block passes because working is false by then.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if(working) { e.Cancel=true; cancelRequested=true; if(client!=null) client.CancelAsync(); status.Text="Cancelando..."; } };
        Shown += async delegate { await ExecuteAsync(); };
    }

    private async Task ExecuteAsync()
    {
        working = true;
        try
        {
            // Sets TLS 1.2 for the whole process before the first request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Directory.CreateDirectory(temp);
            await DownloadAsync(SetupName, 1);
            // These checks after each await catch a cancel that arrived between stages, such as
            // during hashing, which has no way to be interrupted.
            if (cancelRequested) throw new OperationCanceledException();
            await DownloadAsync(DataName, 2);
            if (cancelRequested) throw new OperationCanceledException();
            status.Text="Conferindo os arquivos..."; detail.Text="Isso pode levar alguns minutos."; progress.Style=ProgressBarStyle.Marquee;
            var hashes = await Task.Run(() => new[]{HashFile(Path.Combine(temp,SetupName)),HashFile(Path.Combine(temp,DataName))});
            if (cancelRequested) throw new OperationCanceledException();
            // A mismatch in either file goes to the general catch, which leaves the window open
            // with a retry message.
            if (hashes[0]!=SetupSha256 || hashes[1]!=DataSha256) throw new InvalidDataException("A verificação do download falhou. Tente novamente.");
            status.Text="Tudo pronto para instalar."; detail.Text="Siga as instruções que aparecerão na próxima janela."; progress.Style=ProgressBarStyle.Continuous; progress.Value=100; cancel.Enabled=false;
            using (var process = Process.Start(new ProcessStartInfo(Path.Combine(temp,SetupName)){ WorkingDirectory=temp, UseShellExecute=true }))
            {
                // WaitForExit blocks, so it runs on a pool thread to keep the UI responsive; only
                // exit code 0 counts as installed.
                await Task.Run(()=>process.WaitForExit());
                installed = process.ExitCode==0;
            }
        }
        catch(OperationCanceledException) { }
        catch(WebException ex) { if(!cancelRequested) MessageBox.Show("Não foi possível baixar o jogo. Confira sua conexão e tente novamente.\n\n"+ex.Message, "ValmeTro", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        catch(Exception ex) { MessageBox.Show("Não foi possível concluir a instalação.\n\n"+ex.Message, "ValmeTro", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally
        {
            working=false;
            // Errors are ignored here; Directory.Delete with false throws if anything else
            // remains, leaving the folder in place.
            try { File.Delete(Path.Combine(temp,SetupName)); File.Delete(Path.Combine(temp,DataName)); Directory.Delete(temp,false); } catch { }
            // After a failure the button is relabelled Fechar, and its handler now closes the form
            // since working is false.
            if(installed || cancelRequested) Close(); else { status.Text="Instalação não concluída."; detail.Text="Você pode fechar esta janela e tentar novamente."; cancel.Enabled=true; cancel.Text="Fechar"; }
        }
    }

    private async Task DownloadAsync(string name, int phase)
    {
        // Assigning to client inside the using lets the UI handlers reach this instance while it
        // downloads.
        using (WebClient web = client = new WebClient())
        {
            web.Headers[HttpRequestHeader.UserAgent] = "ValmeTro-Installer/0.1";
            web.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
            {
                // Clamped to the ProgressBar's default 0–100 range.
                progress.Value = Math.Min(100, Math.Max(0, e.ProgressPercentage));
                status.Text = phase==1 ? "Preparando o instalador..." : "Baixando arquivos do jogo...";
                // Bytes are divided by 2^30, so 1610612736 of 3221225472 shows "1.5 de 3.0 GB"; an
                // unknown total falls back to a generic message.
                detail.Text = e.TotalBytesToReceive>0 ? string.Format("{0:N1} de {1:N1} GB  •  {2}%", e.BytesReceived/1073741824.0, e.TotalBytesToReceive/1073741824.0, e.ProgressPercentage) : "Baixando. Aguarde um instante.";
            };
            await web.DownloadFileTaskAsync(new Uri(BaseUrl+name), Path.Combine(temp,name));
        }
        client=null;
    }

    private static string HashFile(string file)
    {
        // Hex digest with the dashes removed and lowercased, matching the form of the expected
        // strings.
        using(SHA256 sha = SHA256.Create()) using(FileStream stream=File.OpenRead(file)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
}
