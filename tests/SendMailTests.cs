/*
 * Runs the program end to end. Each test copies the program's files into a fresh temporary folder
 * and writes an ini file there. It then runs the program through dotnet and captures standard
 * output. Finally it checks that output, the rewritten ini, the error log and the mails that the
 * SMTP peer stored. In tests that send, StartPeer must run before the ini is written, because the
 * ini's PortNumber comes from the port it picks.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

// Each test starts the built program from its own folder, against an SmtpServer peer in this process.
public class SendMailTests : IDisposable
{
    // The peer's store; it is apart from the test class, as the peer disposes its services.
    class Store : MessageStore
    {
        public readonly List<string> Mails = new List<string>();

        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            // The envelope is written as "from -> to1,to2" and then a "\n" before the raw message
            // text, which is why the tests check the start of each mail with StartsWith.
            string envelope = transaction.From.AsAddress() + " -> " + string.Join(",", transaction.To.Select(to => to.AsAddress()));
            // The lock keeps adds from concurrent sessions from colliding.
            lock (Mails) Mails.Add(envelope + "\n" + Encoding.UTF8.GetString(buffer.ToArray()));
            return Task.FromResult(SmtpResponse.Ok);
        }
    }

    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder, ini, log and
    /// store.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("sendmail").FullName;
    readonly CancellationTokenSource _stop = new CancellationTokenSource();
    readonly Store _store = new Store();
    string _login;
    int _port;

    public SendMailTests()
    {
        // The program runs from this folder, so its ini and error log land here and not beside the
        // test binaries.
        foreach (string name in new[] { "sendmail.dll", "sendmail.runtimeconfig.json", "kernel32.dll.so" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(_dir, name));
        File.WriteAllText(Path.Combine(_dir, "body.txt"), "Hello from the test");
    }

    public void Dispose()
    {
        _stop.Cancel();
        Directory.Delete(_dir, true);
    }

    void StartPeer(bool authenticationRequired = false)
    {
        // Binding port 0 lets the system choose a free port. The listener is stopped at once so
        // that the peer can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var options = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, _port)).AllowUnsecureAuthentication(true).AuthenticationRequired(authenticationRequired))
            .Build();
        var services = new ServiceProvider();
        services.Add(_store);
        // Every login attempt is recorded in _login before the comparison, so a test can see the
        // credentials that were sent even if they are rejected. Only user:secret is accepted.
        services.Add(new DelegatingUserAuthenticator((user, password) => (_login = user + ":" + password) == "user:secret"));
        // The start is not awaited. The server keeps running until Dispose cancels _stop.
        _ = new SmtpServer.SmtpServer(options, services).StartAsync(_stop.Token);
    }

    string Ini => Path.Combine(_dir, "sendmail.ini");

    string Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = _dir, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(_dir, "sendmail.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using Process process = Process.Start(start);
        // Output is read to the end before WaitForExit, so a full output pipe cannot block the
        // child while the test waits for it.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void SendsFileToAllRecipients()
    {
        StartPeer();
        // There is no UserName or Password here, so the mail goes out without a login.
        File.WriteAllText(Ini, $"[Settings]\nServerName=localhost\nPortNumber={_port}\nSender=me@x.test\n");
        string output = Run("-s", "Subject", "body.txt", "a@x.test,b@x.test");
        Assert.Contains("will send body.txt to a@x.test,b@x.test", output);
        string mail = Assert.Single(_store.Mails);
        Assert.StartsWith("me@x.test -> a@x.test,b@x.test\n", mail);
        Assert.Contains("\r\nSubject: Subject\r\n", mail);
        Assert.Contains("X-Mailer: X# sendmail by www.mailtool.example", mail);
        Assert.Contains("\r\n\r\nHello from the test", mail);
    }

    [Fact]
    public void LogsInWithUserNameAndPassword()
    {
        StartPeer(authenticationRequired: true);
        File.WriteAllText(Ini, $"[Settings]\nServerName=localhost\nPortNumber={_port}\nUserName=user\nPassword=secret\n");
        Run("body.txt", "a@x.test");
        Assert.Equal("user:secret", _login);
        Assert.Single(_store.Mails);
    }

    [Fact]
    public void UseSslAgainstPlainServerFailsIntoLog()
    {
        StartPeer();
        File.WriteAllText(Ini, $"[Settings]\nServerName=localhost\nPortNumber={_port}\nUseSSL=true\n");
        string output = Run("body.txt", "a@x.test");
        Assert.Contains("Server does not support secure connections.", output);
        // The same message is expected both on standard output and in sendmail_error.log in the
        // working folder.
        Assert.Contains("Server does not support secure connections.", File.ReadAllText(Path.Combine(_dir, "sendmail_error.log")));
        Assert.Empty(_store.Mails);
    }

    [Fact]
    public void FirstStartWritesDefaultsAndQuits()
    {
        // No peer is started and no ini exists, so the program itself creates the ini with its
        // defaults.
        string output = Run("body.txt", "a@x.test");
        Assert.Contains("no server given - quit", output);
        Assert.DoesNotContain("will send", output);
        Assert.Equal("[Settings]\nServerName=??\nUserName=??\nPassword=??\nSender=mailer@localhost.local\nPortNumber=25\nUseSSL=false\n", File.ReadAllText(Ini));
    }

    [Fact]
    public void ReadsItsSectionLooselyAndAddsMissingKeysToIt()
    {
        StartPeer();
        // The section name and keys differ in case and spacing, and [Other] also holds a
        // ServerName. The program must match " settings " loosely and ignore the other section.
        File.WriteAllText(Ini, $"[Other]\r\nServerName=elsewhere\r\n\r\n[ settings ]\r\n servername = localhost \r\nportnumber={_port}\r\n\r\n[Last]\r\nKey=1\r\n");
        Run("body.txt", "a@x.test");
        Assert.Single(_store.Mails);
        // The missing keys are inserted with "\n" endings right after the section's last key line,
        // before the blank line. The text around them keeps its "\r\n" endings and its other
        // sections unchanged.
        Assert.Equal($"[Other]\r\nServerName=elsewhere\r\n\r\n[ settings ]\r\n servername = localhost \r\nportnumber={_port}\r\n"
            + "UserName=??\nPassword=??\nSender=mailer@localhost.local\nUseSSL=false\n\r\n[Last]\r\nKey=1\r\n", File.ReadAllText(Ini));
    }

    [Fact]
    public void WrongArgumentCountShowsUsage()
    {
        StartPeer();
        File.WriteAllText(Ini, $"[Settings]\nServerName=localhost\nPortNumber={_port}\n");
        string output = Run("body.txt");
        Assert.Contains("Usage: sendmail [-s subject] mailfilename recipient[,recipient2]", output);
        // The number in parentheses differs between this one-argument call and the three-argument
        // call below.
        Assert.Contains("(1) Call was:", output);
        Assert.Contains("(2) Call was:", Run("body.txt", "a@x.test", "b@x.test"));
        Assert.Empty(_store.Mails);
    }
}
