using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Dalnovik.Tests.Ldap
{
    /// <summary>
    /// OpenLDAP's slapd standing in for an Active Directory domain controller (schema and configuration in
    /// stubs/ldap), on a loopback port with the test's own entries and anonymous read; stopped and its folder
    /// removed on dispose. Reach it with paths that name the server: <see cref="LdapPath"/>. As AD does, every
    /// entry gets its naming attribute, name, distinguishedName and objectCategory (here its last objectClass,
    /// e.g. "computer") when the LDIF leaves them out, and the suffix entry (a domainDNS) is added when missing.
    /// </summary>
    public sealed class SlapdServer : IDisposable
    {
        private readonly TestFolder _folder = new TestFolder();
        private readonly Process _slapd;
        private readonly StringBuilder _log = new StringBuilder();

        /// <param name="suffix">The domain, e.g. "dc=test,dc=local".</param>
        /// <param name="ldif">Plain LDIF entries (no base64 values), separated by blank lines.</param>
        /// <param name="port">0 for a free port; 389 lets Mono's serverless "new DirectoryEntry()" find it.</param>
        public SlapdServer(string suffix, string ldif, int port = 0)
        {
            Suffix = suffix;
            Port = port != 0 ? port : FreePort();
            try
            {
                string ldapFolder = FindLdapFolder();
                Directory.CreateDirectory(_folder.File("db"));
                string config = File.ReadAllText(Path.Combine(ldapFolder, "slapd.conf"))
                    .Replace("@SCHEMA@", Path.Combine(ldapFolder, "ad.schema"))
                    .Replace("@DIR@", _folder.Path)
                    .Replace("@SUFFIX@", suffix);
                File.WriteAllText(_folder.File("slapd.conf"), config);
                File.WriteAllText(_folder.File("data.ldif"), Complete(suffix, ldif));

                using (var slapadd = Start("slapadd", "-f \"" + _folder.File("slapd.conf") + "\" -l \"" + _folder.File("data.ldif") + "\""))
                {
                    slapadd.WaitForExit();
                    if (slapadd.ExitCode != 0)
                        throw new InvalidOperationException("slapadd failed: " + _log);
                }

                _slapd = Start("slapd", "-f \"" + _folder.File("slapd.conf") + "\" -h ldap://127.0.0.1:" + Port + "/ -d 0");
                WaitUntilListening();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public string Suffix { get; }

        public int Port { get; }

        /// <summary>"127.0.0.1:port", the server part of an LDAP path.</summary>
        public string Server => "127.0.0.1:" + Port;

        /// <summary>The path of an entry for DirectoryEntry, e.g. "LDAP://127.0.0.1:40123/cn=PC1,dc=test,dc=local".</summary>
        public string LdapPath(string dn) => "LDAP://" + Server + "/" + dn;

        public void Dispose()
        {
            if (_slapd != null)
            {
                try
                {
                    if (!_slapd.HasExited)
                    {
                        _slapd.Kill();
                        _slapd.WaitForExit(10000);
                    }
                }
                catch (InvalidOperationException) { }
                _slapd.Dispose();
            }

            _folder.Dispose();
        }

        /// <summary>Adds what AD keeps on every entry and the suffix entry, where the LDIF lacks them.</summary>
        private static string Complete(string suffix, string ldif)
        {
            var entries = Regex.Split(ldif.Replace("\r", "").Trim(), "\n[ \t]*\n")
                .Where(e => e.Trim().Length > 0)
                .Select(e => e.Trim().Split('\n').ToList())
                .ToList();
            if (!entries.Any(e => string.Equals(Value(e, "dn"), suffix, StringComparison.OrdinalIgnoreCase)))
                entries.Insert(0, new List<string> { "dn: " + suffix, "objectClass: domainDNS" });

            var result = new StringBuilder();
            foreach (List<string> entry in entries)
            {
                string dn = Value(entry, "dn");
                string[] rdn = dn.Split(',')[0].Split(new[] { '=' }, 2);
                AddIfMissing(entry, rdn[0].Trim(), rdn[1].Trim());
                AddIfMissing(entry, "name", rdn[1].Trim());
                AddIfMissing(entry, "distinguishedName", dn);
                string structuralClass = entry.Where(l => l.StartsWith("objectClass:", StringComparison.OrdinalIgnoreCase)).Select(l => l.Substring(12).Trim()).LastOrDefault();
                if (structuralClass != null)
                    AddIfMissing(entry, "objectCategory", structuralClass);
                result.Append(string.Join("\n", entry)).Append("\n\n");
            }

            return result.ToString();
        }

        private static string Value(List<string> entry, string attribute)
        {
            string line = entry.FirstOrDefault(l => l.StartsWith(attribute + ":", StringComparison.OrdinalIgnoreCase));
            return line == null ? null : line.Substring(attribute.Length + 1).Trim();
        }

        private static void AddIfMissing(List<string> entry, string attribute, string value)
        {
            if (Value(entry, attribute) == null)
                entry.Add(attribute + ": " + value);
        }

        /// <summary>stubs/ldap of the checkout the tests run from.</summary>
        private static string FindLdapFolder()
        {
            for (var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); folder != null; folder = folder.Parent)
            {
                string candidate = Path.Combine(folder.FullName, "stubs", "ldap");
                if (File.Exists(Path.Combine(candidate, "ad.schema")))
                    return candidate;
            }

            throw new DirectoryNotFoundException("stubs/ldap not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts a program of OpenLDAP's (in /usr/sbin, which may not be on PATH); its output goes to the log.</summary>
        private Process Start(string program, string arguments)
        {
            string path = File.Exists("/usr/sbin/" + program) ? "/usr/sbin/" + program : program;
            var info = new ProcessStartInfo(path, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            var process = new Process { StartInfo = info };
            process.OutputDataReceived += (s, e) => { lock (_log) _log.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (_log) _log.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private void WaitUntilListening()
        {
            for (int attempt = 0; attempt < 200; attempt++)
            {
                if (_slapd.HasExited)
                    throw new InvalidOperationException("slapd exited with " + _slapd.ExitCode + ": " + _log);
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, Port);
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }

            throw new TimeoutException("slapd did not listen on port " + Port + ": " + _log);
        }
    }
}
