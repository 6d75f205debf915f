/*
 * Locates the solution's builds, starts them through dotnet with redirected UTF-8 output and
 * parses the XML they print. StandIn picks a free loopback port, writes the data file and launches
 * the stub server from stubs/ on that port, then waits until the server accepts connections. The
 * test classes take Filer and VSphere as class fixtures and reset their data through Serve;
 * Dispose kills the process and deletes the file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Sensors.Tests
{
    /// <summary>
    /// Runs a program of the solution from its own build folder, as the monitor runs it.
    /// </summary>
    static class Run
    {
        /// <summary>
        /// BaseDirectory is tests/Sensors.Tests/bin/&lt;configuration&gt;/&lt;framework&gt;/, so
        /// five levels up is the solution root.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

        public static string Dll(string folder, string assembly)
        {
            // Swaps tests/Sensors.Tests in the test build path for the program's folder, so the
            // program comes from the same configuration and framework. For folder Lordalix.Node,
            // root/tests/Sensors.Tests/bin/Debug/<framework>/ becomes
            // root/Lordalix.Node/bin/Debug/<framework>/Lordalix.Node.dll.
            return Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "Sensors.Tests"), folder), assembly + ".dll");
        }

        public static Process Start(string dll, IDictionary<string, string> environment, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            // ArgumentList passes each argument as it is, so values with spaces such as
            // -warnfilter=Fan 3 need no quoting.
            info.ArgumentList.Add(dll);
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            foreach (KeyValuePair<string, string> variable in environment ?? new Dictionary<string, string>())
                info.Environment[variable.Key] = variable.Value;
            return Process.Start(info);
        }

        public static (int ExitCode, string Output) Program(string dll, IDictionary<string, string> environment, params string[] args)
        {
            using (Process process = Start(dll, environment, args))
            {
                // Output is read to its end before waiting, so a child that fills the pipe cannot
                // leave both sides blocked.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        /// <summary>
        /// Channel name to value of a result XML.
        /// </summary>
        public static Dictionary<string, string> Channels(string xml)
        {
            // ToDictionary throws when two results share one channel name; a result without a
            // value maps to null.
            return XDocument.Parse(xml).Root.Elements("result").ToDictionary(r => (string)r.Element("channel"), r => (string)r.Element("value"));
        }

        public static string Text(string xml)
        {
            // Throws when the root has no text element, since the null from the cast is trimmed.
            return ((string)XDocument.Parse(xml).Root.Element("text")).Trim();
        }
    }

    /// <summary>
    /// A stand-in from stubs/ on a free port of 127.0.0.1, serving a copy of its data file that a test
    /// may rewrite.
    /// </summary>
    public abstract class StandIn : IDisposable
    {
        private readonly string name;
        private readonly string source;
        private Process process;
        public readonly int Port;
        private readonly string dataFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected StandIn(string name, string fileName)
        {
            this.name = name;
            source = Path.Combine(Run.Root, "stubs", name, fileName);
            // Binding port 0 lets the system pick a free port, which is released again for the
            // stub server to take.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Serve runs before Restart because the server is started with the data file's path.
            Serve();
            Restart();
        }

        /// <summary>
        /// Serves the original data, each text given replaced by the one after it.
        /// </summary>
        public void Serve(params string[] replacements)
        {
            string data = File.ReadAllText(source);
            // Replacements come in pairs, old text then new, applied in order; an odd count runs
            // the index past the array. Each call starts again from the source file, so earlier
            // replacements are dropped.
            for (int i = 0; i < replacements.Length; i += 2)
                data = data.Replace(replacements[i], replacements[i + 1]);
            File.WriteAllText(dataFile, data);
        }

        public void Restart()
        {
            // Null on the first start from the constructor.
            process?.Kill();
            process?.WaitForExit();
            // The server gets the port and the data file's path as its two arguments.
            process = Run.Start(Run.Dll(Path.Combine("stubs", name), name), null, Port.ToString(), dataFile);
            // Polls the port every 100 ms until a connection succeeds. After 300 caught failures
            // the filter no longer matches, so the next SocketException escapes, after about 30
            // seconds.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        return;
                }
                catch (SocketException) when (i < 300)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            File.Delete(dataFile);
        }
    }

    public class Filer : StandIn
    {
        public Filer() : base("Filer", "filer.xml") {}
    }

    public class VSphere : StandIn
    {
        public VSphere() : base("VSphere", "vsphere.xml") {}
    }
}
