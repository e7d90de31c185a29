/*
 * Gives every test a new working folder holding a Configurador.xml for CNPJ and a
 * ServidorPrefeitura on a loopback port, and wraps the plug-in's send, synchronous send and cancel
 * calls so tests get back the response string. The constructor makes that folder the process's
 * current directory before writing anything, so the relative paths used by Configurador and
 * Guardado resolve inside it. Dispose undoes all of this. Because the current directory is shared
 * by the whole process, the assembly turns off parallel test runs. Requests are built by
 * deserializing XML files from the example folder next to the test binaries.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using prefeitura;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests {

    // Cada teste roda numa pasta nova (o plug-in lê Configurador.xml e grava lotes\ na pasta de trabalho),
    // com o stand-in da prefeitura numa porta livre de 127.0.0.1.
    public abstract class Ambiente : IDisposable {

        protected const string CNPJ = "11222333000181";
        protected readonly IPluginSolucao plugin = new plugins.plugin_govdigitalws();
        protected readonly X509Certificate2 certificado = new X509Certificate2(Exemplo("certificado-teste.pfx"), "teste123");
        protected readonly string url;
        private readonly ServidorPrefeitura servidor;
        private readonly string pastaAnterior = Environment.CurrentDirectory;
        private readonly string pasta = Path.Combine(Path.GetTempPath(), "nfse-" + Guid.NewGuid());

        protected Ambiente() {
            // The folder has to exist and be current before Configurador writes its relative file.
            Environment.CurrentDirectory = Directory.CreateDirectory(pasta).FullName;
            // The default configuration has only opsubstituirnf; tests that need other parameters
            // rewrite the whole file.
            Configurador("<opsubstituirnf>sim</opsubstituirnf>");

            // Binding to port 0 makes the OS pick a free port, which is read back and released so
            // the server can listen on it.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            servidor = new ServidorPrefeitura(porta);
            servidor.Inicia();
            // Each plug-in call gets this base URL, with the trailing slash, in place of a real
            // endpoint.
            url = "http://127.0.0.1:" + porta + "/";
        }

        public void Dispose() {
            // The server stops first, and the previous directory is restored before the recursive
            // delete, so the folder is no longer the working directory when it is removed.
            servidor.Para();
            Environment.CurrentDirectory = pastaAnterior;
            Directory.Delete(pasta, true);
        }

        protected static string Exemplo(string arquivo) {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example", arquivo);
        }

        /// <summary>
        /// Opens the named example file and deserializes it as T; the stream is closed even if
        /// deserialization throws.
        /// </summary>
        protected static T Pedido<T>(string arquivo) {
            using (Stream leitor = File.OpenRead(Exemplo(arquivo))) {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }

        protected static void Configurador(string parametros) {
            // Writes the parameters as a raw XML fragment inside Prestador and replaces the file,
            // so each call drops every earlier parameter; for example, Configurador("") leaves
            // none.
            File.WriteAllText("Configurador.xml", "<Configurador><Prestador Cnpj=\"" + CNPJ + "\">" + parametros + "</Prestador></Configurador>");
        }

        // O que o plug-in guardou em lotes\ (linhas do RPS e da NFS-e, e o XML da prefeitura).
        protected static string Guardado(string arquivo) {
            return File.ReadAllText(Path.Combine("lotes", arquivo));
        }

        protected string Envia(nfsetipos.BeltaroEnviarLoteRpsEnvio envio) {
            string resposta = "";
            // The plug-in reports its outcome through the ref string, which starts empty.
            plugin.BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
            return resposta;
        }

        protected string Envia(string arquivo) {
            return Envia(Pedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>(arquivo));
        }

        protected string EnviaSincrono(string arquivo) {
            string resposta = "";
            plugin.BeltaroEnviarLoteRpsSincrono(Pedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, 1, 0, ref resposta);
            return resposta;
        }

        protected string Cancela(string numero) {
            // Only the NFS-e number in cancelar.xml is changed; the rest of the cancel request
            // comes from the example.
            nfsetipos.BeltaroCancelarNfseEnvio envio = Pedido<nfsetipos.BeltaroCancelarNfseEnvio>("cancelar.xml");
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numero;
            string resposta = "";
            plugin.BeltaroCancelarNfse(envio, url, certificado, ref resposta);
            return resposta;
        }
    }
}
