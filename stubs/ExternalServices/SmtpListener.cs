/*
 * A minimal SMTP server on loopback (port Smtp:Port): HELO/EHLO, MAIL FROM, RCPT TO, DATA, RSET,
 * NOOP, QUIT. Each accepted message is parsed with MimeKit and kept as "mail".
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeKit;

namespace ExternalServices;

public class SmtpListener(Received received, IConfiguration configuration) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var listener = new TcpListener(IPAddress.Loopback, configuration.GetValue("Smtp:Port", 2525));
        listener.Start();
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stoppingToken);
                _ = Task.Run(() => ServeAsync(client, stoppingToken), stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            listener.Stop();
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken cancellationToken)
    {
        using var _ = client;
        await using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        await using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
        await writer.WriteLineAsync("220 localhost ESMTP stand-in");
        string? from = null;
        var to = new List<string>();

        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            var command = line.Length >= 4 ? line[..4].ToUpperInvariant() : line.ToUpperInvariant();
            switch (command)
            {
                case "HELO" or "EHLO":
                    // A single 250 line with no extensions, so clients see no AUTH, STARTTLS or
                    // SIZE offer, unlike the multi-line EHLO reply of a full ESMTP server.
                    await writer.WriteLineAsync("250 localhost");
                    break;
                case "MAIL":
                    from = Address(line);
                    to.Clear();
                    await writer.WriteLineAsync(from != null ? "250 OK" : "501 Syntax: MAIL FROM:<address>");
                    break;
                case "RCPT":
                    var recipient = Address(line);
                    if (from == null)
                    {
                        await writer.WriteLineAsync("503 Need MAIL command");
                    }
                    else if (recipient == null || !recipient.Contains('@'))
                    {
                        await writer.WriteLineAsync("501 Bad recipient address");
                    }
                    else
                    {
                        to.Add(recipient);
                        await writer.WriteLineAsync("250 OK");
                    }
                    break;
                case "DATA":
                    if (to.Count == 0)
                    {
                        await writer.WriteLineAsync("503 Need RCPT command");
                        break;
                    }
                    await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                    var data = new StringBuilder();
                    while (await reader.ReadLineAsync(cancellationToken) is { } dataLine && dataLine != ".")
                    {
                        data.Append(dataLine.StartsWith("..") ? dataLine[1..] : dataLine).Append("\r\n");
                    }
                    var message = await MimeMessage.LoadAsync(new MemoryStream(Encoding.UTF8.GetBytes(data.ToString())), cancellationToken);
                    received.Add("mail", new { from, to = to.ToArray(), subject = message.Subject, body = message.TextBody });
                    from = null;
                    await writer.WriteLineAsync("250 OK: queued");
                    break;
                case "RSET":
                    from = null;
                    to.Clear();
                    await writer.WriteLineAsync("250 OK");
                    break;
                case "NOOP":
                    await writer.WriteLineAsync("250 OK");
                    break;
                case "QUIT":
                    await writer.WriteLineAsync("221 Bye");
                    return;
                default:
                    // VRFY, which RFC 5321 counts among the minimum commands, ends up here with
                    // 502, as do AUTH and STARTTLS.
                    await writer.WriteLineAsync("502 Command not implemented");
                    break;
            }
        }
    }

    private static string? Address(string line)
    {
        int start = line.IndexOf('<'), end = line.IndexOf('>');
        return start >= 0 && end > start ? line[(start + 1)..end] : null;
    }
}
