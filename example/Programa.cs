// Faz o papel do programa hospedeiro (o integrador NFS-e, que não está aqui): cria o plug-in como
// nfsecomum.IPluginSolucao, lê o pedido com XmlSerializer, chama a operação e imprime a resposta.
// Uso: example <versao|urls|enviar|enviarsincrono|consultarlote|consultarnfserps|consultarnfse|cancelar> [pedido.xml url certificado.pfx senha]
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;

namespace example {

    /// <summary>
    /// The concrete plug-in is reached only through IPluginSolucao, so each case below calls the
    /// same interface members the host would call.
    /// </summary>
    public static class Programa {

        public static int Main(string[] args) {
            try {
                IPluginSolucao plugin = new plugins.plugin_govdigitalws();
                // Arguments are positional: args[1] is the request file, args[2] the URL, and
                // args[3] and args[4] the .pfx path and its password. With fewer than three
                // arguments the URL is empty.
                string url = args.Length > 2 ? args[2] : "";
                // The certificate is loaded only when both the path and the password are given;
                // otherwise the plug-in receives null.
                X509Certificate2 certificado = args.Length > 4 ? new X509Certificate2(args[3], args[4]) : null;
                string resposta = "", homologacao = "";

                // A missing args[0] throws IndexOutOfRangeException and an unknown one throws
                // ArgumentException. Both land in the catch and give exit code 1.
                switch (args[0]) {
                    case "versao":
                        plugin.Versao(ref resposta);
                        break;
                    case "urls":
                        plugin.RetornaURLs(ref resposta, ref homologacao);
                        resposta = "producao: " + resposta + Environment.NewLine + "homologacao: " + homologacao;
                        break;
                    case "enviar":
                        plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
                        break;
                    case "enviarsincrono":
                        // The retry arguments are fixed here at 1 for tentativas and 0 for
                        // intervalo.
                        plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, 1, 0, ref resposta);
                        break;
                    case "consultarlote":
                        plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
                        break;
                    case "consultarnfserps":
                        plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(args[1]), url, certificado, ref resposta);
                        break;
                    case "consultarnfse":
                        plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(args[1]), url, certificado, ref resposta);
                        break;
                    case "cancelar":
                        plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(args[1]), url, certificado, ref resposta);
                        break;
                    default:
                        throw new ArgumentException("Operação desconhecida: " + args[0]);
                }
                Console.WriteLine(resposta);
                return 0;
            }
            catch (Exception e) {
                // Any failure, whether from the arguments, the file, deserialization or the
                // plug-in, prints only its message to stderr, and nothing reaches stdout.
                Console.Error.WriteLine("ERRO: " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Deserializes the whole file as T. A root element that XmlSerializer does not expect for
        /// T throws InvalidOperationException, and the using block closes the stream either way.
        /// </summary>
        private static T Le<T>(string arquivo) {
            using (Stream leitor = File.OpenRead(arquivo)) {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }
    }
}
