using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DevInbox.Core.Abstractions;
using DevInbox.Providers.Imap;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;

namespace DevInbox.Tests.Imap;

/// <summary>
/// A private dovecot (Debian's dovecot-imapd, which the README's test command installs) on
/// 127.0.0.1: its own config, certificate, passwd file and maildir in a temporary folder, IMAPS
/// and STARTTLS on free ports; stopped by its pid at the end. Runs as root, as CI does.
/// </summary>
public sealed class DovecotFixture : IAsyncLifetime
{
    public const string User = "dev@example.test";
    public const string Password = "secret";
    /// <summary>
    /// Created when the fixture is constructed, so the folder exists before InitializeAsync and
    /// DisposeAsync deletes it recursively with everything dovecot wrote there.
    /// </summary>
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("devinbox-imap-");
    private Process? _dovecot;

    /// <summary>The self-signed certificate for localhost made for this run.</summary>
    public X509Certificate2 Certificate { get; private set; } = null!;
    public int ImapsPort { get; private set; }
    public int StartTlsPort { get; private set; }

    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task InitializeAsync()
    {
        var root = _root.FullName;
        // 0755 and 0777: the login (dovenull) and mail (nobody) processes must reach their folders.
        File.SetUnixFileMode(root, (UnixFileMode)0b111_101_101);
        var home = Directory.CreateDirectory(Path.Combine(root, "home")).FullName;
        File.SetUnixFileMode(home, (UnixFileMode)0b111_111_111);

        // The key is only needed to sign the certificate and to export key.pem; the certificate
        // kept in Certificate is what Trust compares against.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        // Validity starts five minutes back so the certificate is already valid when the handshake
        // checks it, and ends a day later.
        Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        await File.WriteAllTextAsync(Path.Combine(root, "cert.pem"), Certificate.ExportCertificatePem());
        await File.WriteAllTextAsync(Path.Combine(root, "key.pem"), key.ExportPkcs8PrivateKeyPem());
        // One passwd-file line in dovecot's user:{SCHEME}password form, matching scheme=PLAIN in
        // the passdb args below.
        await File.WriteAllTextAsync(Path.Combine(root, "passwd"), $"{User}:{{PLAIN}}{Password}\n");

        // Port 0 makes the OS pick a free port for each listener; both are stopped again so
        // dovecot can bind the same numbers.
        var listeners = new[] { new TcpListener(IPAddress.Loopback, 0), new TcpListener(IPAddress.Loopback, 0) };
        foreach (var l in listeners) l.Start();
        (ImapsPort, StartTlsPort) = (((IPEndPoint)listeners[0].LocalEndpoint).Port, ((IPEndPoint)listeners[1].LocalEndpoint).Port);
        foreach (var l in listeners) l.Stop();

        var config = Path.Combine(root, "dovecot.conf");
        await File.WriteAllTextAsync(config, $$"""
            base_dir = {{root}}/run
            state_dir = {{root}}/state
            log_path = {{root}}/dovecot.log
            protocols = imap
            listen = 127.0.0.1
            ssl = yes
            ssl_cert = <{{root}}/cert.pem
            ssl_key = <{{root}}/key.pem
            auth_mechanisms = plain
            auth_failure_delay = 0
            passdb {
              driver = passwd-file
              args = scheme=PLAIN {{root}}/passwd
            }
            userdb {
              driver = static
              args = uid=nobody gid=nogroup home={{home}}/%u
            }
            mail_location = maildir:~/Maildir
            namespace inbox {
              inbox = yes
              separator = /
              mailbox Trash {
                special_use = \Trash
                auto = subscribe
              }
              mailbox Sent {
                special_use = \Sent
                auto = subscribe
              }
            }
            # No per-IP penalty: the tests' wrong logins would slow each other down by seconds.
            service anvil {
              unix_listener anvil-auth-penalty {
                mode = 0
              }
            }
            service imap-login {
              inet_listener imap {
                port = {{StartTlsPort}}
              }
              inet_listener imaps {
                port = {{ImapsPort}}
                ssl = yes
              }
            }
            """);
        // -F keeps dovecot in the foreground, so the pid of this Process is dovecot's master,
        // which DisposeAsync signals; stderr is redirected so a failed start can report it.
        _dovecot = Process.Start(new ProcessStartInfo("/usr/sbin/dovecot", ["-F", "-c", config]) { RedirectStandardError = true })!;
        // Polls the IMAPS port every 100 ms, at most 100 times (about ten seconds), and stops at
        // the first connection that succeeds.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync(IPAddress.Loopback, ImapsPort);
                break;
            }
            catch (SocketException) when (attempt < 100 && !_dovecot.HasExited)
            {
                await Task.Delay(100);
            }
            catch (SocketException)
            {
                // Shows dovecot's stderr when it has exited and "no listener" when it is still
                // running but never opened the port.
                throw new InvalidOperationException("dovecot did not start: " + (_dovecot.HasExited ? await _dovecot.StandardError.ReadToEndAsync() : "no listener"));
            }
        }
    }

    public async Task DisposeAsync()
    {
        // A fixture whose start failed before dovecot launched has no process, so only the folder
        // is deleted.
        if (_dovecot is { HasExited: false })
        {
            // kill with no signal sends SIGTERM; the wait for dovecot itself is then bounded to
            // ten seconds.
            using var kill = Process.Start("kill", [_dovecot.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
            await kill.WaitForExitAsync();
            await _dovecot.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        }
        _dovecot?.Dispose();
        _root.Delete(recursive: true);
    }

    /// <summary>Trusts exactly this run's certificate, for the name localhost.</summary>
    public bool Trust(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors) =>
        (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == 0
        && certificate?.GetCertHashString() == Certificate.Thumbprint;

    /// <summary>Account settings for the fixture's user; IDLE off unless a test wants it.</summary>
    public ImapAccountOptions Options(bool threadView = false, bool useIdle = false) => new()
    {
        ImapHost = "localhost",
        ImapPort = ImapsPort,
        ImapTls = MailTls.SslOnConnect,
        Username = User,
        ThreadView = threadView,
        UseIdle = useIdle,
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>An ImapProvider over the real MailKitStore, which trusts this server's certificate.</summary>
    public ImapProvider Provider(ImapCredentials credentials) =>
        new(new TrustingFactory(this), credentials, NullLogger<ImapProvider>.Instance);

    /// <summary>Works as another mail client of the same account.</summary>
    public async Task<T> WithClientAsync<T>(Func<ImapClient, Task<T>> work)
    {
        // Connects to "localhost", the name in the certificate's subject alternative name, so
        // Trust sees no name mismatch.
        using var client = new ImapClient { ServerCertificateValidationCallback = Trust };
        await client.ConnectAsync("localhost", ImapsPort, SecureSocketOptions.SslOnConnect);
        await client.AuthenticateAsync(User, Password);
        var result = await work(client);
        // Logs out cleanly only when work succeeded; if work throws, the using block just disposes
        // the client.
        await client.DisconnectAsync(true);
        return result;
    }

    /// <summary>Creates the folder (unless INBOX) and APPENDs the messages unread.</summary>
    public Task<bool> SeedAsync(string folder, params MimeMessage[] messages) => WithClientAsync(async client =>
    {
        // New folders are created under the first personal namespace, the inbox namespace from the
        // config with separator "/".
        var target = folder == "INBOX" ? client.Inbox : (await client.GetFolder(client.PersonalNamespaces[0]).CreateAsync(folder, true))!;
        // MessageFlags.None leaves every appended message unread, the starting state the tests
        // assert.
        foreach (var message in messages) await target.AppendAsync(new AppendRequest(message, MessageFlags.None));
        return true;
    });

    /// <summary>Subject and \Seen of every message in a folder, as the server holds them.</summary>
    public Task<List<(string Subject, bool Seen)>> ListAsync(string folder) => WithClientAsync(async client =>
    {
        var target = await client.GetFolderAsync(folder);
        await target.OpenAsync(FolderAccess.ReadOnly);
        // An empty folder is not fetched at all; otherwise 0 to -1 fetches every message in
        // sequence order.
        var all = target.Count == 0 ? [] : await target.FetchAsync(0, -1, MessageSummaryItems.Envelope | MessageSummaryItems.Flags);
        return all.Select(s => (s.Envelope!.Subject ?? "", s.Flags!.Value.HasFlag(MessageFlags.Seen))).ToList();
    });

    /// <summary>
    /// Builds the real MailKitStore exactly as the provider would, only with Trust as its
    /// certificate check, so tests reach the self-signed server over real TLS.
    /// </summary>
    private sealed class TrustingFactory(DovecotFixture server) : IMailConnectionFactory
    {
        public DevInbox.Providers.Imap.IMailStore CreateStore(ImapAccountOptions options, Func<string?> password) =>
            new MailKitStore(options, password, NullLogger<MailKitStore>.Instance) { ServerCertificateValidationCallback = server.Trust };
    }
}

/// <summary>The account's password as the credential store holds it; counts reads (each is a login attempt).</summary>
public sealed class ImapCredentials(string? password) : ICredentialStore
{
    /// <summary>
    /// Changed with Interlocked and read with Volatile, because the provider may read the password
    /// from other threads than the test.
    /// </summary>
    private int _reads;
    public string? Password { get; set; } = password;
    public int Reads => Volatile.Read(ref _reads);

    public string? GetPassword(string key)
    {
        Interlocked.Increment(ref _reads);
        // Answers only for the fixture user's key; any other key yields null as though nothing
        // were stored, and every call still counts as a read.
        return key == ImapAccountOptions.CredentialKeyFor(DovecotFixture.User) ? Password : null;
    }

    /// <summary>
    /// Ignores key and userName: this store holds the one password the fixture user has.
    /// </summary>
    public void SetPassword(string key, string userName, string password) => Password = password;
    public void Delete(string key) => Password = null;
}
