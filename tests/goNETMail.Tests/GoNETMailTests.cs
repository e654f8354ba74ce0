/*
 * Integration tests that start the mail program as a child process through dotnet and check what a
 * loopback SMTP server actually received. The constructor starts one server with two endpoints: a
 * plain port that offers STARTTLS with a self-signed certificate, and a login port that requires
 * authentication. Store records each parsed message together with its TLS state, and the
 * authenticator records every credential pair it sees. Send chooses the login port whenever a user
 * other than NONE is given. xUnit creates a new instance for each test, so ports, lists and the
 * temp directory are never shared between tests.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

namespace goNETMail.Tests;

// Each test starts a real SMTP server (the SmtpServer package) on a free loopback port
// and runs goNETMail.dll as its own process, as its users do.
public sealed class GoNETMailTests : IDisposable
{
    /// <summary>
    /// Shared by all instances. Because the certificate is self-signed, the program can finish TLS
    /// only when it skips chain validation, which the -CERT security modes do not.
    /// </summary>
    static readonly X509Certificate2 Certificate = CreateCertificate();

    /// <summary>
    /// Cancelled in Dispose to stop the server that the constructor starts in the background.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Holds the error file and every input file the tests write; Dispose deletes it recursively.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("goNETMail").FullName;
    readonly string _errorFile;
    /// <summary>
    /// _port takes unauthenticated mail and _loginPort handles logins; each constructor call picks
    /// fresh ports.
    /// </summary>
    readonly int _port = FreePort(), _loginPort = FreePort();
    /// <summary>
    /// Both lists are filled from server sessions, so every add is done under a lock on the list.
    /// </summary>
    readonly List<(MimeMessage Message, bool Secure)> _received = new();
    readonly List<(string User, string Password)> _logins = new();

    public GoNETMailTests()
    {
        _errorFile = Path.Combine(_dir, "errors.txt");
        // The second endpoint allows AUTH without TLS, so a login attempt with NOSSL reaches the
        // authenticator.
        var options = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, _port)).Certificate(Certificate))
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, _loginPort)).AuthenticationRequired(true).AllowUnsecureAuthentication(true))
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new Store(_received));
        // Every attempt is logged before the check, so a rejected pair is recorded too; only the
        // password "secret" is accepted.
        services.Add(new DelegatingUserAuthenticator((user, password) =>
        {
            lock (_logins) _logins.Add((user, password));
            return password == "secret";
        }));
        // Not awaited: the server keeps running until _stop is cancelled.
        _ = new SmtpServer.SmtpServer(options, services).StartAsync(_stop.Token);
    }

    public void Dispose()
    {
        _stop.Cancel();
        Directory.Delete(_dir, true);
    }

    // Keeps each message the server receives, and whether it came over TLS.
    sealed class Store(List<(MimeMessage Message, bool Secure)> received) : MessageStore
    {
        /// <summary>
        /// The raw message bytes are copied into an array and parsed with MimeKit; IsSecure on the
        /// session pipe is true once STARTTLS has completed.
        /// </summary>
        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            var message = MimeMessage.Load(new MemoryStream(buffer.ToArray()));
            lock (received) received.Add((message, ((SmtpServer.IO.ISecurableDuplexPipe)context.Pipe).IsSecure));
            return Task.FromResult(SmtpResponse.Ok);
        }
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port, which is read back and then released for the
    /// caller to use.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The certificate is valid from one day before now to one day after, so small clock
    /// differences cannot make it expired or not yet valid.
    /// </summary>
    static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
    }

    /// <summary>
    /// Arguments are positional: from, comma-separated recipients, subject (or FILE), text (or file
    /// path), host, port, security, user, password, error file. Standard output is read to its end
    /// before WaitForExit so a full pipe cannot block the child.
    /// </summary>
    static (int ExitCode, string Output) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "goNETMail.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    (int ExitCode, string Output) Send(string subject, string text, string security = "NOSSL", string user = "NONE", string password = "NONE") =>
        Run("ops@example.org", "dev@example.org", subject, text, "127.0.0.1", (user == "NONE" ? _port : _loginPort).ToString(), security, user, password, _errorFile);

    /// <summary>
    /// Writes the content into the temp directory and returns the full path, ready to pass as an
    /// argument.
    /// </summary>
    string WriteFile(string name, string content)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void VerifyExitsZero() => Assert.Equal(0, Run("/verify").ExitCode);

    [Fact]
    public void SendsSubjectAndTextFromCommandLineToTwoRecipients()
    {
        // The file is filled first, so the empty result proves a successful run overwrites the old
        // error.
        File.WriteAllText(_errorFile, "old error");
        var result = Run("ops@example.org", "dev@example.org,admin@example.org", "Disk low", "Server web01 is low on disk.",
            "127.0.0.1", _port.ToString(), "NOSSL", "NONE", "NONE", _errorFile);

        Assert.Equal(0, result.ExitCode);
        var message = Assert.Single(_received).Message;
        Assert.Equal("ops@example.org", message.From.Mailboxes.Single().Address);
        Assert.Equal(new[] { "dev@example.org", "admin@example.org" }, message.To.Mailboxes.Select(m => m.Address));
        Assert.Equal("Disk low", message.Subject);
        Assert.Equal("Server web01 is low on disk.", message.TextBody.Trim());
        Assert.Equal("", File.ReadAllText(_errorFile));
    }

    [Fact]
    public void FileGivesAttachmentsSubjectAndTextAndWarnsOfMissingAttachment()
    {
        string a = WriteFile("a.txt", "first file"), b = WriteFile("b.txt", "second file");
        // ATTACH lines come before the subject and may have a space after the colon; the first
        // other line becomes the subject and the remaining lines the body. A missing file only
        // produces a warning.
        string file = WriteFile("message.txt", $"ATTACH:{a}\nATTACH: {b}\nATTACH:{_dir}/missing.txt\nDisk low\nline one\nline two\n");

        var result = Send("FILE", file);

        Assert.Equal(0, result.ExitCode);
        var message = Assert.Single(_received).Message;
        Assert.Equal("Disk low", message.Subject);
        Assert.Equal("line one\nline two", message.TextBody.Trim().ReplaceLineEndings("\n"));
        Assert.Equal(new[] { "first file", "second file" },
            message.Attachments.OfType<MimePart>().Select(p => new StreamReader(p.Content.Open()).ReadToEnd()));
        string warning = "Warning: Cannot attach file " + _dir + "/missing.txt";
        Assert.Contains(warning, result.Output);
        Assert.Contains(warning, File.ReadAllText(_errorFile));
    }

    [Fact]
    public void FileWithElevenAttachmentsSendsTen()
    {
        string a = WriteFile("a.txt", "content");
        // Eleven identical ATTACH lines; only ten are sent, and the program warns about the rest.
        var result = Send("FILE", WriteFile("message.txt", string.Concat(Enumerable.Repeat($"ATTACH:{a}\n", 11)) + "Subject\nText"));

        Assert.Equal(0, result.ExitCode);
        Assert.Equal(10, Assert.Single(_received).Message.Attachments.Count());
        string warning = "Warning: No. attachments exceeds 10";
        Assert.Contains(warning, result.Output);
        Assert.Contains(warning, File.ReadAllText(_errorFile));
    }

    [Theory]
    [InlineData("\n")]
    [InlineData("")]
    public void FileWithEmptySubjectAndTextGetsDefaults(string content)
    {
        // Both an empty file and a single newline fall back to the default subject and text.
        Assert.Equal(0, Send("FILE", WriteFile("message.txt", content)).ExitCode);
        var message = Assert.Single(_received).Message;
        Assert.Equal("Sentry-go Generated Title", message.Subject);
        Assert.Equal("Sentry-go Generated Message", message.TextBody.Trim());
    }

    [Theory]
    [InlineData("SSL", 0)]
    [InlineData("TLS", 0)]
    [InlineData("SSL-CERT", 99)]
    [InlineData("TLS-CERT", 99)]
    public void SecurityUsesStartTlsAndChecksCertificateOnlyWhenAsked(string security, int exitCode)
    {
        // SSL and TLS both connect to the plain port and end up Secure, so both upgrade with
        // STARTTLS. The -CERT modes reject the self-signed certificate and exit with 99.
        Assert.Equal(exitCode, Send("Subject", "Text", security).ExitCode);
        if (exitCode == 0)
            Assert.True(Assert.Single(_received).Secure);
        else
            Assert.Contains("certificate", File.ReadAllText(_errorFile));
    }

    [Fact]
    public void LoginSendsUserAndPassword()
    {
        Assert.Equal(0, Send("Subject", "Text", "NOSSL", "ops", "secret").ExitCode);
        Assert.Contains(("ops", "secret"), _logins);
        Assert.Single(_received);

        // The wrong password is rejected with exit 99, and the received count stays at one.
        Assert.Equal(99, Send("Subject", "Text", "NOSSL", "ops", "wrong").ExitCode);
        Assert.Single(_received);
    }

    [Fact]
    public void ParameterErrorsExit98()
    {
        // With no arguments the program prints usage that lists the security modes, and exits with
        // 98.
        var result = Run();
        Assert.Equal(98, result.ExitCode);
        Assert.Contains("SSL | SSL-CERT | TLS | TLS-CERT | NOSSL", result.Output);

        Assert.Equal(98, Send("FILE", Path.Combine(_dir, "missing.txt")).ExitCode);
        Assert.Contains("missing.txt", File.ReadAllText(_errorFile));

        // An error file in a directory that does not exist is also a parameter error.
        Assert.Equal(98, Run("ops@example.org", "dev@example.org", "Subject", "Text", "127.0.0.1", _port.ToString(), "NOSSL", "NONE", "NONE", Path.Combine(_dir, "missing", "errors.txt")).ExitCode);
    }

    [Fact]
    public void NothingListeningExit99()
    {
        // A freshly released port has no server listening, so the connection fails and the error
        // file gets a message.
        var result = Run("ops@example.org", "dev@example.org", "Subject", "Text", "127.0.0.1", FreePort().ToString(), "NOSSL", "NONE", "NONE", _errorFile);
        Assert.Equal(99, result.ExitCode);
        Assert.NotEqual("", File.ReadAllText(_errorFile).Trim());
    }
}
