// Stand-in for SQL Server, which can't be had here. It listens on a loopback port and relays the
// PostgreSQL wire protocol to a PostgreSQL cluster, rewriting the SQL text of Query and Parse messages
// from the T-SQL the site sends into PostgreSQL's form:
//   EXEC name @a = x, @b = y   ->  select * from name(a => x, b => y)
//   EXEC name x, y             ->  select * from name(x, y)
//   select top N ...           ->  select ... limit N   (closing that select's own parenthesised scope)
// Everything else passes through byte for byte. sqlserver.sql adds the SQL Server built-ins it lacks.
// Usage: SqlServer <listen port> <PostgreSQL port>
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
while (true)
{
    _ = Relay(await listener.AcceptTcpClientAsync(), int.Parse(args[1]));
}

static async Task Relay(TcpClient client, int postgresPort)
{
    using (client)
    using (TcpClient server = new TcpClient())
    {
        client.NoDelay = true;
        server.NoDelay = true;
        try
        {
            await server.ConnectAsync(IPAddress.Loopback, postgresPort);
            await Task.WhenAny(server.GetStream().CopyToAsync(client.GetStream()), Forward(client.GetStream(), server.GetStream()));
        }
        catch (Exception exception) when (exception is IOException || exception is SocketException)
        {
        }
    }
}

static async Task Forward(Stream client, Stream server)
{
    // The first messages carry no type byte: SSL or GSS encryption requests, then the startup message.
    bool started = false;
    byte[] header = new byte[5];
    while (true)
    {
        int headerLength = started ? 5 : 4;
        await client.ReadExactlyAsync(header, 0, headerLength);
        byte[] body = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(headerLength - 4)) - 4];
        await client.ReadExactlyAsync(body);
        if (!started)
        {
            int code = BinaryPrimitives.ReadInt32BigEndian(body);
            started = code != 80877103 && code != 80877104;
        }
        else if (header[0] == 'Q')
        {
            body = RewriteText(body, 0);
        }
        else if (header[0] == 'P')
        {
            body = RewriteText(body, Array.IndexOf(body, (byte)0) + 1);
        }
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(headerLength - 4), body.Length + 4);
        byte[] message = [.. header.AsSpan(0, headerLength), .. body];
        await server.WriteAsync(message);
    }
}

static byte[] RewriteText(byte[] body, int start)
{
    int end = Array.IndexOf(body, (byte)0, start);
    byte[] text = Encoding.UTF8.GetBytes(Translate(Encoding.UTF8.GetString(body, start, end - start)));
    return [.. body.AsSpan(0, start), .. text, .. body.AsSpan(end)];
}

static string Translate(string sql)
{
    // Only the EXEC keyword is rewritten; SQL Server also accepts EXECUTE, which passes through
    // here unchanged.
    Match exec = Regex.Match(sql, @"^\s*EXEC\s+(\w+)\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    if (exec.Success)
    {
        sql = "select * from " + exec.Groups[1].Value + "(" + Regex.Replace(exec.Groups[2].Value, @"@(\w+)\s*=", "$1 =>") + ")";
    }
    Match top;
    // Only a bare number after TOP is rewritten; SQL Server also accepts TOP (n) and TOP n
    // PERCENT, which pass through unchanged.
    while ((top = Regex.Match(sql, @"\bselect\s+top\s+(\d+)\s+", RegexOptions.IgnoreCase)).Success)
    {
        int end = top.Index + top.Length;
        int depth = 0;
        bool quoted = false;
        for (; end < sql.Length; end++)
        {
            char character = sql[end];
            if (character == '\'')
                quoted = !quoted;
            else if (!quoted && character == '(')
                depth++;
            else if (!quoted && ((character == ')' && depth-- == 0) || (character == ';' && depth == 0)))
                break;
        }
        string selected = sql.Substring(top.Index + top.Length, end - top.Index - top.Length).TrimEnd();
        sql = sql.Substring(0, top.Index) + "select " + selected + " limit " + top.Groups[1].Value + sql.Substring(end);
    }
    return sql;
}
