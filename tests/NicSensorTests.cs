/*
 * Integration tests that start the built sensor with dotnet and check the XML it prints. Each test
 * gets a fresh temp folder and a self-signed certificate from openssl. It also gets two python3
 * server processes, one given the certificate for HTTPS and one for HTTP, each reporting the port
 * it chose. Dispose kills both processes and deletes the folder. run adds a fixed host, user,
 * password, sensor id and debug log path to each argument string. It asserts the output starts
 * with the XML declaration before parsing it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

namespace Lordalix.Tests;

// Runs the built program as the monitor does, against the storage stand-in over HTTPS and HTTP.
public class NicSensorTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    readonly string log;
    readonly Process https, http;
    readonly int httpsPort, httpPort;

    public NicSensorTests()
    {
        log = Path.Combine(folder, "debug.log");
        // WaitForExit makes sure cert.pem exists before the HTTPS server reads it; the key and the
        // certificate share that one file.
        start("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -keyout cert.pem -out cert.pem").WaitForExit();
        https = standin("cert.pem", out httpsPort);
        http = standin("", out httpPort);
    }

    public void Dispose()
    {
        https.Kill();
        http.Kill();
        Directory.Delete(folder, true);
    }

    Process start(string program, string arguments)
    {
        return Process.Start(new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, RedirectStandardOutput = true });
    }

    Process standin(string pem, out int port)
    {
        // The paths climb from the build output folder to the project folders. The 0 asks the
        // script for a free port, and the HTTP process gets an empty certificate argument.
        Process process = start("python3", string.Format("{0}../../../../stubs/ontap_standin.py {0}../../../data.json 0 {1}", AppContext.BaseDirectory, pem));
        // This blocks until the script prints its first line, then takes the text after the last
        // colon as the port.
        port = int.Parse(process.StandardOutput.ReadLine().Split(':').Last());
        return process;
    }

    // runs the sensor (of a repeated argument the last counts) and returns its one document
    XElement run(string arguments)
    {
        // The fixed -debug path sends every run's log to one file in the test's folder, which the
        // assertions read back.
        string output = start("dotnet", string.Format("{0}NicSensor.dll -host=127.0.0.1 -user=admin -password=secret -sensorid=7 -debug={1} {2}",
            AppContext.BaseDirectory, log, arguments)).StandardOutput.ReadToEnd();
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", output);
        return XElement.Parse(output);
    }

    [Fact]
    public void ProbeReadsThePortOverHttpsAndHttpAndLogs()
    {
        XElement prtg = run("-port=" + httpsPort + " -uuid=a");
        Assert.Equal(new[] { "Bytes received1000BytesBandwidth", "Bytes sent2000BytesBandwidth", "Errors received3Count", "Errors sent4Count",
            "Link Up to Downs5Count" }, prtg.Elements("result").Select(result => result.Value.Replace("DifferenceAuto", "")));
        Assert.Equal("up", prtg.Element("text").Value);
        Assert.Matches("Server: 127.0.0.1:" + httpsPort + " over HTTPS as admin\n.*\n.*\n.*Ontapi: 1.180", File.ReadAllText(log));

        prtg = run("-port=" + httpPort + " -https=0 -uuid=b");
        // Values and text are joined in document order: the five result values, then the text.
        Assert.Equal("18446744073709551615 7 0 1 2 down", string.Join(" ", prtg.Descendants("value").Concat(prtg.Elements("text")).Select(e => e.Value)));
    }

    // Bad arguments write no log; {0}, {1}: the HTTPS and HTTP stand-in, {2}: a port that accepts
    // connections and never answers, {3}: one where nothing listens.
    [Theory]
    [InlineData("", "^Missing argument -uuid \\(Nic UUID\\)$", null)]
    [InlineData("-port=0 -uuid=a", "-port", null)]
    [InlineData("-port=70000 -uuid=a", "-port", null)]
    [InlineData("-timeout=1x -uuid=a", "-timeout", null)]
    [InlineData("-uuid=a verbose", "verbose", null)]
    [InlineData("-port={0} -password=wrong -uuid=a", "^Bad login/password $", "Auth Error Exception: ")]
    [InlineData("-port={0} -uuid=c", "^API failed$", "API Failed Exception: Unknown instance c")]
    [InlineData("-port={3} -uuid=a", "^Protocol Error$", "Protocol Error Exception: ")]
    [InlineData("-port={2} -timeout=2 -uuid=a", "^Timeout", "Invoke: system-get-version\\s*$")]
    [InlineData("-port={1} -https=0 -uuid=bad", "^Error$", "Error Exception: rx_bytes: cannot convert '1x'")]
    public void FailuresGiveOneErrorDocument(string arguments, string text, string logged)
    {
        // A listener started on port 0 gets a free port from the system. silent keeps listening
        // but never answers, so the sensor waits until its timeout. closed is stopped right away,
        // leaving a port number on which connections are refused.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        var closed = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        closed.Start();
        int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        XElement prtg = run(string.Format(arguments, httpsPort, httpPort, ((IPEndPoint)silent.LocalEndpoint).Port, closedPort));
        silent.Stop();
        Assert.Equal("1", prtg.Element("error").Value);
        Assert.Matches(text, prtg.Element("text").Value);
        // xUnit builds a new class instance, and so a new folder, for each test, so the log exists
        // only if this run wrote it.
        Assert.Equal(logged != null, File.Exists(log));
        if (logged != null)
            Assert.Matches(logged, File.ReadAllText(log));
    }
}
